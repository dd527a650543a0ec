using System.IO;
using BitMiracle.LibTiff.Classic;
using iDetector;

namespace Cinema
{
    /// <summary>
    /// Writes frames into one file: StartSave, a DoSave a frame, StopSave.
    /// </summary>
    public interface ISave
    {
        void StartSave(string path);
        void DoSave(ref TelmeNiaImageData image);
        void StopSave();
        /// <summary>
        /// The largest file the format allows, in bytes.
        /// </summary>
        ulong GetMaxFileSize();
        /// <summary>
        /// Bytes a frame takes beyond its pixels.
        /// </summary>
        int ImageHeaderSize();
    }

    public static class SaverFactory
    {
        /// <summary>
        /// A saver for the file's type (tif, tiff or raw); null for any other.
        /// </summary>
        public static ISave Create(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".tif":
                case ".tiff":
                    return new TIFSave();
                case ".raw":
                    return new RAWSave();
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// A multi-page 16-bit grey TIFF, a page a frame. The page's width, height and bits are the
    /// frame's Params 256, 257 and 258 where it has them, else its size and 16.
    /// </summary>
    public class TIFSave : ISave
    {
        private Tiff mTiff;

        public void StartSave(string path)
        {
            mTiff = Tiff.Open(path, "w");
            if (mTiff == null)
            {
                throw new IOException("Cannot create " + path);
            }
        }

        public void DoSave(ref TelmeNiaImageData image)
        {
            int[] tags = { image.nWidth, image.nHeight, 16 };
            foreach (TelmeNiaVariantMapItem item in image.Params ?? new TelmeNiaVariantMapItem[0])
            {
                if (item.nMapKey >= (int)TiffTag.IMAGEWIDTH && item.nMapKey <= (int)TiffTag.BITSPERSAMPLE)
                {
                    tags[item.nMapKey - (int)TiffTag.IMAGEWIDTH] = item.varMapVal.val.nVal;
                }
            }
            mTiff.SetField(TiffTag.IMAGEWIDTH, tags[0]);
            mTiff.SetField(TiffTag.IMAGELENGTH, tags[1]);
            mTiff.SetField(TiffTag.BITSPERSAMPLE, tags[2]);
            mTiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
            mTiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            mTiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            mTiff.SetField(TiffTag.ROWSPERSTRIP, tags[1]);
            mTiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
            mTiff.WriteEncodedStrip(0, image.ImgData, tags[0] * tags[1] * tags[2] / 8);
            mTiff.WriteDirectory();
        }

        public void StopSave()
        {
            if (mTiff != null)
            {
                mTiff.Dispose();
                mTiff = null;
            }
        }

        /// <summary>
        /// Classic TIFF addresses its file with 32-bit offsets.
        /// </summary>
        public ulong GetMaxFileSize()
        {
            return uint.MaxValue;
        }

        /// <summary>
        /// A page's directory and tag values, rounded up.
        /// </summary>
        public int ImageHeaderSize()
        {
            return 256;
        }
    }

    /// <summary>
    /// Frames of 16-bit pixels back to back, nothing else.
    /// </summary>
    public class RAWSave : ISave
    {
        private FileStream mStream;

        public void StartSave(string path)
        {
            mStream = new FileStream(path, FileMode.Create, FileAccess.Write);
        }

        public void DoSave(ref TelmeNiaImageData image)
        {
            mStream.Write(image.ImgData, 0, image.ImgData.Length);
        }

        public void StopSave()
        {
            if (mStream != null)
            {
                mStream.Dispose();
                mStream = null;
            }
        }

        /// <summary>
        /// Raw has no limit of its own; 1 TiB keeps CineSaveCtrl's frame cap within a uint.
        /// </summary>
        public ulong GetMaxFileSize()
        {
            return 1UL << 40;
        }

        public int ImageHeaderSize()
        {
            return 0;
        }
    }
}
