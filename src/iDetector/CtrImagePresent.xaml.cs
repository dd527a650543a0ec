/*
 * Shows detector images and turns them into statistics, saved files and cinema playback. Acquired
 * 16-bit frames come in through StoreImage2Buffer. There they are counted for the frame-rate
 * readout, passed to the process proxy, the thumbnail list and a cinema buffer that writes a
 * temporary file, and painted only when a ReceiveImageTimer tick has set a flag. EnterCinePlayMode
 * stops the recording and plays that file back through a CinePlayerCtrl, whose DisplayHandle calls
 * DisplayImage; StartStoreCineData and ExitCinePlayMode return to live mode. Shared flags such as
 * mbInCineMode, mEnableCine, bUpdateImgList and AutoSetWinWidLevelFlag decide which steps run.
 * Right-button drags draw rectangles that either report region statistics or set window width and
 * level.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;

namespace iDetector
{
    public partial class CtrImagePresent : UserControl, INotifyPropertyChanged
    {
        #region Constant members

        /// <summary>
        /// Appended as-is to the folder passed to EnableStoreCine, which gives the temporary
        /// recording path.
        /// </summary>
        const string mCinemaFileName = "cinema.cin";

        #endregion

        #region Define property

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Exposes the XAML image processor, so callers reach the same ImageView that this control
        /// paints into.
        /// </summary>
        public IMG.ImageProcessor ImgView
        {
            get { return ImageView; }
        }

        public int ImgWidth
        {
            get { return imgWidth; }
            // The resize and rectangle reset run only when the value really changes, and
            // Dispatcher.Invoke runs them on the UI thread before the setter returns.
            // PropertyChanged is raised even when the value is unchanged.
            set
            {
                int tmpWidth = imgWidth;
                imgWidth = value;
                if (tmpWidth != value)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        UpdateDisplaySize(true);
                        DestoryRect();
                    }));
                }
                PropertyChangedInvoke("ImgWidth");
            }
        }
		
        public int ImgHeight
        {
            get { return imgHeight; }
            // Same rule as ImgWidth: a changed height resizes the display and drops every ROI
            // rectangle, because their image coordinates no longer fit the new size.
            set
            {
                int tmpHeight = imgHeight;
                imgHeight = value;
                if (tmpHeight != value)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        UpdateDisplaySize(true);
                        DestoryRect();
                    }));
                }
                PropertyChangedInvoke("ImgHeight");
            }
        }

        public string FPS
        {
            get { return fps; }
            set
            {
                fps = value;
                PropertyChangedInvoke("FPS");
            }
        }

        public uint Frames
        {
            get { return mFrames; }
            set
            {
                mFrames = value;
                PropertyChangedInvoke("Frames");
            }
        }

        /// <summary>
        /// Size of the live acquisition, kept apart from ImgWidth/ImgHeight, which follow whatever
        /// is displayed (a played cine file or a thumbnail). ExitCinePlayMode and
        /// StartStoreCineData restore or compare against it.
        /// </summary>
        private int AcqImgWidth { get; set; }
        private int AcqImgHeight { get; set; }

        public void PropertyChangedInvoke(string path)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(path));
            }
        }

        #endregion

        #region Define members

        private int imgWidth;
        private int imgHeight;
        private string fps;
        /// <summary>
        /// Running count of received frames, bumped in StoreImage2Buffer even in cine mode.
        /// CalibrateFrameRate measures rate as the growth of this counter.
        /// </summary>
        uint mFrames;
        uint FreqFrames;
        private bool enableCalcFps;
        /// <summary>
        /// Set to true on every stored frame. Each true starts the rate timer, if it is not already
        /// running, and restarts MonitorTimer. As a result StopCalcFpsTimer, MonitorTimer's
        /// callback, keeps being pushed back while frames keep arriving.
        /// </summary>
        private bool EnableCalcFps
        {
            get { return enableCalcFps; }
            set
            {
                enableCalcFps = value;
                if (enableCalcFps)
                {
                    StartCalcFpsTimer();
                    ResetMonitorCalcFpsTimer();
                }
            }
        }

        /// <summary>
        /// Set by each ReceiveImageTimer tick and cleared when StoreImage2Buffer paints a frame, so
        /// live painting happens at most once per tick however fast frames arrive.
        /// </summary>
        private bool EnableUpdatePaintImage;
        private bool IsCalFpsTimerStarted;
        private DelayTimer MonitorTimer;
        private MMTimer CalcFpsTimer;
        private MMTimer ReceiveImageTimer;
        private MMTimer AutoAdjustWLWWTimer;
        /// <summary>
        /// Set by AutoAdjustWLWWTimer, by EnableUpdateImageList and by StartPlayCine, and consumed
        /// by the next displayed frame, which then recomputes window width and level.
        /// </summary>
        private bool AutoSetWinWidLevelFlag;
        private bool mEnableFullSizeDisplayInSeqAcq;
        private Queue<TelmeNiaImageData> mImgQueue;
        Stopwatch mFrameRateWatch;
        /// <summary>
        /// Value of Frames at the last rate measurement; CalibrateFrameRate divides the growth
        /// since then by the stopwatch time.
        /// </summary>
        uint mStartFrameNumber;
        /// <summary>
        /// Last image stored live or the still thumbnail last opened; SaveCurrentImage and
        /// UpdateImageList use it outside cine mode.
        /// </summary>
        TelmeNiaImageData mLastImage;
        string mCinemaFilePath;

        /// <summary>
        /// Set by StartPlayCine and cleared by the first played frame in DisplayImage, so the
        /// proxy's parameters are reset once per playback.
        /// </summary>
        bool IsNeedResetProcessParams;
        IMG.Process.ProcessImageProxy mProcessProxy;
        /// <summary>
        /// Frame index passed to the process proxy for live frames; EnableUpdateImageList sets it
        /// back to 1 and each stored frame advances it.
        /// </summary>
        int mRealAcqFrameIndex;

        FileOperation file;
        Cinema.CineSaveCtrl mCineSaveCtrl;
        
        /// <summary>
        /// When true, live frames also go to the thumbnail list, the display uses full size and
        /// each painted frame re-adjusts window width and level.
        /// </summary>
        bool bUpdateImgList = false;

        #region Cinema members

        Cinema.CineBuffer mCine;
        Cinema.PlayerBar mPlayBar;
        Cinema.CinePlayerCtrl mCinePlayCtrl;

        bool bFullPixelsDisplay = false;

        bool _bInCineMode;
        /// <summary>
        /// Entering or leaving cine mode also switches full-pixel display, because the setter
        /// copies the value into bFullPixelsDisplay.
        /// </summary>
        private bool mbInCineMode
        {
            get { return _bInCineMode; }
            set 
            {
                _bInCineMode = value;
                bFullPixelsDisplay = value;
            }
        }

        /// <summary>
        /// Set by EnableStoreCine. When false, no frames are written to the cinema buffer and
        /// EnterCinePlayMode does nothing.
        /// </summary>
        bool mEnableCine = false;
        /// <summary>
        /// True from StartStoreCineData until StopStoreCineData or EnterCinePlayMode; while set,
        /// double-clicking a thumbnail is ignored.
        /// </summary>
        bool mIsAcquiring;
        MMTimer startPlayCineTimer;

        /// <summary>
        /// Created by StartStoreCineData and used once by StartPlay, which requires it to be
        /// non-null.
        /// </summary>
        Cinema.MsgBoxWnd mergeImageMsgBox;

        public event UpdateTiffAttrDelegate UpdateTiffAttr;
        #endregion

        #region ROI members

        DynamicRectCreator RectCreator;        
        DynamicRectCreator ROIRectCreator;
        DynamicRectCreator AdjustWWRectCreator;
        ROIAlgorithm ROITool;
        /// <summary>
        /// Drag start and end in image-pixel coordinates, taken from ImageView.XPos/YPos rather
        /// than from screen positions.
        /// </summary>
        Point mStartPosInImageData;
        Point mEndPosInImageData;
        List<DynamicRect> RectList;
        DynamicRect LastSelectedRect;
        /// <summary>
        /// Index into RectList of the rectangle that the Delete key removes.
        /// </summary>
        int SelectedRectIndex;
        /// <summary>
        /// Callback bundle for the active tool; PrepareRectPainter, PaintDynamicRect and
        /// CompleteRect call its PreProcess, Processing and PostProcess, so switching tools only
        /// swaps this object.
        /// </summary>
        DynamicRectDelegate mDelegate;
        #endregion

        #endregion

        #region Construct method

        /// <summary>
        /// Wires the property panel's transform, ROI and window-level buttons to this control. It
        /// makes right-button presses start the image view's own window-adjust drag by default, and
        /// creates the paint, auto window-level and frame-rate timers plus the MonitorTimer that
        /// stops rate measurement. A failure of the post-process setup is only logged, so the
        /// control still builds.
        /// </summary>
        public CtrImagePresent()
        {
            InitializeComponent();
            ImagePropPanel.SetSource(ImageView);
            ImagePropPanel.SetImageParamSource(this);
            ImagePropPanel.RotateBtn.Click +=  new RoutedEventHandler(_TransformImage_Click);
            ImagePropPanel.ReverseBtn.Click +=  new RoutedEventHandler(_TransformImage_Click);
            ImagePropPanel.MirrorBtn.Click +=  new RoutedEventHandler(_TransformImage_Click);
            ImagePropPanel.ROITool.Click += new RoutedEventHandler(_ROITool_Click);
            ImagePropPanel.WinwidthLevelBtn.Click += new RoutedEventHandler(_AdjustWinwidthLevel_Click);
            ImageListPanel.PreviewMouseDoubleClick += new MouseButtonEventHandler(_DisplayThumbImage);
            this.MouseRightButtonDown += new MouseButtonEventHandler(ImageView.PrepareAdjustWWAndWL);
            ReceiveImageTimer = new MMTimer(20, OnReceiveImageTimer);
            EnableUpdatePaintImage = false;
            AutoAdjustWLWWTimer = new MMTimer(400, OnAutoAdjustWLWWTimer);
            AutoSetWinWidLevelFlag = true;
            CalcFpsTimer = new MMTimer(1500, CalibrateFrameRate);
            IsCalFpsTimerStarted = false;
            MonitorTimer = new DelayTimer(2000, StopCalcFpsTimer);
            mEnableFullSizeDisplayInSeqAcq = false;

            // load post process dll
            try
            {
                PostProcess.SetUserCode("00000000-0000-0000-0000-000000000000");
            }
            catch (Exception ex)
            {
                Log.Instance().Write("load PostProcess dll failed!");
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Starts painting by ticking EnableUpdatePaintImage. The periodic window-level refresh
        /// starts only when asked, so by default the level is set once per StartPlayCine or
        /// EnableUpdateImageList.
        /// </summary>
        public void StartTimer(bool enalbeAutoAdjustWLWW = false)
        {
            ReceiveImageTimer.Start();
            if (enalbeAutoAdjustWLWW)
            {
                AutoAdjustWLWWTimer.Start();
            }            
            Log.Instance().Write("Start painter!");
        }

        public void StopTimer()
        {
            ReceiveImageTimer.Stop();
            AutoAdjustWLWWTimer.Stop();
        }

        #endregion

        #region Override methods

        /// <summary>
        /// Builds the frame counters and the process proxy before the base initializer runs. It
        /// also routes single left clicks to the play bar and sends the list panel's cine-save
        /// request to StartSeqSave.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            mImgQueue = new Queue<TelmeNiaImageData>();
            mFrameRateWatch = new Stopwatch();
            mFrameRateWatch.Start();
            mFrames = 0;
            mStartFrameNumber = 0;
            this.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(ShowPlayBar);
            ImageListPanel.SaveCine = new OneParamAction<StoreFileParams>(StartSeqSave);
            mProcessProxy = new IMG.Process.ProcessImageProxy();
            IsNeedResetProcessParams = true;
     
            base.OnInitialized(e);
        } 

        #endregion

        #region Private methods

        void OnAutoAdjustWLWWTimer()
        {
            AutoSetWinWidLevelFlag = true;
        }

        /// <summary>
        /// Guarded by IsCalFpsTimerStarted, so repeated calls on every frame restart the stopwatch
        /// only at the start of a burst.
        /// </summary>
        void StartCalcFpsTimer()
        {
            if (!IsCalFpsTimerStarted)
            {
                IsCalFpsTimerStarted = true;
                mFrameRateWatch.Restart();
                CalcFpsTimer.Start();
            }
        }

        /// <summary>
        /// Sets TimerInterval to 1000, so a restarted measurement reports after a shorter first
        /// period; CalibrateFrameRate raises the interval to 2000 again on its first run.
        /// </summary>
        void StopCalcFpsTimer()
        {
            IsCalFpsTimerStarted = false;
            CalcFpsTimer.Stop();
            CalcFpsTimer.TimerInterval = 1000;
        }

        void ResetMonitorCalcFpsTimer()
        {
            MonitorTimer.Stop();
            MonitorTimer.Start();
        }

        void OnReceiveImageTimer()
        {
            EnableUpdatePaintImage = true;
        }

        /// <summary>
        /// timer callback method, use to calibrate frame rate
        /// </summary>
        void CalibrateFrameRate()
        {
            if (CalcFpsTimer.TimerInterval != 2000)
            {
                CalcFpsTimer.TimerInterval = 2000;
            }

            long elapsedMilliseconds = mFrameRateWatch.ElapsedMilliseconds;

            if (this.Frames > this.mStartFrameNumber)
            {
                this.FPS = ((this.Frames - this.mStartFrameNumber) * 1000.0 / elapsedMilliseconds).ToString("F2") + " f/s";
            }
            else if (this.Frames < this.mStartFrameNumber)
            {
                this.FPS = ((this.Frames + uint.MaxValue - this.mStartFrameNumber) * 1000.0 / elapsedMilliseconds).ToString("F2") + " f/s";
            }
            else
            {
                return;
            }
            mFrameRateWatch.Restart();
            this.mStartFrameNumber = this.Frames;
        }

        /// <summary>
        /// Shows the nominal rate from the acquisition cycle in milliseconds; for example, 40 gives
        /// "25.00f/s". It also rebuilds MonitorTimer with a delay of twice the cycle, but at least
        /// 2000: a cycle of 1500 gives 3000. A cycle of 0 changes nothing, which avoids a division
        /// by zero.
        /// </summary>
        public void InitFPS(int AcqCycle)
        {
            if (AcqCycle != 0)
            {
                FPS = (1000.0 / AcqCycle).ToString("0.00") + "f/s";
                if (MonitorTimer != null)
                {
                    MonitorTimer.Close();
                }
                MonitorTimer = new DelayTimer(Math.Max(AcqCycle, 1000) * 2, StopCalcFpsTimer);
            }
        }

        /// <summary>
        /// One handler serves three buttons and tells them apart by sender. The panel's own handler
        /// runs first, and then its Angle is passed to the view, so rotate and reverse both apply
        /// the panel's resulting angle.
        /// </summary>
        void _TransformImage_Click(object sender, RoutedEventArgs e)        
        {
            if (ImageView.OriGray16ImgBuffer == null)
            {
                MessageBox.Show("No image!");
                return;
            }
            Button btn = sender as Button;
            if (btn.Equals(ImagePropPanel.RotateBtn))
            {
                ImagePropPanel.Button_Rotate(sender, e);
                ImageView.OnRotation(ImagePropPanel.Angle);
            }
            else if (btn.Equals(ImagePropPanel.ReverseBtn))
            {
                ImagePropPanel.Button_Reverse(sender, e);
                ImageView.OnRotation(ImagePropPanel.Angle);
            }
            else if (btn.Equals(ImagePropPanel.MirrorBtn))
            {
                ImagePropPanel.Button_Mirror(sender, e);
                ImageView.DoMirror();
            }
        }

        void HidePanel(object sender, RoutedEventArgs e)
        {
            ImagePropPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ignored during acquisition. A still item closes any playback and shows the stored image
        /// at full size with ROI and window level refreshed. Any other item type is played as a
        /// cine file at the image's size.
        /// </summary>
        void _DisplayThumbImage(object sender, MouseButtonEventArgs e)
        {
            if (mIsAcquiring)
            {
                return;
            }
            IMG.ImageItem item = ImageListPanel.ImageListPanel.SelectedItem as IMG.ImageItem;
            if (item == null)
            {
                return;
            }
            TelmeNiaImageData imageData = ImageListPanel.ReadSelectedImage();
            if (imageData == null)
            {
                return;
            }

            if (item.ItemType == MapFile.Enum_ItemType.eStill)
            {
                ClosePlayer();
                if (imageData.ImgData == null)
                {
                    return;
                }
                ImgWidth = imageData.nWidth;
                ImgHeight = imageData.nHeight;
                mLastImage = imageData;
                bFullPixelsDisplay = true;
                SetFullSizeOfDisplay();
                ImageView.ShowGray16To8Image(mLastImage.ImgData, (UInt16)mLastImage.nWidth, (UInt16)mLastImage.nHeight);
                UpdateROIValue(this.ImageView.OriGray16ImgBuffer, mLastImage.nWidth);
                AdjustWinWith();
            }
            else
            {
                StartPlayCine(item.CineFilePath, imageData.nWidth, imageData.nHeight);
            }
        }

        public void ShowImageListView(bool bShow)
        {
            ImageListPanel.Visibility = bShow ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowImageProperyView(bool bShow)
        {
            ImagePropPanel.Visibility = bShow ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Order matters: rectangles, list and view are released and timers stopped before the
        /// player and cinema buffer are closed and the timers disposed.
        /// </summary>
        public void OnClose()
        {
            DestoryRect();
            ImageListPanel.OnClose();
            ImageView.Deinit();
            StopTimer();
            ClosePlayer();
            if (mCine != null)
            {
                mCine.StopWrite();
                mCine = null;
            }
            ImagePropPanel.SetSource(null);
            ReceiveImageTimer.Dispose();
            CalcFpsTimer.Dispose();
            AutoAdjustWLWWTimer.Dispose();
            MonitorTimer.Dispose();
            if (mProcessProxy != null)
            {
                mProcessProxy.Close();
            }
        }

        /// <summary>
        /// Shows 8-bit data directly, so no ROI update or window-level adjustment follows.
        /// </summary>
        public void DisplayDefectFile(byte[] data, UInt16 width, UInt16 height)
        {
            ImgWidth = width;
            ImgHeight = height;
            SetFullSizeOfDisplay();
            ImageView.ShowGray8Image(data, width, height);
        }

        /// <summary>
        /// Also the display callback of the cine player. While playing back, rather than recording,
        /// each frame goes through the process proxy with the player's frame index, after a
        /// one-time reset of the proxy for the image size. Exceptions are logged and not rethrown,
        /// because an exception in the player's callback path would otherwise stop playback.
        /// </summary>
        public void DisplayImage(byte[] data, int width, int height)
        {
            try
            {
                ImgWidth = width;
                ImgHeight = height;
                SetFullSizeOfDisplay();
                if (ImageView != null)
                {
                    if (!mEnableCine && mbInCineMode && mProcessProxy != null)
                    {
                        if (IsNeedResetProcessParams)
                        {
                            mProcessProxy.ResetParams(ImgWidth, ImgHeight);
                            IsNeedResetProcessParams = false;
                        }                                           
                        if (mCinePlayCtrl != null)
                        {
                            mProcessProxy.ProcessImage(data, mCinePlayCtrl.FrameIndex);
                        }                        
                    }
                    ImageView.ShowGray16To8Image(data, (UInt16)width, (UInt16)height);                    
                    if (AutoSetWinWidLevelFlag)
                    {
                        AutoSetWinWidLevelFlag = false;
                        AdjustWinWith();
                    }
                    UpdateROIValue(this.ImageView.OriGray16ImgBuffer, width);
                }
                ResetPostProcessCoeff();
            }
            catch (Exception ex)
            {
                Log.Instance().Write("DisplayImage Exception:" + ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds an existing cinema buffer with its old capacity but the current display size,
        /// and prepares the list panel for the frame count.
        /// </summary>
        public void SetImageBuffer(int nFrames, int width, int height)
        {
            if (mEnableCine && mCine != null)
            {
                mCine = new Cinema.CineBuffer(mCine.MaxFrameCount, imgWidth, imgHeight);
            }
            ImageListPanel.InitImageParam(width, height, 2, nFrames);
        }

        /// <summary>
        /// Records the acquisition size as well, so that later playback of a differently sized file
        /// can be undone by ExitCinePlayMode.
        /// </summary>
        public void SetImageSize(int nWidth, int nHeight)
        {
            ImgWidth = nWidth;
            ImgHeight = nHeight;
            AcqImgWidth = nWidth;
            AcqImgHeight = nHeight;
        }
        /// <summary>
        /// Handles each acquired frame. It always counts the frame for the rate readout, but in
        /// cine mode stops there, so playback is not mixed with live data. Otherwise the frame is
        /// processed with the next real frame index, listed, written to the cinema buffer, and
        /// painted only if a ReceiveImageTimer tick has happened since the last paint. mLastImage
        /// is updated for every frame, painted or not.
        /// </summary>
        public void StoreImage2Buffer(TelmeNiaImageData image)
        {
            Frames++;
            EnableCalcFps = true;
            if (mbInCineMode)
            {
                return;
            }
            if (mProcessProxy != null)
            {
                mProcessProxy.ProcessImage(image.ImgData, mRealAcqFrameIndex++);
            }            
            Add2ImageList(image);
            StoreCineData(ref image);
            if (EnableUpdatePaintImage)
            {
                DisplayImageDelgegate(image);
                EnableUpdatePaintImage = false;
            }
            mLastImage = image;
        }

        /// <summary>
        /// Unlike Add2ImageList, this inserts at a given position and always paints and re-levels
        /// the image.
        /// </summary>
        public void InsertImage2List(int index, TelmeNiaImageData image)
        {
            ImgWidth = image.nWidth;
            ImgHeight = image.nHeight;
            ImageListPanel.InsertImage(index, image, image.GetFrameNo());
            ImageView.ShowGray16To8Image(image.ImgData, (UInt16)image.nWidth, (UInt16)image.nHeight);
            this.AdjustWinWith();
        }

        /// <summary>
        /// bUpdateImgList is checked again inside the UI-thread call because it can change before
        /// the queued call runs; panel visibility is read only there.
        /// </summary>
        public void Add2ImageList(TelmeNiaImageData image)
        {
            if (image == null || !bUpdateImgList)
            {
                return;
            }
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (this.ImageListPanel.Visibility == Visibility.Visible && bUpdateImgList)
                {
                    ImageListPanel.AddImage(image, image.GetFrameNo());
                }
            }));

        }

        /// <summary>
        /// In list-update mode every painted frame re-adjusts window width and level, and ROI
        /// statistics are refreshed on the UI thread; in other modes only the timer flag triggers a
        /// level change.
        /// </summary>
        public void DisplayImageDelgegate(TelmeNiaImageData image)
        {
            if (image == null || image.ImgData == null)
            {
                return;
            }
            ImgWidth = image.nWidth;
            ImgHeight = image.nHeight;
            ImageView.ShowGray16To8Image(image.ImgData, (UInt16)image.nWidth, (UInt16)image.nHeight);

            if (AutoSetWinWidLevelFlag || bUpdateImgList)
            {
                AutoSetWinWidLevelFlag = false;
                AdjustWinWith();
            }

            if (bUpdateImgList)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {

                    UpdateROIValue(this.ImageView.OriGray16ImgBuffer, this.ImgWidth);
                }));
            }
        }

        private void AdjustWinWith()
        {
            ImageView.AdjustWinWith();
        }

        private void GetFrameRate(TelmeNiaVariantMapItem[] param)
        {
            foreach (TelmeNiaVariantMapItem item in param)
            {
                if (0x8001 == item.nMapKey)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Saves either the frame being played back or the last stored live frame, as chosen by
        /// GetDisplayImageData; a save exception is shown in a message box.
        /// </summary>
        public void SaveCurrentImage(string path)
        {
            if (mLastImage == null)
            {
                MessageBox.Show("No source image!");
                return;
            }
            if (file == null)
            {
                file = new FileOperation();
            }
            
            try
            {
                FileSave.Save(path, GetDisplayImageData());
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Save failed! Err={0}", ex.Message));
            }
        }

        /// <summary>
        /// In cine mode one entry pointing at the recording file is added. Otherwise the last image
        /// is added only if its frame number differs from the last list item, so calling this twice
        /// for one frame gives no duplicate.
        /// </summary>
        public void UpdateImageList()
        {
            if (this.ImageListPanel.Visibility != Visibility.Visible)
            {
                return;
            }
            if (mLastImage != null)
            {
                if (mEnableCine)
                {
                    ImageListPanel.AddImage(mLastImage, mCinemaFilePath);
                }
                else if (ImageListPanel.GetLastItemImageFrameNo() != mLastImage.GetFrameNo())
                {
                    ImageListPanel.AddImage(mLastImage, mLastImage.GetFrameNo());
                }
            }
            else
            {
                Log.Instance().Write("LastImage is null!");
            }
        }

        /// <summary>
        /// Returns true when the source is null and false when only the destination is null or the
        /// lengths differ. Otherwise it compares byte sums over the first eighth of each array.
        /// </summary>
        bool IsSameImage(byte[] sourceImg, byte[] destImg)
        {
            if (sourceImg == null)
            {
                return true;
            }
            if (destImg == null)
            {
                return false;
            }
            if (sourceImg.Length != destImg.Length)
            {
                return false;
            }
            UInt32 value1 = 0;
            UInt32 value2 = 0;
            for (int i = 0; i < sourceImg.Length/8; i++)            
            {
                value1 += sourceImg[i];
                value2 += destImg[i];
            }
            if (value1 == value2)
            {
                return true;
            }
            return false;
        }

        public void StartSeqSave(StoreFileParams para)
        {
            if (mCine == null || mCine.FrameCount == 0)
            {
                MessageBox.Show("No source image!");
                return;
            }
            // The estimate is the pixel data at 2 bytes per pixel plus the 2048-byte parameter
            // block of each frame, each divided by 1024 twice. Example: 100 frames of 3072x3072
            // give 1800 + 1 = 1801. This sum is compared directly with the free space reported
            // for the target disk.
            int expectedMbytes = (int)((long)mCine.FrameCount * mCine.ImgHeight * ImgWidth * 2 / 1024 / 1024);
            int expectedMbytes2 = (int)Math.Ceiling((double)mCine.FrameCount * Cinema.CineFile.ParamsSize / 1024 / 1024);
            long actualMbytes = Utility.GetDiskFreeSpace(Utility.GetDiskName(para.filePath));
            if (actualMbytes < expectedMbytes + expectedMbytes2)
            {
                MessageBox.Show("No enough space!");
                return;
            }
            if (mProcessProxy != null && mProcessProxy.IsProcessing)
            {
                mProcessProxy.CloseFileForSave();
            }
            // Saving reads from the temporary recording, so it needs that file on disk as well as
            // a buffer; mCineSaveCtrl lives only for this synchronous save.
            if (mCine != null && File.Exists(mCinemaFilePath))
            {
                mCineSaveCtrl = new Cinema.CineSaveCtrl(para.filePath, para.SaveToOneFile);

                mCineSaveCtrl.SetMultiDataSource(mCinemaFilePath, para, mCine);
                Cinema.save_error ret = mCineSaveCtrl.StartSave();
                if (ret != Cinema.save_error.OK)
                {
                    MessageBox.Show("Save failed!Err=" + ret.ToString());
                }
                mCineSaveCtrl = null;
            }
            else
            {
                MessageBox.Show("No source image!");
            }
        }

        /// <summary>
        /// Full-pixel display and list updates are switched together. Turning them on forces a
        /// window-level adjustment on the next frame, and either way the live frame index starts
        /// again at 1.
        /// </summary>
        public void EnableUpdateImageList(bool bEnable)
        {
            bFullPixelsDisplay = bEnable;
            bUpdateImgList = bEnable;
            UpdateDisplaySize(bEnable);
            if (bEnable)
            {
                AutoSetWinWidLevelFlag = true;
            }
            mRealAcqFrameIndex = 1;
        }

        /// <summary>
        /// Full size is used only when both the argument and bUpdateImgList are true; every other
        /// case goes through the thumbnail sizing.
        /// </summary>
        void UpdateDisplaySize(bool bFullEnable)
        {
            if (bFullEnable && this.bUpdateImgList)
            {
                SetFullSizeOfDisplay();
            }
            else
            {
                SetThumbnailSizeOfDisplay();
            }
        }

        void SetThumbnailSizeOfDisplay()
        {
            // Large images are scaled to a width rounded down to a multiple of 4, at most 640,
            // with the height kept in proportion. For example, 3072x2048 gives 640x426, with
            // integer division dropping the fraction. Images up to 640 each way, or with full-size
            // sequence display enabled, keep their size.
            if ((ImgWidth > 640 || ImgHeight > 640) && !mEnableFullSizeDisplayInSeqAcq)
            {
                int width = Math.Min((ImgWidth / 4) * 4, 640);
                int height = (ImgHeight * width) / ImgWidth;
                SetDisplaySize(width, height);
            }
            else
            {
                SetFullSizeOfDisplay();
            }
        }

        void SetFullSizeOfDisplay()
        {
            SetDisplaySize(ImgWidth, ImgHeight);
        }

        void SetDisplaySize(int width, int height)
        {
            ImageView.SetDisplaySize(width, height, bFullPixelsDisplay);
        }

        public void ClearImageList()
        {
            ImageListPanel.Clear();
        }

        public void CollapsedFpsAndFramesGrid(bool bCollapsed = true)
        {
            ImagePropPanel.FpsGrid.Visibility = bCollapsed ? Visibility.Collapsed : Visibility.Visible ;
            ImagePropPanel.FramesGrid.Visibility = bCollapsed ? Visibility.Collapsed : Visibility.Visible; 
        }

        public void CollapsedOperationImageButton(bool bCollapsed)
        {
            ImagePropPanel.xRotateGrid.Visibility = bCollapsed ? Visibility.Collapsed : Visibility.Visible;
            ImagePropPanel.xMirrorGrid.Visibility = bCollapsed ? Visibility.Collapsed : Visibility.Visible;
            ImagePropPanel.ROITool.Visibility = bCollapsed ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// In cine mode the displayed 16-bit buffer is copied into a new image and given the
        /// parameters of the player's current frame. Otherwise the stored mLastImage object itself
        /// is returned.
        /// </summary>
        TelmeNiaImageData GetDisplayImageData()
        {
            TelmeNiaImageData imgData;
            if (mbInCineMode)
            {
                imgData = new TelmeNiaImageData(ImgWidth, ImgHeight, 2);
                Utility.Memcopy(ImageView.OriGray16ImgBuffer, imgData.ImgData);
                if (mCine != null && mCinePlayCtrl != null)
                {
                    imgData.Params = mCine.ReadParasByIndex(mCinePlayCtrl.FrameIndex);
                }
            }
            else
            {
                imgData = mLastImage;
            }
            return imgData;
        }

        /// <summary>
        /// The path is a plain concatenation with the file name, so filePath needs a trailing
        /// separator for the file to sit inside the created folder. An existing buffer with the
        /// same capacity is kept. Disabling closes the buffer but keeps the reference, and removes
        /// the play bar.
        /// </summary>
        public void EnableStoreCine(bool bEnable, int frames, string filePath)
        {
            if (!Utility.IsDirectoryExisted(filePath))
            {
                Utility.CreateDirectory(filePath);
            }
            mEnableCine = bEnable;
            if (mEnableCine)
            {
                mCinemaFilePath = filePath + mCinemaFileName;
                if (mCine != null && mCine.MaxFrameCount == frames)
                {
                    return;
                }
                mCine = new Cinema.CineBuffer(frames, AcqImgWidth, AcqImgHeight);
            }
            else
            {
                if (mCine != null)
                {
                    mCine.Close();
                }
                if (mPlayBar != null)
                {
                    mPlayBar.Close();
                    mPlayBar = null;
                }
            }
        }

        void StoreCineData(ref TelmeNiaImageData image)
        {
            if (!mEnableCine)
            {
                return;
            }
            // Frames are written only while recording is enabled and no playback is running.
            if (!mbInCineMode && mCine != null)
            {                
                mCine.WriteData(ref image);
            }
        }

        /// <summary>
        /// Prepares a new recording: rectangles are dropped, playback ends, and the proxy is reset
        /// for the display size. The buffer is rebuilt when the acquisition size no longer matches
        /// it, so a size change between runs starts a fresh buffer. A failed open of the temporary
        /// file is reported asynchronously, but setup continues.
        /// </summary>
        public void StartStoreCineData()
        {
            ReleaseRect();
            mIsAcquiring = true;
            ExitCinePlayMode();
            if (!mEnableCine)
            {
                return;
            }
            if (mCine == null)
            {
                return;
            }

            if (mProcessProxy != null)
            {
                mProcessProxy.ResetParams(imgWidth, imgHeight);
            }

            if (AcqImgWidth != mCine.ImgWidth || AcqImgHeight != mCine.ImgHeight)
            {
                mCine = new Cinema.CineBuffer(mCine.MaxFrameCount, AcqImgWidth, AcqImgHeight);
            }            
            if (!mCine.StartWrite(mCinemaFilePath))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show("TempFile open failed!");
                }));
            }
            // StartPlay needs this box and drops it once used. Without a StartStoreCineData before
            // each EnterCinePlayMode, playback never starts automatically.
            mergeImageMsgBox = new Cinema.MsgBoxWnd("store");
        }

        /// <summary>
        /// Clears the acquiring flag even when recording is disabled, so thumbnail double-clicks
        /// work again.
        /// </summary>
        void StopStoreCineData()
        {
            mIsAcquiring = false;
            if (!mEnableCine)
            {
                return;
            }
            if (mCine != null)
            {
                mCine.StopWrite();
            }
        }

        /// <summary>
        /// Adds the last live frame to the list if acquisition was running, then switches to
        /// playback only once, only with recording enabled and a buffer present. The start is
        /// deferred by a DelayTimer so that StartPlay runs later, away from this call.
        /// </summary>
        public void EnterCinePlayMode()
        {
            if (this.mIsAcquiring)
            {
                UpdateImageList();
            }
            mIsAcquiring = false;

            if (!mEnableCine)
            {
                return;
            }            
            if (mbInCineMode)
            {
                return;
            }
            if (mCine == null)
            {
                return;
            }
            SetFullSizeOfDisplay();
            mbInCineMode = true;
            startPlayCineTimer = new DelayTimer(200, StartPlay);
            startPlayCineTimer.Start();            
        }

        /// <summary>
        /// Shows the modal "Store images..." box through an async dispatcher call, so ShowDialog
        /// does not block this method. A worker thread stops the recording, and then on the UI
        /// thread closes the box and opens the finished file for playback. The rate and frame
        /// readouts are hidden only when the player initialises.
        /// </summary>
        void StartPlay()
        {
            if (mergeImageMsgBox == null)
            {
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                mergeImageMsgBox.SetMessage("Store images...");
                mergeImageMsgBox.ShowDialog();
            }));

            new Thread(new ThreadStart(() =>
            {
                startPlayCineTimer.Close();
                StopStoreCineData();
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // A closed box cannot be shown again, so it is dropped with its recording.
                    mergeImageMsgBox.Close();
                    mergeImageMsgBox = null;
                    if (StartPlayCine(mCinemaFilePath, imgWidth, imgHeight))
                    {
                        CollapsedFpsAndFramesGrid(true);
                    }
                }));
            })).Start(); 
        }

        /// <summary>
        /// Restores the acquisition size, which resizes the display and clears rectangles if
        /// playback used another size, and shows the rate and frame readouts again.
        /// </summary>
        public void ExitCinePlayMode()
        {
            CollapsedFpsAndFramesGrid(false);
            ClosePlayer();
            ImgWidth = AcqImgWidth;
            ImgHeight = AcqImgHeight;
            if (!mEnableCine)
            {
                return;
            }
            if (mbInCineMode)
            {
                mbInCineMode = false;
            }
        }

        /// <summary>
        /// Only a single click on an image shows the play bar; double clicks are left to other
        /// handlers.
        /// </summary>
        void ShowPlayBar(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount > 1)
            {
                return;
            }
            Image image = e.OriginalSource as Image;
            if (image != null && mPlayBar != null)
            {
                mPlayBar.Show();
            }
        }

        public void HidePlayBar()
        {
            if (mPlayBar != null)
            {
                mPlayBar.Hide();
            }
        }

        /// <summary>
        /// Turning visibility changes off also hides the bar at once.
        /// </summary>
        public void EnablePlayBarVisibilityChange(bool enable)
        {
            if (mPlayBar != null)
            {
                mPlayBar.EnalbeVisibilityChange(enable);
                if (!enable)
                {
                    mPlayBar.Hide();
                }
            }
        }

        /// <summary>
        /// ClosePlayer clears mbInCineMode, so the flag is set again only after it. The new
        /// player's frames reach DisplayImage, and its events reach CreatePlayBar and
        /// UpdateTiffAttrHandle. On a successful Init the first frame is stepped to, and the proxy
        /// is marked for a parameter reset on that frame.
        /// </summary>
        public bool StartPlayCine(string filePath, int width, int height)
        {
            AutoSetWinWidLevelFlag = true;
            ClosePlayer();
            mbInCineMode = true;
            mCinePlayCtrl = new Cinema.CinePlayerCtrl();
            mCinePlayCtrl.DisplayHandle += new Cinema.DisplayImage(DisplayImage);
            mCinePlayCtrl.ShowPlayBar += this.CreatePlayBar;
            mCinePlayCtrl.UpdateTiffAttr += this.UpdateTiffAttrHandle;

            bool ret = mCinePlayCtrl.Init(filePath, width, height);

            if (ret)
            {
                mCinePlayCtrl.HandleEvent(Cinema.Enum_PlayerEvent.Player_StepForward);
                mProcessProxy.ResetCorrectionOption();
                IsNeedResetProcessParams = true;
            }
            return ret;
        }

        /// <summary>
        /// Runs when the player raises ShowPlayBar; the bar is this control's own XAML element
        /// bound to the current player.
        /// </summary>
        void CreatePlayBar()
        {
            mPlayBar = this.xPlayerBar;
            mPlayBar.SetDataContext(mCinePlayCtrl);
            mPlayBar.Start();
        }

        /// <summary>
        /// The handlers are removed with new delegate instances, which works because C# delegate
        /// removal matches on target and method, not on object identity.
        /// </summary>
        public void ClosePlayer()
        {
            this.mbInCineMode = false;
            if (mPlayBar != null)
            {
                mPlayBar.Close();
                mPlayBar = null;
            }
            if (mCinePlayCtrl != null)
            {
                mCinePlayCtrl.Close();
                mCinePlayCtrl.DisplayHandle -= new Cinema.DisplayImage(DisplayImage);
                mCinePlayCtrl.ShowPlayBar -= this.CreatePlayBar;
                mCinePlayCtrl.UpdateTiffAttr -= this.UpdateTiffAttrHandle;
                mCinePlayCtrl = null;
            }
            if (mProcessProxy != null)
            {
                mProcessProxy.Dispose(); 
            }
        }

        void UpdateTiffAttrHandle(ref TelmeNiaImageData image)
        {
            if (UpdateTiffAttr != null)
            {
                UpdateTiffAttr(ref image);
            }
        }
        #region self update

        /// <summary>
        /// Rectangles are moved to the image area's new offset and size before the base handler
        /// runs.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            AdjustRectangle();
            SetPlayBarPosition();
            base.OnRenderSizeChanged(sizeInfo);
        }

        public void OnLocationChanged()
        {
            SetPlayBarPosition();
        }

        private void SetPlayBarPosition()
        {
        }
        #endregion

        void ResetPostProcessCoeff()
        {
        }

        /// <summary>
        /// The size passed is two bytes per pixel of the current image; for example, 3072x3072
        /// gives 18874368. On success a running playback is reset so that the new settings apply.
        /// </summary>
        public bool SetImageProcessorCoeff(IMG.Process.ProcessedCoeff coeff)
        {
            bool ret = mProcessProxy.SetDenoiseParams(ref coeff, imgWidth * imgHeight * 2);
            if (ret)
            {
                ResetPlayerState();
            }
            return ret;
        }

        /// <summary>
        /// A result of 0 counts as success and resets the running playback; any other value is
        /// returned unchanged.
        /// </summary>
        public int SetOfflineCorrectionParams(OfflineCorrectionInfo param)
        {
            int ret = mProcessProxy.SetCorrectionOption(param);
            if (ret == 0)
            {
                ResetPlayerState();
            }
            return ret;
        }

        private void ResetPlayerState()
        {
            if (mCinePlayCtrl != null && mbInCineMode)
            {
                mCinePlayCtrl.Reset();
            }
        }

        public void SaveToTiffFile(string srcPath, string dstPath)
        {
            Cinema.CineSaveCtrl saveCtrl = new Cinema.CineSaveCtrl(dstPath, true);
            saveCtrl.SaveToTiff(srcPath, imgWidth, imgHeight);
        }

        public void SaveToRawFile(string srcPath, string dstPath)
        {
            Cinema.CineSaveCtrl saveCtrl = new Cinema.CineSaveCtrl(dstPath, true);
            saveCtrl.SaveToRaw(srcPath, imgWidth, imgHeight);
        }

        /// <summary>
        /// Unlike the two-argument overload, this one closes the proxy's save file and supplies the
        /// store parameters before writing; it does nothing without a proxy.
        /// </summary>
        public void SaveToTiffFile(string srcPath, string dstPath, StoreFileParams para)
        {
            if (mProcessProxy == null)
            {
                return;
            }
            Cinema.CineSaveCtrl saveCtrl = new Cinema.CineSaveCtrl(dstPath, true);
            mProcessProxy.CloseFileForSave();
            saveCtrl.SetMultiDataSource(srcPath, para, null);
            saveCtrl.SaveToTiff(srcPath, imgWidth, imgHeight);
        }

        public void SaveToRawFile(string srcPath, string dstPath, StoreFileParams para)
        {
            if (mProcessProxy == null)
            {
                return;
            }
            Cinema.CineSaveCtrl saveCtrl = new Cinema.CineSaveCtrl(dstPath, true);
            mProcessProxy.CloseFileForSave();
            saveCtrl.SetMultiDataSource(srcPath, para, null);
            saveCtrl.SaveToRaw(srcPath, imgWidth, imgHeight);
        }

        public void EnableFullSizeDisplayInSeqAcq(bool bEnable)
        {
            mEnableFullSizeDisplayInSeqAcq = bEnable;
        }

        public void SetPromptMessage(string info)
        {
            this.xPromptInfo.Content = info;
            this.xPromptInfo.Visibility = System.Windows.Visibility.Visible;
        }

        public void ClosePromptMessage()
        {
            this.xPromptInfo.Content = "";
            this.xPromptInfo.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Binds the given control to the current player, which is null when nothing is playing.
        /// </summary>
        public void SetTiffAttrvDataContext(System.Windows.Controls.Control source)
        {
            source.DataContext = mCinePlayCtrl;
        }

        public void StartGICLine(bool bEnable, int nHeight, int nGateSize, int nGateEdge)
        {
            ImageView.DrawGICLine(bEnable, nHeight, nGateSize, nGateEdge);
        }

        public void StartAFELine(bool bEnable, int nWidth, int nAfeSize)
        {
            ImageView.DrawAFELine(bEnable, nWidth, nAfeSize);
        }

        /// <summary>
        /// F6 opens a dialog seeded with the current level, width and timer state. Choosing auto
        /// starts the periodic refresh if it is stopped. Choosing manual stops it and applies the
        /// entered values, so the timer cannot overwrite them. Cancel returns before the base
        /// handler.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.F6)
            {
                SetWinWidthAndWinLevelWnd windowSetter = new SetWinWidthAndWinLevelWnd(ImageView.WinWidth, ImageView.WinLevel, !AutoAdjustWLWWTimer.IsTimerStoped);
                windowSetter.ShowDialog();
                if (windowSetter.IsCancel)
                {
                    return;
                }
                if (windowSetter.EnableAutoAdjust)
                {
                    if (AutoAdjustWLWWTimer.IsTimerStoped)
                    {
                        AutoAdjustWLWWTimer.Start();
                    }
                }
                else
                {
                    AutoAdjustWLWWTimer.Stop();
                    ImageView.SetWindowAndPaint(windowSetter.WW, windowSetter.WL);
                }
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// ROI drawing is refused in mirror mode and the toggle is unchecked again. The algorithm
        /// and rectangle creator are made once and reused. Unlike the window-level tool, this tool
        /// also watches keys, so Delete can remove the selected rectangle.
        /// </summary>
        private void _ROITool_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.ToggleButton btn = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (ImagePropPanel.IsMirror)
            {
                btn.IsChecked = false;
                MessageBox.Show("Not support in mirror mode!");
                return;
            }
            if (ROIRectCreator == null)
            {
                if (ROITool == null)
                {
                    ROITool = new ROIAlgorithm();
                }
                ROIRectCreator = new DynamicRectCreator();                
            }
            RectCreator = ROIRectCreator;
            mDelegate = new DynamicRectDelegate(PreCalcROIValue, PaintDynamicRect, PostCalcROIValue, MonitorKeyDown);
            RegisterEvents(btn.IsChecked ?? false);
        }

        /// <summary>
        /// Shares the drawing machinery with the ROI tool but keeps its own creator, and has no key
        /// handler.
        /// </summary>
        private void _AdjustWinwidthLevel_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.ToggleButton btn = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (AdjustWWRectCreator == null)
            {
                AdjustWWRectCreator = new DynamicRectCreator();
            }
            RectCreator = AdjustWWRectCreator;
            mDelegate = new DynamicRectDelegate(PreAdjustWinWidthLevel, PaintDynamicRect, PostAdjustWinWidthLevel, null);
            RegisterEvents(btn.IsChecked ?? false);
        }

        /// <summary>
        /// Checking the toggle swaps the right-button handler for rectangle drawing; unchecking
        /// removes all rectangles and gives right drags back to window adjustment.
        /// </summary>
        void RegisterEvents(bool bSubscribe)
        {
            if (RectList == null)
            {
                RectList = new List<DynamicRect>();
            }
            if (bSubscribe)
            {
                SubscribeMouseRightButtonDown();
            }
            else
            {
                ReleaseRect();
                UnSubscribeMouseRightButtonDown();
            }
        }

        /// <summary>
        /// The image view's window-adjust handler is removed while a tool is on, so a right drag
        /// only draws a rectangle.
        /// </summary>
        void SubscribeMouseRightButtonDown()
        {
            this.MouseRightButtonDown += new MouseButtonEventHandler(PrepareRectPainter);
            this.MouseRightButtonDown -= new MouseButtonEventHandler(ImageView.PrepareAdjustWWAndWL);
            if (mDelegate.KeyDownEventAdded != null)
            {
                this.KeyDown += mDelegate.KeyDownEventAdded;
            }
        }

        void UnSubscribeMouseRightButtonDown()
        {
            this.MouseRightButtonDown -= new MouseButtonEventHandler(PrepareRectPainter);
            this.MouseRightButtonDown += new MouseButtonEventHandler(ImageView.PrepareAdjustWWAndWL);
            if (mDelegate.KeyDownEventAdded != null)
            {
                this.KeyDown -= mDelegate.KeyDownEventAdded;
            }
        }

        /// <summary>
        /// Move, release and leave handlers are attached only for one drag and removed again in
        /// CompleteRect.
        /// </summary>
        void SubscribePaintEvent()
        {
            this.MouseRightButtonUp += new MouseButtonEventHandler(CompleteRect);
            this.MouseMove += new MouseEventHandler(PaintDynamicRect);
            this.MouseLeave += new MouseEventHandler(CompleteRect2);
        }

        void UnSubscribePaintEvent()
        {
            this.MouseRightButtonUp -= new MouseButtonEventHandler(CompleteRect);
            this.MouseMove -= new MouseEventHandler(PaintDynamicRect);
            this.MouseLeave -= new MouseEventHandler(CompleteRect2);
        }

        /// <summary>
        /// Without Ctrl held, the previous rectangle is removed first, so one region stays on
        /// screen; holding Ctrl keeps adding rectangles. The new rectangle becomes the selected one
        /// and can be reselected by a left click.
        /// </summary>
        void PreCalcROIValue()
        {
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && RectList.Count > 0)
            {
                RemoveLastRectElement();          
            }

            if (LastSelectedRect != null)
            {
                LastSelectedRect.UnSelected();
            }

            mStartPosInImageData = new Point(ImageView.XPos, ImageView.YPos); 
            mEndPosInImageData = mStartPosInImageData;            
            DynamicRect rect = RectCreator.CreatePainter(true, Mouse.GetPosition(ImageView.xImageView), ImageView.xImageView.ActualWidth, ImageView.xImageView.ActualHeight);
            RectCreator.SetRectBorder(ImageView.TransformScale, ImageView.xImageView.ActualWidth, ImgWidth);
            ImageView.xViewArea.Children.Add(rect);
            RectList.Add(rect);
            LastSelectedRect = rect;
            SelectedRectIndex = RectList.Count - 1;
            rect.MouseLeftButtonDown += new MouseButtonEventHandler(SelectedElement);
        }
                
        void PostCalcROIValue()
        {
            DrawText();
        }

        void CompleteRect2(object sender, MouseEventArgs e)
        {
            CompleteRect(sender, null);
        }

        /// <summary>
        /// Computes average, deviation and SNR over the dragged region of the current 16-bit
        /// buffer, using imgWidth as the row length, and writes them onto the rectangle.
        /// </summary>
        void DrawText()
        {
            ROITool.SetAreaAvgSvSnr(ImageView.OriGray16ImgBuffer, mStartPosInImageData, mEndPosInImageData, imgWidth);

            string msg = String.Format("Start:{0}\nEnd:{1}\nSize:({2}, {3})\nAVG: {4}\nSV: {5}\nSNR(db): {6}",
                ROITool.RoiResult.StartPos, ROITool.RoiResult.EndPos, ROITool.RoiResult.ROIWidth, ROITool.RoiResult.ROIHeight, ROITool.RoiResult.AVGValue, ROITool.RoiResult.SVValue, ROITool.RoiResult.SNRValue);
            RectCreator.UpdateCommitment(msg, ImageView.TransformScale);
        }

        /// <summary>
        /// Only Delete has an effect: it removes the selected rectangle and marks the key handled.
        /// </summary>
        private void MonitorKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Delete:
                    RemoveRectElement(SelectedRectIndex);
                    e.Handled = true;
                    break;
                case Key.LeftCtrl:
                    break;
                case Key.Enter:
                    break;
                default:
                    break;
            }
        }

        void SelectedElement(object sender, MouseButtonEventArgs e)
        {
            if (LastSelectedRect != null)
            {
                LastSelectedRect.UnSelected();
            }
            DynamicRect rect = sender as DynamicRect;
            rect.Selected();
            SelectedRectIndex = RectList.IndexOf(rect);
            LastSelectedRect = rect;
        }        

        /// <summary>
        /// Indexes past the end are ignored. Afterwards the selection moves to the last remaining
        /// rectangle, or 0 when none remain; for example, deleting index 0 of three leaves index 1.
        /// </summary>
        void RemoveRectElement(int index)
        {
            if (index >= RectList.Count)
            {
                return;
            }
            DynamicRect rect = RectList[index];
            rect.MouseLeftButtonDown -= new MouseButtonEventHandler(SelectedElement);
            ImageView.xViewArea.Children.Remove(rect);
            RectList.Remove(rect);
            SelectedRectIndex = Math.Max(0, RectList.Count - 1);
        }

        void RemoveLastRectElement()
        {
            if (RectList.Count == 0)
            {
                return;
            }
            RemoveRectElement(RectList.Count - 1);
        }

        /// <summary>
        /// Detaches each rectangle's selection handler before removing it from the view, so removed
        /// rectangles keep no link to this control.
        /// </summary>
        void ReleaseRect()
        {
            if (RectList == null)
            {
                return;
            }
            foreach (FrameworkElement rect in RectList)
            {
                rect.MouseLeftButtonDown -= new MouseButtonEventHandler(SelectedElement);
                ImageView.xViewArea.Children.Remove(rect);
            }
            RectList.Clear();
            LastSelectedRect = null;
        }

        public void DestoryRect()
        {
            ReleaseRect();
        }

        /// <summary>
        /// Re-runs the statistics for every rectangle on each new frame, but only while the ROI
        /// toggle is not unchecked and a tool has been set up.
        /// </summary>
        void UpdateROIValue(UInt16[] image, int width)
        {
            if (ImagePropPanel.ROITool.IsChecked == false)
            {
                return;
            }
            if (RectList == null)
            {
                return;
            }

            if (ROITool == null)
            {
                return;
            }
            foreach (DynamicRect rect in RectList)
            {
                ROITool.SetAreaAvgSvSnr(image, rect.StartPosInImageData, rect.EndPosInImageData, ImgWidth);
                string msg = String.Format("Start:{0}\nEnd:{1}\nSize:({2}, {3})\nAVG: {4}\nSV: {5}\nSNR(db): {6}",
                    ROITool.RoiResult.StartPos, ROITool.RoiResult.EndPos, ROITool.RoiResult.ROIWidth, ROITool.RoiResult.ROIHeight, ROITool.RoiResult.AVGValue, ROITool.RoiResult.SVValue, ROITool.RoiResult.SNRValue);
                rect.UpdateCommitment(msg, 0);
            }
        }

        /// <summary>
        /// A drag that ends on the start pixel is ignored. Otherwise the bounds are fixed, the drag
        /// handlers detached, and the tool's post step run: statistics or a window-level change.
        /// </summary>
        void CompleteRect(object sender, MouseButtonEventArgs e)
        {
            if (RectCreator == null)
            {
                return;
            }
            mEndPosInImageData = new Point(ImageView.XPos, ImageView.YPos); 
            if (mEndPosInImageData.Equals(mStartPosInImageData))
            {
                return;
            }
            RectCreator.SetBoundInImageData(mStartPosInImageData, mEndPosInImageData);
            UnSubscribePaintEvent();
            mDelegate.PostProcess();
        }

        /// <summary>
        /// Only presses on the image, text or border start a drag, so clicks on other elements are
        /// ignored.
        /// </summary>
        void PrepareRectPainter(object sender, MouseButtonEventArgs e)
        {
            if (RectCreator == null)
            {
                return;
            }
            if (!(e.OriginalSource is Image) && !(e.OriginalSource is TextBlock) && !(e.OriginalSource is Border))
            {
                return;
            }
            SubscribePaintEvent();
            mDelegate.PreProcess();
        }

        /// <summary>
        /// Mouse moves count only while the right button is held, over the same element types as
        /// PrepareRectPainter.
        /// </summary>
        void PaintDynamicRect(object sender, MouseEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Released)
            {
                return;
            }
            if (!(e.OriginalSource is Image) && !(e.OriginalSource is TextBlock) && !(e.OriginalSource is Border))
            {
                return;
            }
            mDelegate.Processing();
        }

        /// <summary>
        /// Clears every rectangle first, so the window-level tool shows one region; it is not made
        /// selectable.
        /// </summary>
        private void PreAdjustWinWidthLevel()
        {
            ReleaseRect();
            
            mStartPosInImageData = new Point(ImageView.XPos, ImageView.YPos);
            mEndPosInImageData = mStartPosInImageData;
            
            DynamicRect rect = RectCreator.CreatePainter(false, Mouse.GetPosition(ImageView.xImageView), ImageView.xImageView.ActualWidth, ImageView.xImageView.ActualHeight);
            RectCreator.SetRectBorder(ImageView.TransformScale, ImageView.xImageView.ActualWidth, ImgWidth);
            ImageView.xViewArea.Children.Add(rect);
            RectList.Add(rect);
        }

        void PaintDynamicRect()
        {
            RectCreator.Paint(ImageView.xImageView.TranslatePoint(new Point(0, 0), ImageView.xViewArea), Mouse.GetPosition(ImageView.xImageView), ImageView.xImageView.ActualWidth, ImageView.xImageView.ActualHeight, ImageView.TransformScale);
        }

        /// <summary>
        /// Sets window width and level from the pixels inside the dragged region.
        /// </summary>
        void PostAdjustWinWidthLevel()
        {
            ImageView.AdjustWinWith(mStartPosInImageData, mEndPosInImageData);
        }

        void AdjustRectangle()
        {
            if (RectList == null)
            {
                return;
            }
            foreach (DynamicRect rect in RectList)
            {
                rect.SetRectBoundForWindowSizeChange(ImageView.xImageView.TranslatePoint(new Point(0, 0), ImageView.xViewArea), ImageView.xImageView.ActualWidth, ImageView.xImageView.ActualHeight);
            }
        }

        /// <summary>
        /// Rescales each rectangle's border from the current TransformScale and display width.
        /// </summary>
        void AdjustRectBorder()
        {
            if (RectList == null)
            {
                return;
            }
            foreach (DynamicRect rect in RectList)
            {
                rect.SetRectBorder(ImageView.TransformScale, ImageView.xImageView.ActualWidth, ImgWidth);
            }
        }

        /// <summary>
        /// Border thickness is refreshed before the wheel event goes on to the base handler.
        /// </summary>
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            AdjustRectBorder();
            base.OnPreviewMouseWheel(e);
        }
        #endregion
    }
}
