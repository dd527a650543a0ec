/*
 * Builds 16-bit test frames with a known pixel pattern and a frame-number parameter. It also reads
 * a frame's pixels back as ushort values and gives each caller a unique temporary file path under
 * one shared test folder.
 */
using System;
using System.IO;
using iDetector;

namespace CtrImagePresent.Tests
{
    /// <summary>
    /// Frames and temporary files for the tests.
    /// </summary>
    static class Frames
    {
        /// <summary>
        /// Parameter key under which Make stores the frame number in the frame's single Params
        /// entry.
        /// </summary>
        public const int FrameNoKey = 0x8001;

        /// <summary>
        /// A 16-bit frame whose pixel i is seed + i, numbered frameNo.
        /// </summary>
        public static TelmeNiaImageData Make(int width, int height, int seed, int frameNo = 0)
        {
            TelmeNiaImageData image = new TelmeNiaImageData(width, height, 2);
            ushort[] pixels = new ushort[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                // The cast wraps past 65535, so seed 65535 gives pixel 1 the value 0.
                pixels[i] = (ushort)(seed + i);
            }
            Utility.Memcopy(pixels, image.ImgData);
            image.Params = new TelmeNiaVariantMapItem[1];
            image.Params[0].nMapKey = FrameNoKey;
            image.Params[0].varMapVal.vt = TELMENIA_VAR_TYPE.TELMENIA_VAR_INT;
            image.Params[0].varMapVal.val.nVal = frameNo;
            return image;
        }

        public static ushort[] Pixels(TelmeNiaImageData image)
        {
            // There are two bytes per pixel, so a 6x4 frame's 48 bytes give 24 values.
            ushort[] pixels = new ushort[image.ImgData.Length / 2];
            Utility.Memcopy(image.ImgData, pixels);
            return pixels;
        }

        public static string TempPath(string extension)
        {
            string dir = Path.Combine(Path.GetTempPath(), "CtrImagePresent.Tests");
            Directory.CreateDirectory(dir);
            // The "N" format gives 32 hex digits with no hyphens, so each call yields a distinct
            // file name.
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + extension);
        }
    }
}
