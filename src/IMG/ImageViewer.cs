using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using iDetector;
using IMG;
using IMG.Dll;
using IMG.Algorithm;
using IMG.Process;
using MSG;


namespace IMG
{
    internal enum PainterType
    {
        StaticImagePainter = 1,
        DynamicImagePainter = 2,
    }
    /// <summary>
    /// 显示的图像画布.
    /// </summary>
    internal interface ImagePainter
    {
        PainterType GetPainterType();
        BitmapSource GetWrittenBitmap();
        void InitCompressor(int width, int height);
        void UpdateData(byte[] mGray8Data, int width, int height);
        void Deinit();
     }
}
