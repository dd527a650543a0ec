/*
 * A 100 by 100 canvas tile for the thumbnail list, holding a 92 by 92 image whose Source the
 * caller sets. One constructor makes a still-frame tile with a green frame-number label. The other
 * makes a cine tile that records a file path and overlays a small icon. ItemType tells the list
 * which save route and map entry a tile belongs to.
 */
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using MapFile;

namespace IMG
{
    public  class ImageItem : Canvas
    {
        /// <summary>
        /// Thumbnail pixels; the Source property reads and writes this image's Source directly.
        /// </summary>
        Image mImage;
        Image mLogIcon;
        Label mFrameNoLabel;
        public Enum_ItemType ItemType;
        public string CineFilePath;
        public ImageItem(Enum_ItemType itemType,int frameNo)
        {
            ItemType = itemType;
            this.Width = 100;
            this.Height = 100;
            // With a top margin of 1, the image spans rows 1 to 93 of the 100-pixel tile.
            mImage = new Image()
            {
                Width = 92,
                Height = 92,
                Margin = new Thickness()
                {
                    Left = 0,
                    Top = 1,
                    Right = 0,
                    Bottom =1,
                },
            };

            this.Children.Add(mImage);

            mFrameNoLabel = new Label()
            {
                Width = 50,
                Height = 25,
                FontSize = 13,
                Foreground = new SolidColorBrush(Colors.GreenYellow)
            };

            // The frame number is shown as decimal text; the No property reads and writes this
            // same text.
            mFrameNoLabel.Content = frameNo.ToString();
            this.Children.Add(mFrameNoLabel);            
        }

        public ImageItem(Enum_ItemType itemType, string path)
        {
            CineFilePath = path;
            ItemType = itemType;
            this.Width = 100;
            this.Height = 100;
            mImage = new Image()
            {
                Width = 92,
                Height = 92,
                Margin = new Thickness()
                {
                    Left = 0,
                    Top = 1,
                    Right = 0,
                    Bottom = 1,
                },
            };

            this.Children.Add(mImage);
            
            mLogIcon = new Image()
            {
                Width=20,
                Height=20,
            };

            // The URI is relative, so WPF resolves it against the application; this icon is what
            // marks a tile as cine.
            mLogIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Images/cine.png", System.UriKind.Relative));
            this.Children.Add(mLogIcon);
        }

        public ImageSource Source
        {
            get { return mImage.Source; }
            set { mImage.Source = value; }
        }

        public string No
        {
            get { return mFrameNoLabel.Content.ToString(); }
            set { mFrameNoLabel.Content = value; }
        }
    }
}
