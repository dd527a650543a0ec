using System.IO;
using iDetector;

namespace Cinema
{
    /// <summary>
    /// Reads the frames of a cine file. Reads fill the image given and return the frame's number,
    /// counted from 1.
    /// </summary>
    public interface IPlayer
    {
        /// <summary>
        /// Opens the file; the number of width*height 16-bit frames, 0 when there is none.
        /// </summary>
        int InitParas(string path, int width, int height);
        int ReadNextImage(ref TelmeNiaImageData img);
        int ReadPrevImage(ref TelmeNiaImageData img);
        int ReadSpecifiedImage(int index, ref TelmeNiaImageData img);
        /// <summary>
        /// The next read is frame 1 again.
        /// </summary>
        void Reset();
        void Close();
    }

    /// <summary>
    /// The stepping that every reader shares: next and previous wrap at the ends.
    /// </summary>
    public abstract class CinePlayer : IPlayer
    {
        private int mCount;
        private int mCurrent = -1;

        public int InitParas(string path, int width, int height)
        {
            mCurrent = -1;
            try
            {
                mCount = Open(path, width, height);
            }
            catch (IOException ex)
            {
                Log.Instance().Write("Open {0} failed! {1}", path, ex.Message);
                mCount = 0;
            }
            return mCount;
        }

        public int ReadNextImage(ref TelmeNiaImageData img)
        {
            return ReadSpecifiedImage((mCurrent + 1) % mCount, ref img);
        }

        public int ReadPrevImage(ref TelmeNiaImageData img)
        {
            return ReadSpecifiedImage(mCurrent <= 0 ? mCount - 1 : mCurrent - 1, ref img);
        }

        public int ReadSpecifiedImage(int index, ref TelmeNiaImageData img)
        {
            mCurrent = index;
            ReadFrame(index, img);
            return index + 1;
        }

        public void Reset()
        {
            mCurrent = -1;
        }

        public abstract void Close();

        /// <summary>
        /// Opens the file and returns its frame count.
        /// </summary>
        protected abstract int Open(string path, int width, int height);

        /// <summary>
        /// Reads the frame at the zero-based index into img.
        /// </summary>
        protected abstract void ReadFrame(int index, TelmeNiaImageData img);
    }

    public static class PlayerFactory
    {
        /// <summary>
        /// A reader for the file's type (cin, raw, tif or dcm); null for any other.
        /// </summary>
        public static IPlayer Create(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".cin":
                    return new CINCinePlayer();
                case ".raw":
                    return new RAWCinePlayer();
                case ".tif":
                case ".tiff":
                    return new TIFCinePlayer();
                case ".dcm":
                    return new DCMCinePlayer();
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Frames of 16-bit pixels back to back, nothing else.
    /// </summary>
    public class RAWCinePlayer : CinePlayer
    {
        protected FileStream mStream;
        /// <summary>
        /// Where the first frame starts.
        /// </summary>
        protected long mPixelOffset;
        protected int mFrameSize;

        protected override int Open(string path, int width, int height)
        {
            mFrameSize = width * height * 2;
            mStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A length that is no whole number of frames means another frame size.
            if (mFrameSize == 0 || mStream.Length % mFrameSize != 0)
            {
                return 0;
            }
            return (int)(mStream.Length / mFrameSize);
        }

        protected override void ReadFrame(int index, TelmeNiaImageData img)
        {
            mStream.Position = mPixelOffset + (long)index * mFrameSize;
            mStream.ReadAtLeast(img.ImgData, System.Math.Min(img.ImgData.Length, mFrameSize), false);
        }

        public override void Close()
        {
            if (mStream != null)
            {
                mStream.Dispose();
                mStream = null;
            }
        }
    }

    /// <summary>
    /// A .cin file, played from the first frame its header names, with each frame's Params.
    /// </summary>
    public class CINCinePlayer : CinePlayer
    {
        private CineFile mFile = new CineFile();

        protected override int Open(string path, int width, int height)
        {
            if (!mFile.Open(path, FileAccess.Read) || mFile.FrameSize != width * height * 2)
            {
                return 0;
            }
            return mFile.StoredFrames;
        }

        protected override void ReadFrame(int index, TelmeNiaImageData img)
        {
            img.Params = mFile.ReadPlayed(index, img.ImgData);
        }

        public override void Close()
        {
            mFile.Close();
        }
    }
}
