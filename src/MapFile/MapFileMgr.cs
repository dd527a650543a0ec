using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using iDetector;

namespace MapFile
{
    public enum Enum_ItemType
    {
        eStill,
        eCine,
    }

    public enum Enum_FileStoreMedium
    {
        eSharedMemory,
    }

    /// <summary>
    /// The image list's frames in one memory-mapped area of equal slots. Entries keep the list's
    /// item order: a full map drops entry 0 to append, as the list drops its item 0. A slot holds
    /// the entry's type, size, bytes per pixel, Params and a still's pixels; a cine entry's path
    /// stays with its list item. The area has no name, since named maps exist only on Windows.
    /// </summary>
    public class MapFileMgr
    {
        const int HeadSize = 16;
        const int ParamsSize = 2048;
        const int PixelsOffset = HeadSize + ParamsSize;

        private MemoryMappedFile mMap;
        private MemoryMappedViewAccessor mView;
        private int mSlotCount;
        private int mEachSize;
        /// <summary>
        /// The slot of each entry, in entry order.
        /// </summary>
        private readonly List<int> mEntries = new List<int>();

        public MapFileMgr(int index, Enum_FileStoreMedium medium)
        {
        }

        /// <summary>
        /// Makes an empty map of count slots for frames of eachSize bytes.
        /// </summary>
        public void CreateFileMap(int count, int eachSize)
        {
            DisposeMemoryMapFile();
            mSlotCount = count;
            mEachSize = eachSize;
            if (count > 0)
            {
                mMap = MemoryMappedFile.CreateNew(null, (long)count * SlotSize);
                mView = mMap.CreateViewAccessor();
            }
        }

        public void SaveImageToFile(TelmeNiaImageData image)
        {
            WriteEntry(NewEntry(), Enum_ItemType.eStill, image.ImgData, image.nWidth, image.nHeight, image.nBytesPerPixel, image.Params);
        }

        public void SaveImageToFile(int width, int height, string path)
        {
            WriteEntry(NewEntry(), Enum_ItemType.eCine, null, width, height, 0, null);
        }

        /// <summary>
        /// Replaces the entry at index; index == count appends while there is room.
        /// </summary>
        public void InsertImageToFile(int index, byte[] data, int width, int height, TelmeNiaVariantMapItem[] param)
        {
            if (index == mEntries.Count && index < mSlotCount)
            {
                mEntries.Add(FreeSlot());
            }
            if (index >= 0 && index < mEntries.Count)
            {
                WriteEntry(mEntries[index], Enum_ItemType.eStill, data, width, height, 2, param);
            }
        }

        /// <summary>
        /// The entry's size, pixels and Params (a cine entry: its size); null out of range.
        /// </summary>
        public TelmeNiaImageData ReadImageFromFile(int index)
        {
            if (index < 0 || index >= mEntries.Count)
            {
                return null;
            }
            long slot = SlotOffset(mEntries[index]);
            TelmeNiaImageData image = new TelmeNiaImageData(mView.ReadInt32(slot + 4), mView.ReadInt32(slot + 8), mView.ReadInt32(slot + 12));
            ReadImageFromFile(index, image, image.nWidth, image.nHeight);
            return image;
        }

        /// <summary>
        /// Fills image with the entry's pixels, as many as it holds, and its Params.
        /// </summary>
        public void ReadImageFromFile(int index, TelmeNiaImageData image, int width, int height)
        {
            if (index < 0 || index >= mEntries.Count)
            {
                return;
            }
            long slot = SlotOffset(mEntries[index]);
            byte[] param = new byte[ParamsSize];
            mView.ReadArray(slot + HeadSize, param, 0, ParamsSize);
            image.Params = TelmeNiaImageData.UnpackParams(param);
            int bytes = mView.ReadInt32(slot + 4) * mView.ReadInt32(slot + 8) * mView.ReadInt32(slot + 12);
            mView.ReadArray(slot + PixelsOffset, image.ImgData, 0, System.Math.Min(bytes, System.Math.Min(image.ImgData.Length, mEachSize)));
        }

        public void RemoveCineItem()
        {
            int index = mEntries.FindIndex(slot => mView.ReadInt32(SlotOffset(slot)) == (int)Enum_ItemType.eCine);
            if (index >= 0)
            {
                mEntries.RemoveAt(index);
            }
        }

        public void ResetFileMap()
        {
            mEntries.Clear();
        }

        public void DisposeMemoryMapFile()
        {
            mEntries.Clear();
            if (mView != null)
            {
                mView.Dispose();
                mMap.Dispose();
                mView = null;
                mMap = null;
            }
        }

        private long SlotSize
        {
            get { return PixelsOffset + (long)mEachSize; }
        }

        private long SlotOffset(int slot)
        {
            return slot * SlotSize;
        }

        /// <summary>
        /// A slot for a new last entry, dropping entry 0 when all slots are used; -1 without a map.
        /// </summary>
        private int NewEntry()
        {
            if (mSlotCount == 0)
            {
                return -1;
            }
            if (mEntries.Count == mSlotCount)
            {
                mEntries.RemoveAt(0);
            }
            int slot = FreeSlot();
            mEntries.Add(slot);
            return slot;
        }

        private int FreeSlot()
        {
            int slot = 0;
            while (mEntries.Contains(slot))
            {
                slot++;
            }
            return slot;
        }

        private void WriteEntry(int slot, Enum_ItemType type, byte[] data, int width, int height, int bytesPerPixel, TelmeNiaVariantMapItem[] param)
        {
            if (slot < 0)
            {
                return;
            }
            long offset = SlotOffset(slot);
            mView.Write(offset, (int)type);
            mView.Write(offset + 4, width);
            mView.Write(offset + 8, height);
            mView.Write(offset + 12, bytesPerPixel);
            mView.WriteArray(offset + HeadSize, TelmeNiaImageData.PackParams(param, ParamsSize), 0, ParamsSize);
            if (data != null)
            {
                mView.WriteArray(offset + PixelsOffset, data, 0, System.Math.Min(data.Length, mEachSize));
            }
        }
    }
}
