using System.Windows.Media.Imaging;
using iDetector;


namespace IMG
{
    /// <summary>
    /// Abstract image painter as a interface. Provide common function to inherit. Make image present simple.
    /// </summary>
    interface ImagePainter
    {
        BitmapSource GetWrittenBitmap();
        PainterType GetPainterType();
        void InitCompressor(int width, int height);
        /// <summary>
        /// gray8Data holds width*height bytes, one byte per pixel, with row stride equal to width.
        /// </summary>
        void UpdateData(byte[] gray8Data, int width, int height);
        void Deinit();
    }
}
