/*
 * Holds one ImageSource for data binding and raises PropertyChanged for Image on every assignment,
 * even when the same value is set again.
 */
using System.Windows.Media;
using System.ComponentModel;

namespace IMG
{
    class ImageSrc : INotifyPropertyChanged
    {
        private ImageSource _Image;
        public ImageSource Image
        {
            get { return _Image; }

            set
            {
                _Image = value;
                PropertyChangedInvoke("Image");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void PropertyChangedInvoke(string path)
        {
            // No event is raised when nothing is subscribed.
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this,
                    new PropertyChangedEventArgs(path));
            }
        }
    }
}
