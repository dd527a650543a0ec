using System;

namespace iDetector
{
    /// <summary>
    /// Window lookup table from 16-bit grey values to 0..maxOut: a linear ramp from wl-ww/2 to
    /// wl+ww/2, clamped on both sides. Values above maxIn count as maxIn.
    /// </summary>
    public class CWLLUT
    {
        private readonly byte[] mTable = new byte[ushort.MaxValue + 1];
        private int mWL;
        private int mWW;

        public CWLLUT(int maxIn, int maxOut, int ww, int wl)
        {
            RebuildLUT(maxIn, maxOut, ww, wl);
        }

        public void RebuildLUT(int maxIn, int maxOut, int ww, int wl)
        {
            mWW = ww;
            mWL = wl;
            int width = Math.Max(ww, 1);
            int low = wl - ww / 2;
            for (int i = 0; i < mTable.Length; i++)
            {
                long v = (long)(Math.Min(i, maxIn) - low) * maxOut / width;
                mTable[i] = (byte)Math.Clamp(v, 0, maxOut);
            }
        }

        public void GetLUTResult(ushort[] src, byte[] dst)
        {
            int count = Math.Min(src.Length, dst.Length);
            for (int i = 0; i < count; i++)
            {
                dst[i] = mTable[src[i]];
            }
        }

        public void GetCurrentWL(ref int wl, ref int ww)
        {
            wl = mWL;
            ww = mWW;
        }
    }
}
