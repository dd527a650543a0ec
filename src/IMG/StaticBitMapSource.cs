/*
 * An ImagePainter that builds a new 8-bit gray BitmapSource from the given bytes on each
 * UpdateData. It needs no setup or teardown, and GetWrittenBitmap returns null until the first
 * update.
 */
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Media;

namespace IMG
{
    class StaticBitMapSource : ImagePainter
    {
        private BitmapSource mBitmapSource;
        public BitmapSource GetWrittenBitmap()
        {
            return mBitmapSource;
        }

        public PainterType GetPainterType()
        {
            return PainterType.StaticImagePainter;
        }

        public void InitCompressor(int width, int height)
        {
            
        }

        public void UpdateData(byte[] gray8Data, int width, int height)
        {
            // Stride equals width because Gray8 uses one byte per pixel.
            mBitmapSource = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray8, BitmapPalettes.BlackAndWhite, gray8Data, width);
        }

        public void Deinit()
        {

        }
    }
}
