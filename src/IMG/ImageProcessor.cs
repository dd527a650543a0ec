using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Threading;
using System.Windows.Media.Effects;

using iDetector;

namespace IMG
{
    public partial class ImageProcessor
    {
        /// <summary>
        /// These lists hold the overlay elements that the latest show call of DrawAFELine or
        /// DrawGICLine added to xViewArea, so that the hide branch removes exactly those children.
        /// Each show call clears the lists before it fills them again.
        /// </summary>
        List<Line> lineListAfe = new List<Line>();
        List<Line> lineListGic = new List<Line>();
        List<DockPanel> dockListAfe = new List<DockPanel>();
        List<StackPanel> StackListGic = new List<StackPanel>();
       
        /// <summary>
        /// When bAFELine is true, splits the displayed image into vertical columns of nAfeSize
        /// source pixels. It draws a thin line at each inner boundary and adds a numbered label per
        /// column to a DockPanel along the top of the image. When false, it removes what the last
        /// show call added.
        /// </summary>
        public void DrawAFELine(bool bAFELine, int nWidth,int nAfeSize)
        {
            if (bAFELine)
            {
                // The image's top-left corner expressed in xViewArea coordinates. Lines are placed
                // relative to where the image sits inside the view area rather than at the area's
                // origin.
                System.Windows.Point p = xImageView.TranslatePoint(new System.Windows.Point(0, 0), xViewArea);
                Log.Instance().Write("offset :{0}", p.X);
                double nViewWidth = xImageView.ActualWidth;
                double nViewHeight = xImageView.ActualHeight;
                double startX = p.X;
                double startY = p.Y;
                double widthtemp = 0;
                double widthbefore = 0;
                lineListAfe.Clear();
                dockListAfe.Clear();
                DockPanel dockp = new DockPanel();
                dockp.Width = nViewWidth;
                dockp.VerticalAlignment = VerticalAlignment.Top;
                dockp.Margin = new Thickness(0, p.Y, 0, 0);
                
                // nLoop is the index of the last column. For example, with 1024 / 256 there are
                // four columns, numbered 0 to 3.
                int nLoop = nWidth / nAfeSize - 1;
                int nGap=0;
                // For this one width and chip size, the first and last columns are nGap pixels
                // wide around eight full columns, so the loop gets one more step.
                if (nWidth == 2448 && nAfeSize==256)
                {
                    nGap=200;
                    nLoop+=1;
                }
                else if (nWidth % nAfeSize != 0)
                {
                    nLoop++;
                }
                // In the special case the steps add up to 200 + 8×256 + 200 = 2448, so the last
                // boundary lands exactly on the image's right edge.
                for (int i = 0; i <= nLoop; i++)
                {
                    if (nGap == 0)
                    {
                        // nViewWidth is a double, so the product and division are floating-point
                        // and column widths are not rounded. For example, a 512-wide view of a
                        // 1024-pixel image with 256-pixel columns advances 128 per step, giving
                        // lines at 128, 256 and 384.
                        widthtemp += nViewWidth * nAfeSize / nWidth;
                    }
                    else if (i == 0 || i == nLoop)
                    {
                        widthtemp += nViewWidth * nGap / nWidth;
                    }
                    else
                    {
                        widthtemp += nViewWidth * nAfeSize / nWidth;
                    }
                    // The final boundary coincides with the image's right edge, so only inner
                    // boundaries get a line.
                    if (i != nLoop)
                    {
                        Line line = new Line();
                        line.X1 = startX + widthtemp;
                        line.Y1 = startY;
                        line.X2 = startX + widthtemp;
                        line.Y2 = startY + nViewHeight;
                        line.Stroke = System.Windows.Media.Brushes.LawnGreen;
                        line.StrokeThickness = 0.2;
                        xViewArea.Children.Add(line);
                        lineListAfe.Add(line);
                    }

                    Label label = new Label();
                    label.Foreground = System.Windows.Media.Brushes.LawnGreen;
                    label.Content = (i + 1).ToString();
                    // Each label is as wide as the step just added, so the labels placed side by
                    // side in the DockPanel line up with their columns.
                    label.Width = widthtemp - widthbefore;
                    label.Height = 40;
                    label.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    dockp.Children.Add(label);
                    widthbefore = widthtemp;
                }
                dockListAfe.Add(dockp);
                xViewArea.Children.Add(dockp);                
            }
            else
            {
                foreach (Line line in lineListAfe)
                {
                    xViewArea.Children.Remove(line);
                }
                foreach (DockPanel dockp in dockListAfe)
                {
                    xViewArea.Children.Remove(dockp);
                }
            }
        }

