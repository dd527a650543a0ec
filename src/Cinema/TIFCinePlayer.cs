/*
 * Reads the pages of a multi-page TIFF through LibTiff, with the page index as the frame index.
 * Open accepts the file only when its current directory matches the asked width, height and 16
 * bits, and counts the directories as frames. ReadFrame selects the page, copies as many scanlines
 * as fit, and rebuilds the Params from that page's tags.
 */
using BitMiracle.LibTiff.Classic;
using iDetector;

namespace Cinema
{
    /// <summary>
    /// A multi-page 16-bit grey TIFF, a page a frame. Each frame's Params carry its page's width,
    /// height and bits (tags 256, 257 and 258).
    /// </summary>
    public class TIFCinePlayer : CinePlayer
    {
        private Tiff mTiff;

        protected override int Open(string path, int width, int height)
        {
            mTiff = Tiff.Open(path, "r");
            // Only the directory current after opening is checked; the other pages are not.
            if (mTiff == null || Tag(TiffTag.IMAGEWIDTH) != width || Tag(TiffTag.IMAGELENGTH) != height || Tag(TiffTag.BITSPERSAMPLE) != 16)
            {
                return 0;
            }
            return mTiff.NumberOfDirectories();
        }

        protected override void ReadFrame(int index, TelmeNiaImageData img)
        {
            mTiff.SetDirectory((short)index);
            int rowSize = mTiff.ScanlineSize();
            // A page of 512 16-bit pixels a row has 1024-byte rows, so a 4096-byte buffer takes 4
            // of them.
            for (int row = 0; row < Tag(TiffTag.IMAGELENGTH) && (row + 1) * rowSize <= img.ImgData.Length; row++)
            {
                mTiff.ReadScanline(img.ImgData, row * rowSize, row, 0);
            }
            img.Params = new TelmeNiaVariantMapItem[3];
            for (int i = 0; i < img.Params.Length; i++)
            {
                img.Params[i].nMapKey = (int)TiffTag.IMAGEWIDTH + i;
                img.Params[i].varMapVal.vt = TELMENIA_VAR_TYPE.TELMENIA_VAR_INT;
                img.Params[i].varMapVal.val.nVal = Tag((TiffTag)img.Params[i].nMapKey);
            }
        }

        public override void Close()
        {
            if (mTiff != null)
            {
                mTiff.Dispose();
                mTiff = null;
            }
        }

        private int Tag(TiffTag tag)
        {
            FieldValue[] value = mTiff.GetField(tag);
            // A missing tag reads as 0, which makes Open return 0.
            return value == null ? 0 : value[0].ToInt();
        }
    }
}
