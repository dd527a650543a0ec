using System;
using System.Windows;

namespace iDetector
{
    /// <summary>
    /// Automatic window from the grey-value histogram: the window spans the values left after the
    /// darkest and brightest TailPercent of the pixels are set aside. No data gives 0,0.
    /// </summary>
    public static class CalcWinLevelWinWidth
    {
        const int TailPercent = 1;

        public static void GetWinLevelAndWidth(ushort[] data, ref int wl, ref int ww, int width, int height)
        {
            GetWinLevelAndWidthOfRect(data, ref wl, ref ww, width, height, 0, 0, width - 1, height - 1);
        }

        /// <summary>
        /// The window of the pixels inside the rectangle of two image-data corners, in either
        /// order; corners outside the image are moved onto its edge.
        /// </summary>
        public static void GetWinLevelAndWidthByROIArea(ushort[] data, ref int wl, ref int ww, int width, int height, Point start, Point end)
        {
            GetWinLevelAndWidthOfRect(data, ref wl, ref ww, width, height,
                (int)Math.Min(start.X, end.X), (int)Math.Min(start.Y, end.Y),
                (int)Math.Max(start.X, end.X), (int)Math.Max(start.Y, end.Y));
        }

        /// <summary>
        /// width*height 8-bit pixels of a 16-bit frame, shown under its automatic window.
        /// </summary>
        public static byte[] GetGray8ImageByAutoWinLevelAndWidth(byte[] gray16, int width, int height)
        {
            ushort[] data = new ushort[width * height];
            byte[] gray8 = new byte[data.Length];
            if (gray16 != null)
            {
                Utility.Memcopy(gray16, data);
            }
            int wl = 0, ww = 0;
            GetWinLevelAndWidth(data, ref wl, ref ww, width, height);
            new CWLLUT(ushort.MaxValue, byte.MaxValue, ww, wl).GetLUTResult(data, gray8);
            return gray8;
        }

        /// <summary>
        /// Corners are inclusive.
        /// </summary>
        private static void GetWinLevelAndWidthOfRect(ushort[] data, ref int wl, ref int ww, int width, int height, int left, int top, int right, int bottom)
        {
            wl = 0;
            ww = 0;
            if (data == null || width <= 0 || height <= 0 || data.Length < width * height)
            {
                return;
            }
            left = Math.Clamp(left, 0, width - 1);
            right = Math.Clamp(right, 0, width - 1);
            top = Math.Clamp(top, 0, height - 1);
            bottom = Math.Clamp(bottom, 0, height - 1);

            int[] histogram = new int[ushort.MaxValue + 1];
            for (int y = top; y <= bottom; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    histogram[data[y * width + x]]++;
                }
            }
            long tail = (long)(right - left + 1) * (bottom - top + 1) * TailPercent / 100;
            int low = 0;
            for (long sum = histogram[0]; sum <= tail; sum += histogram[++low])
            {
            }
            int high = ushort.MaxValue;
            for (long sum = histogram[high]; sum <= tail; sum += histogram[--high])
            {
            }
            ww = high - low;
            wl = (high + low) / 2;
        }
    }
}
