using System;
using System.IO;
using System.Text;
using iDetector;

namespace Cinema
{
    /// <summary>
    /// The .cin format: a header (magic "CINE", frame width, height, pixel bytes a frame, the slot of
    /// the first frame in play order), then equal records, each a parameter block of ParamsSize
    /// bytes followed by the frame's pixels. Frames are numbered by slot from 0.
    /// </summary>
    public class CineFile
    {
        public const int InfiniteFrameNumber = -1;
        internal const int ParamsSize = 2048;
        const int HeaderSize = 32;
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("CINE");

        private FileStream mStream;
        internal int Width { get; private set; }
        internal int Height { get; private set; }
        internal int FrameSize { get; private set; }
        internal int FirstSlot { get; private set; }

        /// <summary>
        /// Records in the file.
        /// </summary>
        internal int StoredFrames
        {
            get { return (int)((mStream.Length - HeaderSize) / RecordSize); }
        }

        private long RecordSize
        {
            get { return ParamsSize + (long)FrameSize; }
        }

        /// <summary>
        /// Creates the file, or empties it, with room for frameCount frames unless that is
        /// InfiniteFrameNumber.
        /// </summary>
        internal void Create(string path, int width, int height, int frameSize, int frameCount = InfiniteFrameNumber)
        {
            Close();
            mStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
            Width = width;
            Height = height;
            FrameSize = frameSize;
            SetFirstSlot(0);
            if (frameCount != InfiniteFrameNumber)
            {
                mStream.SetLength(HeaderSize + frameCount * RecordSize);
            }
        }

        /// <summary>
        /// Opens an existing file; false when it is not a .cin file.
        /// </summary>
        internal bool Open(string path, FileAccess access)
        {
            Close();
            mStream = new FileStream(path, FileMode.Open, access, FileShare.ReadWrite);
            byte[] header = new byte[HeaderSize];
            if (mStream.ReadAtLeast(header, HeaderSize, false) < HeaderSize || !header.AsSpan(0, 4).SequenceEqual(Magic))
            {
                Close();
                return false;
            }
            Width = BitConverter.ToInt32(header, 4);
            Height = BitConverter.ToInt32(header, 8);
            FrameSize = BitConverter.ToInt32(header, 12);
            FirstSlot = BitConverter.ToInt32(header, 16);
            return true;
        }

        internal void SetFirstSlot(int slot)
        {
            FirstSlot = slot;
            byte[] header = new byte[HeaderSize];
            Magic.CopyTo(header, 0);
            BitConverter.TryWriteBytes(header.AsSpan(4), Width);
            BitConverter.TryWriteBytes(header.AsSpan(8), Height);
            BitConverter.TryWriteBytes(header.AsSpan(12), FrameSize);
            BitConverter.TryWriteBytes(header.AsSpan(16), slot);
            mStream.Position = 0;
            mStream.Write(header, 0, HeaderSize);
        }

        /// <summary>
        /// Reads the frame at the index in play order, counted from 0 at the first slot, like Read.
        /// </summary>
        internal TelmeNiaVariantMapItem[] ReadPlayed(int index, byte[] pixels)
        {
            return Read((FirstSlot + index) % StoredFrames, pixels);
        }

        internal void Write(int slot, byte[] pixels, TelmeNiaVariantMapItem[] param)
        {
            mStream.Position = HeaderSize + slot * RecordSize;
            mStream.Write(TelmeNiaImageData.PackParams(param, ParamsSize), 0, ParamsSize);
            mStream.Write(pixels, 0, Math.Min(pixels.Length, FrameSize));
        }

        /// <summary>
        /// Reads the slot's pixels into the buffer, as many as it holds, and returns its Params.
        /// </summary>
        internal TelmeNiaVariantMapItem[] Read(int slot, byte[] pixels)
        {
            byte[] param = new byte[ParamsSize];
            mStream.Position = HeaderSize + slot * RecordSize;
            mStream.ReadAtLeast(param, ParamsSize, false);
            if (pixels != null)
            {
                mStream.ReadAtLeast(pixels.AsSpan(0, Math.Min(pixels.Length, FrameSize)), Math.Min(pixels.Length, FrameSize), false);
            }
            return TelmeNiaImageData.UnpackParams(param);
        }

        public void Close()
        {
            if (mStream != null)
            {
                mStream.Dispose();
                mStream = null;
            }
        }
    }

    /// <summary>
    /// A .cin file read and written by frame index, such as the cache of processed frames.
    /// </summary>
    public class CineRWFile : CineFile
    {
        public CineRWFile(string path, int frameCount, int frameSize)
        {
            Create(path, 0, 0, frameSize, frameCount);
        }

        public void WriteData(byte[] data, int index)
        {
            Write(index, data, null);
        }

        public void ReadData(byte[] data, int index)
        {
            Read(index, data);
        }

        /// <summary>
        /// Reopens the file as it was left.
        /// </summary>
        public void Open(string path)
        {
            Open(path, FileAccess.ReadWrite);
        }
    }
}