        /// <summary>
        /// When bGICLine is true, splits the displayed image into horizontal bands of nGateSize
        /// source rows. A band of nGateEdge rows sits at the top and at the bottom when nGateEdge
        /// is not zero. It draws a line at each inner boundary and stacks a numbered label per band
        /// down the left side. When false, it removes what the last show call added.
        /// </summary>
        public void DrawGICLine(bool bGICLine, int nHeight,int nGateSize,int nGateEdge)
        {
            if (bGICLine)
            {
                System.Windows.Point p = xImageView.TranslatePoint(new System.Windows.Point(0, 0), xViewArea);
                Log.Instance().Write("offset :{0}", p.X);
                double nViewWidth = xImageView.ActualWidth;
                double nViewHeight = xImageView.ActualHeight;
                double startX = p.X;
                double startY = p.Y;
                double heighttemp = 0;
                double heightbefore = 0;
                lineListGic.Clear();                
                StackListGic.Clear();
                StackPanel stackp = new StackPanel();
                stackp.VerticalAlignment = VerticalAlignment.Top;
                // The left and top margins put the label stack at the image's top-left corner
                // inside xViewArea, so each label's height can match its band.
                stackp.Margin = new Thickness(p.X, p.Y, 0, 0);                
                // With edges the loop gets one extra step for the closing edge band. Without
                // edges, nLoop is reduced to the last band's index. For example, a height of 2080,
                // gate size 256 and edge 16 give 2048 / 256 = 8, so nLoop = 9. The steps are then
                // 16, eight times 256, and 16, which sum to 2080. With edge 0 and height 2048
                // there are eight bands with indexes 0 to 7.
                int nLoop = (nHeight-(2*nGateEdge))/nGateSize;
                if (nGateEdge == 0)
                    nLoop--;
                else
                    nLoop++;
                for (int i = 0; i <= nLoop; i++)
                {
                    if (nGateEdge==0)
                    {
                        heighttemp += nViewHeight * nGateSize / nHeight;
                    }
                    else if ( i==0 || i==nLoop)
                    {
                        heighttemp += nViewHeight * nGateEdge / nHeight;
                    }
                    else
                    {
                        heighttemp += nViewHeight * nGateSize / nHeight;
                    }
                    // No line is drawn at the last boundary, because it is the image's bottom
                    // edge.
                    if (i != nLoop)
                    {
                        Line line = new Line();
                        line.X1 = startX;
                        line.Y1 = heighttemp + startY;
                        line.X2 = startX + nViewWidth;
                        line.Y2 = heighttemp + startY;
                        line.Stroke = System.Windows.Media.Brushes.LawnGreen;
                        line.StrokeThickness = 0.2;
                        xViewArea.Children.Add(line);
                        lineListGic.Add(line);
                    }
                    Label label = new Label();
                    label.Foreground = System.Windows.Media.Brushes.LawnGreen;
                    label.Content = (i + 1).ToString();
                    // Labels have a fixed width of 40, and each label's height follows its band.
                    label.Width = 40;
                    label.Height = heighttemp - heightbefore;
                    label.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    stackp.Children.Add(label);
                    heightbefore = heighttemp;
                }
                StackListGic.Add(stackp);
                xViewArea.Children.Add(stackp);
            }
            else
            {
                foreach (Line line in lineListGic)
                {
                    xViewArea.Children.Remove(line);
                }
                foreach (StackPanel stackp in StackListGic)
                {
                    xViewArea.Children.Remove(stackp);
                }
            }
        }
    }
    public partial class ImageProcessor: UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Locker guards OriGray16ImgBuffer while a frame is copied in, snapshotted by Paint, or
        /// read by the window calculation. LockerLut guards lut, so that a rebuild in SetWindow
        /// never overlaps a lookup in Paint.
        /// </summary>
        private object Locker = new object();
        private object LockerLut = new object();
        private ImagePainter WriteBitmapQ = null;
        private PainterType CurPainterType;
        /// <summary>
        /// Upper bound for both window width and window level. It is also the input range given to
        /// the lookup table.
        /// </summary>
        private ushort m_MaxWW = 65535;
        private iDetector.CWLLUT lut = null;
        /// <summary>
        /// Anchor for the incremental window drag and pan. It is expressed in this control's
        /// coordinates, not the image's.
        /// </summary>
        private Point m_lastPoint = new Point(0, 0);  //Using mouse dragging

