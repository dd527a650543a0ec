/*
 * Numbers the two painter kinds, static and dynamic image, starting at 1.
 */
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using iDetector;
using IMG;
using IMG.Process;
using MSG;


namespace IMG
{
    internal enum PainterType
    {
        StaticImagePainter = 1,
        DynamicImagePainter = 2,
    }
}
