/*
 * A panel for the image's display settings: a rotation angle changed in 90-degree steps, a mirror
 * flag, labels bound to image parameters, and two tool toggles. The rotate, reverse and mirror
 * buttons update Angle or IsMirror and their labels, and callers read those properties. Turning on
 * the ROI tool disables the rotation buttons and the window width/level toggle. Turning on window
 * width/level disables the rotation buttons and the ROI tool, so the two modes exclude each other.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MSG;
using iDetector;
using System.Runtime.CompilerServices;

namespace IMG
{
    /// <summary>
    /// ImageProperty.xaml 的交互逻辑
    /// </summary>
    public partial class ImageProperty : UserControl
    {
        /// <summary>
        /// Degrees, in 90-degree steps when changed by the buttons below; the setter is public.
        /// </summary>
        public double Angle
        {
            get;
            set;
        }

        public bool IsMirror
        {
            get;
            private set;
        }
        private CRouteEvent m_clickEvent;

        #region Public action
        #endregion

        #region Constructor
        public ImageProperty()
        {
            InitializeComponent();            
        }
        #endregion

        #region event hander
        private void OnInitialize(object sender, EventArgs e)
        {
            // Angle and IsMirror are reset and the toggle handlers attached here, so the buttons
            // have no interlocks before this runs.
            m_clickEvent= new CRouteEvent();
            Angle = 0;
            IsMirror = false;
            this.AngleValue.Content = this.Angle.ToString();

            this.ROITool.Checked += OnOpenROI;
            this.ROITool.Unchecked += OnCloseROI;
            this.WinwidthLevelBtn.Checked += OnEnterAdjustWinWidthLevel;
            this.WinwidthLevelBtn.Unchecked += OnExitAdjustWinWidthLevel;


            this.xRotateImg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Images/rotate.png", UriKind.Relative));
            this.xReverseImg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Images/rotate1.png", UriKind.Relative));
        }

        public void Button_Rotate(object sender, RoutedEventArgs e)
        {
            // Steps forward by 90 and wraps, so 270 becomes 0.
            this.Angle = (this.Angle + 90) % 360;
            this.AngleValue.Content = this.Angle.ToString();
        }
        public void Button_Reverse(object sender, RoutedEventArgs e)
        {
            // Adding 360 keeps the value non-negative before the modulo: 0 becomes (0 - 90 + 360)
            // % 360 = 270.
            this.Angle = (this.Angle - 90 + 360) % 360;
            this.AngleValue.Content = this.Angle.ToString();
        }

        public void Button_Mirror(object sender, RoutedEventArgs e)
        {
            IsMirror = !IsMirror;
            MirrorLabel.Content = IsMirror?"Yes":"No";
        }

        private void OnCloseROI(object sender, RoutedEventArgs e)
        {
            EnableRotateImage(true);
            WinwidthLevelBtn.IsEnabled = true;
        }
        private void OnOpenROI(object sender, RoutedEventArgs e)
        {
            // While ROI is on, rotation, mirroring and window adjustment stay disabled; closing
            // ROI re-enables them.
            EnableRotateImage(false);
            WinwidthLevelBtn.IsEnabled = false;
        }

        private void EnableRotateImage(bool bEnable)
        {
            this.RotateBtn.IsEnabled = bEnable;
            this.ReverseBtn.IsEnabled = bEnable;
            this.MirrorBtn.IsEnabled = bEnable;
        }


        private void OnEnterAdjustWinWidthLevel(object sender, RoutedEventArgs e)
        {
            EnableRotateImage(false);
            this.ROITool.IsEnabled = false;
        }
        private void OnExitAdjustWinWidthLevel(object sender, RoutedEventArgs e)
        {
            EnableRotateImage(true);
            this.ROITool.IsEnabled = true;
        }
        public void RegisterEvent(RoutedEventHandler hander)
        {
            m_clickEvent.SendEvent += hander;
        }
        #endregion

        #region Core logic

        /// <summary>
        /// DataContext feeds the WinWidth, WinLevel, XPos, YPos and GrayValue bindings in the XAML.
        /// </summary>
        public void SetSource(object srcObj)
        {
            this.DataContext = srcObj;
        }

        public void SetImageParamSource(CtrImagePresent obj)
        {
            // Each binding names a property of obj by string, so these names must match its public
            // properties; otherwise the labels stay empty without an exception.
            ImageWidth.SetBinding(ContentProperty, new Binding("ImgWidth") { Source = obj });
            ImageHeight.SetBinding(ContentProperty, new Binding("ImgHeight") { Source = obj });
            FPS.SetBinding(ContentProperty, new Binding("FPS") { Source = obj });
            Frames.SetBinding(ContentProperty, new Binding("Frames") { Source = obj });
        }
        #endregion
    }
}