        /// <summary>
        /// mGray8Data is Paint's reusable 8-bit output. OriGray16ImgBuffer receives each frame.
        /// OriGray16BackBuffer is Paint's own snapshot, so the lookup can run while a new frame is
        /// copied into the main buffer.
        /// </summary>
        private byte[] mGray8Data = null;
        public ushort[] OriGray16ImgBuffer = null;
        public ushort[] OriGray16BackBuffer = null;
        /// <summary>
        /// Set to true when the current frame came through ShowGray8Image. Paint then copies its
        /// values directly, and SetWindowAndPaint ignores window changes.
        /// </summary>
        public bool bDispDefect = false;

        private bool m_bMouseIn;
        private bool m_bMouseDown;
        /// <summary>
        /// Display rotation in degrees, applied in Paint. Only 0, 90, 180 and 270 are handled when
        /// mapping the pointer back to a pixel.
        /// </summary>
        private double m_curAngle;
        

        #region Handle Paint
        /// <summary>
        /// Bound as the Source of xImageView in OnInitialize, so assigning NewImage is how every
        /// painted frame reaches the screen.
        /// </summary>
        private ImageSrc mImageView = null;
        /// <summary>
        /// EnablePaintTimer is given StopPaintTimer as its callback and is restarted whenever a
        /// paint is requested. PaintImageTimer calls OnPaintTimer.
        /// </summary>
        private DelayTimer EnablePaintTimer = null;
        private bool enablePaintFlag = false;
        RotateTransform transform;
        private UITimer PaintImageTimer = null;

        /// <summary>
        /// receive the new image
        /// </summary>
        /// <param name="srcBytes">GrayScale16 image buffer</param>
        /// <param name="width">image width, pixel unit</param>
        /// <param name="height">image height, pixel unit</param>
        public void ShowGray16To8Image(byte[] srcBytes, ushort width, ushort height)
        {
            bDispDefect = false;
            // A 16-bit frame needs two bytes per pixel. For example, 1024×1024 pixels must arrive
            // as exactly 2,097,152 bytes, and any other length is dropped without a message.
            if (srcBytes == null || srcBytes.Length != width * height * 2)
                return;
            // Both buffers are reallocated only when the pixel count changes, and they always have
            // the same length.
            if (OriGray16ImgBuffer == null || srcBytes.Length != OriGray16ImgBuffer.Length * 2)
            {
                OriGray16ImgBuffer = new ushort[srcBytes.Length / 2];
                OriGray16BackBuffer = new ushort[OriGray16ImgBuffer.Length];
            }
            lock (Locker)
            {
                // The copy runs under Locker, so Paint's snapshot and the window calculation never
                // see a partly written frame.
                Utility.Memcopy(srcBytes, OriGray16ImgBuffer);
            }
            // Nothing is drawn here. The frame appears on the paint timer's next tick, which finds
            // this flag set.
            EnablePaintFlag = true;
            m_width = width;
            m_height = height;
        }

