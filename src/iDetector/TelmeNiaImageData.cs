using System;
using System.Runtime.InteropServices;

namespace iDetector
{
    public enum TELMENIA_VAR_TYPE
    {
        TELMENIA_VAR_INT = 1,
    }

    public struct TelmeNiaVariantValue
    {
        public int nVal;
    }

    public struct TelmeNiaVariant
    {
        public TELMENIA_VAR_TYPE vt;
        public TelmeNiaVariantValue val;
    }

    /// <summary>
    /// One frame attribute: a tag key and its value.
    /// </summary>
    public struct TelmeNiaVariantMapItem
    {
        public int nMapKey;
        public TelmeNiaVariant varMapVal;
    }

    /// <summary>
    /// One detector frame: nWidth*nHeight pixels of nBytesPerPixel bytes in ImgData, and its
    /// attributes in Params.
    /// </summary>
    public class TelmeNiaImageData
    {
        /// <summary>
        /// Extended tag that carries the detector's frame number.
        /// </summary>
        const int FrameNoKey = 0x8001;

        public int nWidth;
        public int nHeight;
        public int nBytesPerPixel;
        public byte[] ImgData;
        public TelmeNiaVariantMapItem[] Params;

        public TelmeNiaImageData(int width, int height, int bytesPerPixel)
        {
            nWidth = width;
            nHeight = height;
            nBytesPerPixel = bytesPerPixel;
            ImgData = new byte[width * height * bytesPerPixel];
        }

        /// <summary>
        /// 0 when the frame carries no frame number.
        /// </summary>
        public int GetFrameNo()
        {
            if (Params != null)
            {
                foreach (TelmeNiaVariantMapItem item in Params)
                {
                    if (item.nMapKey == FrameNoKey)
                    {
                        return item.varMapVal.val.nVal;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Params as a block of blockSize bytes: the item count, then the items. Items that do not
        /// fit are left out.
        /// </summary>
        internal static byte[] PackParams(TelmeNiaVariantMapItem[] items, int blockSize)
        {
            byte[] block = new byte[blockSize];
            if (items != null)
            {
                Span<byte> bytes = MemoryMarshal.AsBytes(items.AsSpan());
                int count = Math.Min(items.Length, (blockSize - 4) / Marshal.SizeOf<TelmeNiaVariantMapItem>());
                BitConverter.TryWriteBytes(block, count);
                bytes.Slice(0, count * Marshal.SizeOf<TelmeNiaVariantMapItem>()).CopyTo(block.AsSpan(4));
            }
            return block;
        }

        internal static TelmeNiaVariantMapItem[] UnpackParams(byte[] block)
        {
            int count = BitConverter.ToInt32(block, 0);
            return MemoryMarshal.Cast<byte, TelmeNiaVariantMapItem>(block.AsSpan(4)).Slice(0, count).ToArray();
        }
    }
}
