using System;
using System.Windows;

namespace Example
{
    /// <summary>
    /// Hosts one CtrImagePresent. Given FILE WIDTH HEIGHT on the command line, it plays the file
    /// (cin, raw, tif or dcm of WIDTH x HEIGHT 16-bit frames); without them the control stays empty.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closed += (sender, e) => xImagePresent.OnClose();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length < 4)
            {
                return;
            }
            int width = int.Parse(args[2]);
            int height = int.Parse(args[3]);
            xImagePresent.SetImageSize(width, height);
            xImagePresent.SetImageBuffer(10, width, height);
            if (!xImagePresent.StartPlayCine(args[1], width, height))
            {
                MessageBox.Show("Cannot play " + args[1]);
            }
        }
    }
}