        /// <summary>
        /// Widens each byte into OriGray16ImgBuffer and marks the frame with bDispDefect so that
        /// later paints bypass the lookup table. It also shows the frame at once as a Gray8 bitmap
        /// whose stride equals the width, since each pixel is one byte.
        /// </summary>
        public void ShowGray8Image(byte[] bytes, ushort width, ushort height)
        {
            if (bytes == null || bytes.Length != width * height)
                return;
            if (OriGray16ImgBuffer == null || bytes.Length != OriGray16ImgBuffer.Length)
            {
                OriGray16ImgBuffer = new ushort[bytes.Length];
                OriGray16BackBuffer = new ushort[OriGray16ImgBuffer.Length];
            }
            for(int i = 0; i < bytes.Length; i++)
            {
                OriGray16ImgBuffer[i] = bytes[i];
            }
            bDispDefect = true;
            m_width = width;
            m_height = height;
            NewImage = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, BitmapPalettes.BlackAndWhite, bytes, width);
        }

        private ImageSource NewImage
        {
            set
            {
                mImageView.Image = null;
                mImageView.Image = value;
            }
        }
        private ushort m_width, m_height;

        /// <summary>
        /// True means a paint is pending. Setting it to true starts the paint timer and restarts
        /// the delay timer. Setting it to false only clears the mark, which OnPaintTimer does when
        /// it consumes a request.
        /// </summary>
        private bool EnablePaintFlag
        {
            get {return enablePaintFlag;}
            set
            {
                enablePaintFlag = value;
                if (enablePaintFlag)
                {
                    StartPaintTimer();
                    ResetMonitorPaintFlagTimer();
                }
            }
        }

        /// <summary>
        /// Needs a frame whose pixel count matches m_width × m_height, a lut from
        /// SetMaxWindowWidth, and the transform from OnInitialize. On a size mismatch it logs and
        /// leaves the previous image on screen.
        /// </summary>
        private void Paint()
        {
            if (OriGray16ImgBuffer == null || m_width * m_height != OriGray16ImgBuffer.Length)
            {
                Log.Instance().Write("Paint failed! No data or data length unmatch.");
                return;
            }
            // The 8-bit buffer is reused from frame to frame and reallocated only when the size
            // changes.
            if (mGray8Data == null || m_width * m_height != mGray8Data.Length)
                mGray8Data = new byte[m_width * m_height];
            lock (Locker)
            {
                // Only this copy holds Locker, so the slower lookup below works on the snapshot
                // while new frames can still be copied in.
                Array.Copy(OriGray16ImgBuffer, OriGray16BackBuffer, OriGray16ImgBuffer.Length);
            }
            // LockerLut keeps SetWindow from rebuilding the table in the middle of a lookup. An
            // 8-bit frame was only widened, so its values are shown as they are.
            lock(LockerLut)
            {
                if (bDispDefect)
                {
                    for (int i = 0; i < mGray8Data.Length; i++)
                        mGray8Data[i] = (byte)OriGray16BackBuffer[i];
                }
                else
                    lut.GetLUTResult(OriGray16BackBuffer, mGray8Data);
            }
                

            // Any failure in the painter or the rotation is logged and the frame is skipped,
            // keeping the last shown image.
            try
            {
                // If SetDisplaySize was never called, a queue painter sized to the frame is
                // created here on the first paint.
                if (WriteBitmapQ == null)
                {
                    WriteBitmapQ = new WritebitmapQueue();
                    WriteBitmapQ.InitCompressor(m_width, m_height);
                }
                WriteBitmapQ.UpdateData(mGray8Data, m_width, m_height);
                // Rotation happens on the finished bitmap through a TransformedBitmap. At 90 or
                // 270 degrees the displayed width and height therefore swap, which GetMousePos
                // takes into account.
                transform.Angle = m_curAngle;
                TransformedBitmap tb = new TransformedBitmap();
                tb.BeginInit();
                tb.Transform = transform;
                tb.Source = WriteBitmapQ.GetWrittenBitmap();
                tb.EndInit();
                NewImage = tb;
                tb = null;
            }
            catch (Exception e)
            {
                Log.Instance().Write("Paint error:{0}", e.Message);
            }
        }

        /// <summary>
        /// Picks the static painter for full-pixel display and the queue painter otherwise. It
        /// calls Deinit on the old painter and replaces it only when the type changes, then sizes
        /// it. A width or height of zero leaves everything as it was.
        /// </summary>
        public void SetDisplaySize(int width, int height, bool fullpixels = false)
        {
            if (width * height == 0) return;

            PainterType pt = fullpixels ? PainterType.StaticImagePainter : PainterType.DynamicImagePainter;
            if(WriteBitmapQ == null || pt != CurPainterType)
            {
                if (WriteBitmapQ != null)
                    WriteBitmapQ.Deinit();
                if (fullpixels)
                    WriteBitmapQ = new StaticBitMapSource();
                else
                    WriteBitmapQ = new WritebitmapQueue();
            }
            // The queue painter gets a width rounded down to a multiple of 4. For example, 1023
            // becomes 1020.
            if (!fullpixels)
                width = width & ~0x03;
            CurPainterType = pt;
            WriteBitmapQ.InitCompressor(width, height);
        }
        
        /// <summary>
        /// Runs as EnablePaintTimer's callback. While a paint is still pending it restarts the
        /// delay instead of stopping, so the paint timer only stops after a quiet period with no
        /// requests.
        /// </summary>
        public void StopPaintTimer()
        {
            if (PaintImageTimer != null)
            {
                if (EnablePaintFlag)
                {
                    ResetMonitorPaintFlagTimer();
                    return;
                }

                PaintImageTimer.Stop();
                GC.Collect();      
            }
            
        }
        public void StartPaintTimer()
        {
            if (PaintImageTimer != null)
            {
                PaintImageTimer.Start();
            }
        }

        /// <summary>
        /// Stopping and then starting again restarts the delay timer's countdown from the
        /// beginning.
        /// </summary>
        private void ResetMonitorPaintFlagTimer()
        {
            EnablePaintTimer.Stop();
            EnablePaintTimer.Start();
        }
        /// <summary>
        /// The flag is cleared before Paint, so a request raised while Paint runs, for example by a
        /// window-calculation thread, is kept for the next tick rather than lost.
        /// </summary>
        private void OnPaintTimer()
        {
            if (!EnablePaintFlag)
                return;
            EnablePaintFlag = false;
            Paint();
            GetGrayValue();  //If the image refresh and mouse not move
        }

        /// <summary>
        /// calc the window width and level and paint the windowed image to UI
        /// </summary>
        /// <param name="ROIStart">region of start</param>
        /// <param name="ROIEnd">region of end</param>
        public void AdjustWinWith(Point ROIStart, Point ROIEnd)
        {
            // Pauses painting and computes the window from the region between the two points on a
            // new thread. It holds Locker while reading the frame and LockerLut while rebuilding
            // the table, then requests a paint, which restarts the timer.
            PaintImageTimer.Stop();
            ThreadStart calcWinStart = delegate
            {
                int wl = 0, ww = 0;
                lock (Locker)
                {
                    CalcWinLevelWinWidth.GetWinLevelAndWidthByROIArea(OriGray16ImgBuffer,
                        ref wl, ref ww, m_width, m_height, ROIStart, ROIEnd);
                }
                lock (LockerLut)
                {
                    SetWindow(ww, wl);
                }
                EnablePaintFlag = true;
            };
            Thread calc = new Thread(calcWinStart);
            calc.Start();
        }

        /// <summary>
        /// Same sequence as the region variant, but the window is computed from the whole frame.
        /// </summary>
        public void AdjustWinWith()
        {
            ///Use thread to avoid blocking main process.
            PaintImageTimer.Stop();
            ThreadStart calcWinStart = delegate
            {
                int wl = 0, ww = 0;
                lock (Locker)
                {
                    CalcWinLevelWinWidth.GetWinLevelAndWidth(OriGray16ImgBuffer,
                    ref wl, ref ww, m_width, m_height);
                }
                lock (LockerLut)
                {
                    SetWindow(ww, wl);
                }
                EnablePaintFlag = true;
            };

            Thread calc = new Thread(calcWinStart);
            calc.Start();
        }
        #endregion

        #region public define

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds ScaleX as last set by ZoomImage, so it is negative if zooming happened while
        /// mirrored. A double-click resets it to 1.0.
        /// </summary>
        private double transformScale
        {
            get;
            set;
        }

        public double RotationAngle
        {
            get { return m_curAngle; }
        }

        public double TransformScale
        {
            get { return transformScale; }
        }

        private int mPosX, mPosY;
        /// <summary>
        /// Each setter raises PropertyChanged on every assignment, even when the value has not
        /// changed.
        /// </summary>
        public int XPos
        {
            get { return mPosX; }
            set
            {
                mPosX = value;
                PropertyChangedInvoke("XPos");
            }
        }

        public int YPos
        {
            get { return mPosY; }
            set
            {
                mPosY = value;
                PropertyChangedInvoke("YPos");
            }
        }

        private int ww;
        public int WinWidth
        {
            get { return ww; }
            set
            {
                ww = value;
                PropertyChangedInvoke("WinWidth");
            }
        }

        private int wl;
        public int WinLevel
        {
            get { return wl; }
            set
            {
                wl = value;
                PropertyChangedInvoke("WinLevel");
            }
        }

        private int grayValue = 0;
        public int GrayValue
        {
            get { return grayValue; }
            set
            {
                grayValue = value;
                PropertyChangedInvoke("GrayValue");
            }
        }

        /// <summary>
        /// When nothing has subscribed, PropertyChanged is null and no event is raised.
        /// </summary>
        public void PropertyChangedInvoke(string path)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(path));
            }
        }

        #endregion public define

        #region Init and Deinit
        ///Used to transform image
        TransformGroup m_ResGroup;
        public ImageProcessor()
        {
            InitializeComponent();

            // Everything else this control needs is created later in OnInitialize, not here.
            transformScale = 1.0;
        }

        /// <summary>
        /// Order matters: the transform group is needed by zoom and pan, SetMaxWindowWidth creates
        /// lut, and the binding, rotate transform and timers are all used by Paint.
        /// </summary>
        private void OnInitialize(object sender, EventArgs e)
        {
            // The code relies on child 0 of this group being a ScaleTransform and child 1 a
            // TranslateTransform. Every zoom, pan, mirror and reset reads them by those positions.
            m_ResGroup = ImagePanel.FindResource("ImageChangeResources") as System.Windows.Media.TransformGroup;
            m_curAngle = 0;
            m_bMouseIn = false;
            m_bMouseDown = false;
            SetMaxWindowWidth(65535);
            mImageView = new ImageSrc();
            xImageView.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Image")
                { Source = mImageView });

            transform = new RotateTransform();
            InitTimer();
        }
        
        /// <summary>
        /// Creates each timer only if it is null, so calling it again after Deinit has cleared them
        /// recreates both.
        /// </summary>
        public void InitTimer()
        {
            if (PaintImageTimer == null)
            {
                PaintImageTimer = new UITimer(System.Windows.Threading.DispatcherPriority.Normal, 40, OnPaintTimer);
            }
            if (EnablePaintTimer == null)
            {
                EnablePaintTimer = new DelayTimer(2000, StopPaintTimer);
            }
        }

        /// <summary>
        /// Stops the painting cycle, releases the painter, disposes both timers and sets them to
        /// null, so InitTimer can build fresh ones later.
        /// </summary>
        public void Deinit()
        {
            this.StopPaintTimer();
            if (WriteBitmapQ != null)
            {
                WriteBitmapQ.Deinit();
                WriteBitmapQ = null;
            }
            if (PaintImageTimer != null)
            {
                PaintImageTimer.Dispose();
            }
            if (EnablePaintTimer != null)
            {
                EnablePaintTimer.Dispose();
            }

            PaintImageTimer = null;
            EnablePaintTimer = null;
        }

        ///Set image WW and WL max rang. CR is smaller
        public void SetMaxWindowWidth(ushort maxWindowWidth)
        {
            // Replaces the lookup table with one covering 0 to the new maximum, with the window
            // fully open. For example, a maximum of 65535 gives a width of 65535 and a level of
            // 32767.
            m_MaxWW = maxWindowWidth;
            lut = new CWLLUT(m_MaxWW, 255, m_MaxWW, m_MaxWW / 2);
            WinWidth = m_MaxWW;
            WinLevel = m_MaxWW / 2;
        }
        #endregion

        #region Image Handler

        ///Zoom or small the image by mouse wheel.
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Grid ImageArea = sender as Grid;
            if (ImageArea == null || e.Delta == 0)
                return;
            // The position is taken relative to xViewArea, the same space as the scale centre, so
            // the pan correction in ZoomImage can compare the two.
            ZoomImage(e.GetPosition(this.xViewArea), e.Delta);
        }

        /// <summary>
        /// Each wheel step changes the scale by 20% of its current value. For example, 1.0 becomes
        /// 1.2 when zooming in, and 1.2 becomes 0.96 when zooming out.
        /// </summary>
        private void ZoomImage(Point point, int delta)
        {
            if (delta == 0)
                return;
            ScaleTransform scale = (m_ResGroup.Children[0]) as ScaleTransform;
            double scaleOff = 0;
            // The largest allowed zoom shows 15 screen pixels per source pixel. For example, a
            // 2048-pixel-wide image displayed 512 wide has a maximum of 60.
            double maxscale = 15.0 * m_width / xImageView.ActualWidth;

            if (delta > 0)  //In
            {
                // When mirrored, ScaleX is negative, so scaleOff takes its sign. Absolute values
                // keep both limits working on the magnitude.
                scaleOff = scale.ScaleX * 0.2;
                if (Math.Abs(scale.ScaleX + scaleOff) >= maxscale)
                {
                    return;
                }
            }
            else  //Out
            {
                scaleOff = scale.ScaleX * -0.2;
                if (Math.Abs(scale.ScaleX + scaleOff) <= 0.2)
                {
                    return;
                }
            }
            scale.CenterX = xViewArea.ActualWidth /2;
            scale.CenterY = xViewArea.ActualHeight/2;
            scale.ScaleX += scaleOff;
            // ScaleY follows the magnitude of ScaleX, so mirroring flips only horizontally.
            scale.ScaleY = Math.Abs(scale.ScaleX);
            transformScale = scale.ScaleX;

            ///Move the image potion by scale offset.
            TranslateTransform translate = (m_ResGroup.Children[1]) as TranslateTransform;
            // Shifts the image so the point under the pointer stays roughly in place. While
            // mirrored, scaleOff is negative, so both corrections are negated and the pan moves
            // the same way as without the mirror.
            translate.X += (scale.ScaleX > 0 ? scaleOff : -scaleOff) * (scale.CenterX - point.X);
            if (scale.ScaleX > 0)
                translate.Y += scaleOff * (scale.CenterY - point.Y);
            else
                translate.Y -= scaleOff * (scale.CenterY - point.Y);
        }

        ///Image move by mouse moving.
        private void DoImageMove(Point position)
        {
            // Moves the image by the pointer's change since the last event and then moves the
            // anchor. A drag therefore adds up small steps rather than jumping back to where it
            // started.
            TranslateTransform translate = (m_ResGroup.Children[1]) as TranslateTransform;
            translate.X += position.X - m_lastPoint.X;
            translate.Y += position.Y - m_lastPoint.Y;
            m_lastPoint = position;
        }

        /// <summary>
        /// Returns 0 when no frame exists. When the pointer is outside, it returns m_MaxWW/10 (6553
        /// for 65535) without changing GrayValue. Otherwise it returns the source pixel under the
        /// pointer, or the previous GrayValue if GetMousePos could not locate it.
        /// </summary>
        private int GetGrayValue()
        {
            if (OriGray16ImgBuffer == null)
                return 0;
            if(!m_bMouseIn)
                return m_MaxWW/10;
            try
            {
                if (GetMousePos())//If mouse is in the image, get its position
                {
                    // Buffers are row-major. For example, with a width of 1024, pixel (10, 2) is
                    // at offset 2058.
                    int offset = mPosY * m_width + mPosX;
                    if (offset < OriGray16ImgBuffer.Length)
                        GrayValue = OriGray16ImgBuffer[offset];
                    else
                        GrayValue = 0;
                }
            }
            catch
            {
                GrayValue = 0;
            }
            return GrayValue;
        }

        ///position to image boundary
        private bool GetMousePos()
        {
            // Scales the pointer from view space to displayed-bitmap pixels, clamps the result
            // into range, and then reverses the rotation to get source coordinates. Angles other
            // than the four handled leave XPos and YPos unchanged but still return true.
            double width = xImageView.ActualWidth;
            double height = xImageView.ActualHeight;
            int imageWidth = m_width;
            int imageHeight = m_height;

            if (!m_bMouseIn || (int)width == 0)
                return false;
            ///MouseUp is different at different rotation status.
            if ((int)m_curAngle == 90 || (int)m_curAngle == 270)
            {
                imageWidth = m_height;
                imageHeight = m_width;
            }

            Point p = System.Windows.Input.Mouse.GetPosition(xImageView);
            // For example, a 2048-pixel image shown 512 wide with the pointer at 100.6 gives
            // floor(402.4) = 402.
            int left = System.Convert.ToInt32(Math.Floor(p.X * imageWidth / width));
            int top = System.Convert.ToInt32(Math.Floor(p.Y * imageHeight / height));
            
            if (left < 0)
                left = 0;
            else if (left >= imageWidth)
                left = imageWidth - 1;
            if (top < 0)
                top = 0;
            else if (top >= imageHeight)
                top = imageHeight - 1;

            // This reverses the display rotation. For example, at 90 degrees with m_height = 1000,
            // displayed (left 0, top 5) maps to XPos 5 and YPos 999.
            switch ((int)m_curAngle)
            {
                case 0:
                    XPos = left;
                    YPos = top;
                    break;
                case 90:
                    XPos = top;
                    YPos = m_height - left - 1;
                    break;
                case 180:
                    XPos = m_width - left - 1;
                    YPos = m_height - top - 1;
                    break;
                case 270:
                    XPos = m_width - top - 1;
                    YPos = left;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Always refreshes the position and gray readout. While a button is held, a right drag
        /// changes the window and a left drag pans. If both buttons are pressed, the right drag
        /// wins.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            Grid ImageArea = sender as Grid;
            if (ImageArea == null)
                return;
            GetMousePos();
            GetGrayValue();
            if (!m_bMouseDown)
                return;

            Point p = System.Windows.Input.Mouse.GetPosition(this);
            if (MouseButtonState.Pressed == e.RightButton)
            {
                Point offset = new Point();
                offset.X = p.X - m_lastPoint.X;
                offset.Y = p.Y - m_lastPoint.Y;
                m_lastPoint = p;

                int wl = 0, ww = 0;
                // The drag starts from the table's current values, and each pointer pixel counts
                // as 8. For example, moving right by 10 and down by 5 adds 80 to the level and 40
                // to the width, before SetWindow clamps them.
                lut.GetCurrentWL(ref wl, ref ww);
                wl = wl + ((int)offset.X) * 8;
                ww = ww + ((int)offset.Y) * 8;

                SetWindowAndPaint(ww, wl);
            }
            else if (MouseButtonState.Pressed == e.LeftButton)
            {
                this.Cursor = System.Windows.Input.Cursors.SizeAll;
                DoImageMove(p);
            }
        }

        /// <summary>
        /// Set the image WL and WW by using LUT
        /// </summary>
        /// <param name="nWW">window width</param>
        /// <param name="nWC">window level</param>
        public void SetWindowAndPaint(int nWW, int nWC)
        {
            // Window changes do nothing for 8-bit frames, since those paints skip the table.
            if (bDispDefect)
                return;
            lock (LockerLut)
            {
                SetWindow(nWW, nWC);
            }
            EnablePaintFlag = true;
        }

        /// <summary>
        /// Set the image WL and WW by using LUT
        /// </summary>
        /// <param name="nWW">window width</param>
        /// <param name="nWC">window level</param>
        public void SetWindow(int nWW, int nWC)
        {
            // A pair of zeros is ignored. Otherwise both values are clamped to the range from 4 to
            // m_MaxWW; for example, (70000, 2) becomes (65535, 4) when the maximum is 65535. Each
            // caller here holds LockerLut around this call.
            if (nWW == 0 && nWC == 0)
                return;
            if (nWW > m_MaxWW)
                nWW = m_MaxWW;
            else if (nWW < 4)
                nWW = 4;
            if (nWC > m_MaxWW)
                nWC = m_MaxWW;
            else if (nWC < 4)
                nWC = 4;
            WinWidth = nWW;
            WinLevel = nWC;
            lut.RebuildLUT(m_MaxWW, 255, nWW, nWC);
        }
        #endregion

        #region Mouse Handler processes
        /// <summary>
        /// Arms dragging and anchors it only on a single click, so the second press of a
        /// double-click does not move the anchor.
        /// </summary>
        public void PrepareAdjustWWAndWL(object sender, MouseButtonEventArgs e)
        {
            // Can calc the WL and WW now.
            m_bMouseDown = true;
            if (e.ClickCount == 1)
                m_lastPoint = Mouse.GetPosition(this);
        }

        /// <summary>
        /// A left double-click resets zoom to ±1, keeping the mirror sign, and clears the pan. Any
        /// other button resets the window to the full range. Clearing m_bMouseDown ends any drag in
        /// progress.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            m_bMouseDown = false;
            if (e.ChangedButton == MouseButton.Left)
            {
                ScaleTransform scale = (m_ResGroup.Children[0]) as ScaleTransform;
                scale.ScaleX = scale.ScaleX / Math.Abs(scale.ScaleX);
                scale.ScaleY = 1.0;
                TranslateTransform translate = (m_ResGroup.Children[1]) as TranslateTransform;
                translate.X = 0;
                translate.Y = 0;
                transformScale = 1.0;
            }
            else
            {
                SetWindowAndPaint(m_MaxWW, m_MaxWW / 2);
            }
            base.OnMouseDoubleClick(e);
        }
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // Keeps the zoom centre in the middle of the view area after the control is resized.
            ScaleTransform scale = (m_ResGroup.Children[0]) as ScaleTransform;
            scale.CenterX = xViewArea.ActualWidth / 2;
            scale.CenterY = xViewArea.ActualHeight / 2;
            base.OnRenderSizeChanged(sizeInfo);
        }
        private void OnMLButtonDown(object sender, MouseButtonEventArgs e)
        {
            Grid ImageArea = sender as Grid;
            if (ImageArea != null)
            {
                // Focusing the grid is what lets OnKeyDown receive F3 and F4 after a click.
                ImageArea.Focusable = true;
                ImageArea.Focus();
            }
            m_bMouseDown = true;
            if (e.ClickCount == 1)
                m_lastPoint = System.Windows.Input.Mouse.GetPosition(this);
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Arrow;
            m_bMouseDown = false;
        }
        #endregion
        
        public void DoMirror()
        {
            // Flips the sign of ScaleX around the horizontal centre, keeping the zoom magnitude
            // and the pan.
            ScaleTransform scale = (m_ResGroup.Children[0]) as ScaleTransform;
            scale.CenterX = xViewArea.ActualWidth / 2;
            scale.ScaleX = -scale.ScaleX;
        }

        /// <summary>
        /// Repaints at once on the calling thread instead of waiting for a timer tick, because the
        /// angle only takes effect inside Paint.
        /// </summary>
        public void OnRotation(double angle)
        {
            m_curAngle = angle;
            Paint();
        }
        

        //Some Key event handlers
        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F3 sets a narrow window of width 100 centred on the gray value under the pointer;
            // for example, a gray of 3000 gives width 100 and level 3000. F4 computes a window
            // from the whole frame on the UI thread, unlike AdjustWinWith, which uses a separate
            // thread.
            switch (e.Key)
            {
                //F3 was pressed. Window width first, Window level second.
                case Key.F3:
                    if (m_bMouseIn)
                    {
                        int gray = GetGrayValue();
                        SetWindowAndPaint(100, gray);
                    }
                    break;
                //F4 was pressed. One click auto to select a mose common WW and WC
                case Key.F4:
                    if (m_bMouseIn)
                    {
                        int wl = 0, ww = 0;
                        CalcWinLevelWinWidth.GetWinLevelAndWidth(OriGray16ImgBuffer, ref wl, ref ww, m_width, m_height);
                        SetWindowAndPaint(ww, wl);
                    }
                    break;
            }

        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            m_bMouseIn = true;
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the control also clears the button state, so a drag cannot continue once the
            // pointer comes back.
            m_bMouseIn = false;
            m_bMouseDown = false;
        }
    }
}
