using System;
using iDetector;

namespace Cinema
{
    /// <summary>
    /// Records a cine: the newest MaxFrameCount frames and their Params go into a .cin file, in a
    /// ring of MaxFrameCount records whose oldest the header names as the first to play.
    /// </summary>
    public class CineBuffer
    {
        private readonly object mLocker = new object();
        private CineFile mWriter;
        private CineFile mReader;
        private string mPath;
        private long mWritten;

        public int MaxFrameCount { get; private set; }
        public int ImgWidth { get; private set; }
        public int ImgHeight { get; private set; }

        /// <summary>
        /// Frames held.
        /// </summary>
        public int FrameCount
        {
            get { return (int)Math.Min(mWritten, MaxFrameCount); }
        }

        public CineBuffer(int maxFrames, int width, int height)
        {
            MaxFrameCount = maxFrames;
            ImgWidth = width;
            ImgHeight = height;
        }

        /// <summary>
        /// Starts a new recording; false when the file cannot be created.
        /// </summary>
        public bool StartWrite(string path)
        {
            lock (mLocker)
            {
                mPath = path;
                mWritten = 0;
                try
                {
                    mWriter = new CineFile();
                    mWriter.Create(path, ImgWidth, ImgHeight, ImgWidth * ImgHeight * 2);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Instance().Write("Create cine file {0} failed! {1}", path, ex.Message);
                    mWriter = null;
                    return false;
                }
            }
        }

        public void WriteData(ref TelmeNiaImageData image)
        {
            lock (mLocker)
            {
                if (mWriter == null || MaxFrameCount <= 0)
                {
                    return;
                }
                mWriter.Write((int)(mWritten % MaxFrameCount), image.ImgData, image.Params);
                mWritten++;
                // Once the ring wraps, the oldest record is the one after the newest.
                if (mWritten > MaxFrameCount)
                {
                    mWriter.SetFirstSlot((int)(mWritten % MaxFrameCount));
                }
            }
        }

        public void StopWrite()
        {
            lock (mLocker)
            {
                if (mWriter != null)
                {
                    mWriter.Close();
                    mWriter = null;
                }
            }
        }

        public void Close()
        {
            StopWrite();
            StopRead();
        }

        public void StartRead(string path)
        {
            mReader = new CineFile();
            mReader.Open(path, System.IO.FileAccess.Read);
        }

        /// <summary>
        /// Reads the frame at index, counted from 0 with the oldest first.
        /// </summary>
        public void ReadData(ref TelmeNiaImageData image, int index)
        {
            image.Params = mReader.ReadPlayed(index, image.ImgData);
        }

        public void StopRead()
        {
            if (mReader != null)
            {
                mReader.Close();
                mReader = null;
            }
        }

        /// <summary>
        /// The Params of the frame numbered index from 1 in the recorded file; null when there is
        /// no such frame.
        /// </summary>
        public TelmeNiaVariantMapItem[] ReadParasByIndex(int index)
        {
            CineFile file = new CineFile();
            try
            {
                if (mPath == null || !file.Open(mPath, System.IO.FileAccess.Read) || index < 1 || index > file.StoredFrames)
                {
                    return null;
                }
                return file.ReadPlayed(index - 1, null);
            }
            finally
            {
                file.Close();
            }
        }
    }
}
