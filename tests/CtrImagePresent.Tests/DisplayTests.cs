/*
 * Tests the display helpers against hand-worked numbers: the ramp and clamps of the window table,
 * the automatic window and thumbnail of a frame with outliers, and PicZoom averaging down and
 * repeating up.
 */
using iDetector;
using Xunit;

namespace CtrImagePresent.Tests
{
    public class DisplayTests
    {
        [Fact]
        public void LutRampsOverTheWindowAndClampsOutsideIt()
        {
            CWLLUT lut = new CWLLUT(65535, 255, 65535, 32767);
            lut.RebuildLUT(65535, 255, 100, 1000);
            byte[] result = new byte[5];
            // With wl 1000 and ww 100, the ramp starts at 950: 900 gives -127, clamped to 0; 1000
            // gives 50 * 255 / 100 = 127; 1050 gives 255; 60000 clamps to 255.
            lut.GetLUTResult(new ushort[] { 900, 950, 1000, 1050, 60000 }, result);
            Assert.Equal(new byte[] { 0, 0, 127, 255, 255 }, result);
            int wl = 0, ww = 0;
            lut.GetCurrentWL(ref wl, ref ww);
            Assert.Equal((1000, 100), (wl, ww));
        }

        /// <summary>
        /// 100x100 pixels from 1000 to 1999, but for ten dark and ten bright outliers.
        /// </summary>
        static ushort[] FrameWithOutliers()
        {
            ushort[] data = new ushort[100 * 100];
            for (int i = 0; i < data.Length; i++)
            {
                // Each value from 1000 to 1999 appears ten times before the outliers overwrite
                // some of the first 119 pixels.
                data[i] = (ushort)(1000 + i % 1000);
            }
            for (int i = 0; i < 10; i++)
            {
                data[i * 7] = 0;
                data[i * 13 + 1] = 65535;
            }
            return data;
        }

        [Fact]
        public void AutomaticWindowBracketsTheBulkOfTheFrame()
        {
            int wl = 0, ww = 0;
            // The tail is 10000 * 1 / 100 = 100 pixels. Each scan passes the outliers and about
            // nine more grey values of roughly ten pixels each.
            CalcWinLevelWinWidth.GetWinLevelAndWidth(FrameWithOutliers(), ref wl, ref ww, 100, 100);
            Assert.InRange(wl - ww / 2, 1000, 1020);
            Assert.InRange(wl + ww / 2, 1980, 1999);

            // Null data sets both outputs back to 0, although they still hold the previous window.
            CalcWinLevelWinWidth.GetWinLevelAndWidth(null, ref wl, ref ww, 100, 100);
            Assert.Equal((0, 0), (wl, ww));
        }

        [Fact]
        public void ThumbnailPixelsComeOutWindowed()
        {
            ushort[] data = FrameWithOutliers();
            byte[] gray16 = new byte[data.Length * 2];
            Utility.Memcopy(data, gray16);
            byte[] gray8 = CalcWinLevelWinWidth.GetGray8ImageByAutoWinLevelAndWidth(gray16, 100, 100);
            Assert.Equal(data.Length, gray8.Length);
            // Pixel 0 is a dark outlier and pixel 1 a bright one. Pixels 2000 and 2999 hold 1000
            // and 1999, which lie just outside the window, and 500 holds 1500, near its middle.
            Assert.Equal(0, gray8[0]);
            Assert.Equal(255, gray8[1]);
            Assert.InRange(gray8[500], 120, 135);
            Assert.Equal(0, gray8[2000]);
            Assert.Equal(255, gray8[2999]);
        }

        [Fact]
        public void PicZoomAveragesDownAndRepeatsUp()
        {
            byte[] pixels = new byte[16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (byte)(10 * i);
            }
            AImageCompress compressor = ImageCompressFactory.CreateCompressor();
            AImageCompress.TPicRegion src = new AImageCompress.TPicRegion() { stride = 4, width = 4, height = 4, pdata = pixels };
            AImageCompress.TPicRegion small = new AImageCompress.TPicRegion() { stride = 2, width = 2, height = 2, pdata = new byte[4] };
            compressor.PicZoom(ref small, src);
            // Each 2x2 block is averaged: 0, 10, 40 and 50 give 25.
            Assert.Equal(new byte[] { 25, 45, 105, 125 }, small.pdata);

            AImageCompress.TPicRegion large = new AImageCompress.TPicRegion() { stride = 4, width = 4, height = 4, pdata = new byte[16] };
            compressor.PicZoom(ref large, small);
            // Enlarging from 2 to 4 takes source x * 2 / 4, so each source pixel fills a 2x2
            // block.
            Assert.Equal(new byte[] { 25, 25, 45, 45, 25, 25, 45, 45, 105, 105, 125, 125, 105, 105, 125, 125 }, large.pdata);
        }
    }
}
