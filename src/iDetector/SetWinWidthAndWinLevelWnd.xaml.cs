/*
 * Dialog that edits window width, window level and an auto-adjust flag, filled in from the
 * constructor arguments. WW and WL parse the text boxes on every read. IsCancel starts true and
 * only OnSet clears it, so closing the window any other way reads as a cancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace iDetector
{
    /// <summary>
    /// SetWinWidthAndWinLevelWnd.xaml 的交互逻辑
    /// </summary>
    public partial class SetWinWidthAndWinLevelWnd : Window
    {
        public int WW
        {
            get
            {
                int ret = 0;
                // TryParse sets ret to 0 when parsing fails, so text such as "12a" or an empty box
                // reads as 0.
                int.TryParse(xWinWidth.Text, out ret);
                return ret;
            }
        }
        public int WL
        {
            get
            {
                int ret = 0;
                int.TryParse(xWinLevel.Text, out ret);
                return ret;
            }
        }

        public bool EnableAutoAdjust
        {
            get { return xAutoAdjust.IsChecked == true; }
            set { xAutoAdjust.IsChecked = value; }
        }

        /// <summary>
        /// Callers check this after the dialog closes to tell Set from cancel.
        /// </summary>
        public bool IsCancel;

        public SetWinWidthAndWinLevelWnd(int ww, int wl, bool enableAutoAdjust)
        {
            InitializeComponent();
            xWinWidth.Text = ww.ToString();
            xWinLevel.Text = wl.ToString();
            Owner = Application.Current.MainWindow;
            EnableAutoAdjust = enableAutoAdjust;
            IsCancel = true;
        }

        private void OnSet(object sender, RoutedEventArgs e)
        {
            Close();
            // Set right after Close; the two values are read from the same text boxes either way.
            IsCancel = false;
        }
    }
}
