/*
 * An ImagePainter that draws frames into two reusable 8-bit gray WriteableBitmaps and switches
 * between them on each update. InitCompressor must run first: it creates the compressor once and,
 * whenever the size changes, a matching destination buffer and both bitmaps. UpdateData then zooms
 * the incoming bytes into that buffer and copies them into the bitmap whose turn it is, which
 * GetWrittenBitmap returns. Deinit drops everything so the next InitCompressor starts over.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;

using iDetector;

namespace IMG
{
    class WritebitmapQueue : ImagePainter
    {
        private WriteableBitmap[] mWriteBitmapQueue = new WriteableBitmap[2];
        /// <summary>
        /// Slot used by the next UpdateData; it alternates 0, 1, 0 and so on.
        /// </summary>
        int WriteBitmapIndex = 0;
        AImageCompress compressor;
        AImageCompress.TPicRegion dstRegion;
         #region property

        Int32Rect mImgRect
        {
            get;
            set;
        }
        public WriteableBitmap mWriteBitmap
        {
            get;
            private set;
        }
        #endregion
        public void InitCompressor(int width, int height)
        {
            if (compressor == null)
            {
                compressor = ImageCompressFactory.CreateCompressor();
            }
            // mImgRect starts as the default rectangle, which equals Int32Rect.Empty, so the first
            // call always builds the buffer.
            if (Int32Rect.Empty == mImgRect || mImgRect.Width != width ||
                  mImgRect.Height != height)
            {           //创建图片刷新矩形区域
                mImgRect = new Int32Rect(0, 0, width, height);

                // The destination has the initialised size, so PicZoom scales any later input to
                // this width and height.
                dstRegion = new AImageCompress.TPicRegion() { stride = width, width = width, height = height };
                dstRegion.pdata = new byte[dstRegion.width * dstRegion.height];

            }

            //检查是否需要重新创建
            if (mWriteBitmap == null || mWriteBitmap.PixelWidth != width
                   || mWriteBitmap.PixelHeight != height)
            {
                // The old bitmaps are released and a collection is forced so their memory can be
                // reclaimed before the new pair is allocated.
                mWriteBitmap = null;
                mWriteBitmapQueue[0] = null;
                mWriteBitmapQueue[1] = null;
                GC.Collect();
                try
                {
                    mWriteBitmapQueue[0] = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray8, BitmapPalettes.BlackAndWhite);
                    mWriteBitmapQueue[1] = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray8, BitmapPalettes.BlackAndWhite);
                    mWriteBitmap = mWriteBitmapQueue[0];
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and the bitmaps stay null, so UpdateData
                    // returns without drawing.
                    Log.Instance().Write("Create WriteableBitmap failed!Err={0}", ex.Message);
                }
            }    
        }

        public PainterType GetPainterType()
        {
            return PainterType.DynamicImagePainter;
        }

        public BitmapSource GetWrittenBitmap()
        {
            return mWriteBitmap;
        }

        /// <summary>
        /// Update raw image buffer to the screen display bitmap
        /// </summary>
        /// <param name="rawData"></param>
        public void UpdateData(byte[] rawData, int width, int height)
        {
            // Takes this turn's bitmap and advances the index before the null check, so even a
            // skipped update flips the turn: index 0 uses bitmap 0 and leaves 1 for the next call.
            mWriteBitmap = mWriteBitmapQueue[WriteBitmapIndex];
            WriteBitmapIndex = ((WriteBitmapIndex + 1) % 2);
            if (mWriteBitmap == null) return;

            AImageCompress.TPicRegion src = new AImageCompress.TPicRegion() { stride = width, height = height, width = width, pdata =rawData };
            // src describes the incoming frame; the zoomed result lands in dstRegion at the size
            // set by InitCompressor.
            compressor.PicZoom(ref dstRegion, src);

            // BackBuffer may only be written between Lock and Unlock. Its rows may be padded, so
            // each row goes to its own BackBufferStride offset. AddDirtyRect marks the whole
            // frame for redraw.
            mWriteBitmap.Lock();
            try
            {
                for (int y = 0; y < dstRegion.height; y++)
                    Marshal.Copy(dstRegion.pdata, y * dstRegion.stride, mWriteBitmap.BackBuffer + y * mWriteBitmap.BackBufferStride, dstRegion.width);
                mWriteBitmap.AddDirtyRect(mImgRect);
            }
            finally
            {
                mWriteBitmap.Unlock();
            }
        }

        /// <summary>
        /// Releases the compressor, the destination pixels and both queued bitmaps, so a later
        /// InitCompressor makes them again at any size.
        /// </summary>
        public void Deinit()
        {
            compressor = null;
            dstRegion.pdata = null;
            mImgRect = Int32Rect.Empty;
            mWriteBitmap = null;
            mWriteBitmapQueue[0] = null;
            mWriteBitmapQueue[1] = null;
            GC.Collect();
        }
    }
}
