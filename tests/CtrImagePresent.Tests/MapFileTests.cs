/*
 * Checks the map's fixed number of frame slots. Saving past capacity drops the oldest frames, and
 * reads follow list order. Reads return null outside that range or after a reset. A cine entry
 * takes a slot and can be removed, and an insert either replaces a slot or appends one.
 */
using iDetector;
using MapFile;
using Xunit;

namespace CtrImagePresent.Tests
{
    public class MapFileTests
    {
        /// <summary>
        /// Each slot holds Width * Height * 2 bytes, which is 64 bytes for this 8x4 frame.
        /// </summary>
        const int Width = 8, Height = 4;

        static MapFileMgr NewMap(int count)
        {
            MapFileMgr map = new MapFileMgr(0, Enum_FileStoreMedium.eSharedMemory);
            map.CreateFileMap(count, Width * Height * 2);
            return map;
        }

        [Fact]
        public void StillsBeyondCapacityDropTheOldestAndReadBackInListOrder()
        {
            MapFileMgr map = NewMap(3);
            for (int frameNo = 1; frameNo <= 5; frameNo++)
            {
                // Seeds 100 to 500 give each frame distinct pixels; with three slots, frames 1 and
                // 2 are dropped.
                map.SaveImageToFile(Frames.Make(Width, Height, 100 * frameNo, frameNo));
            }
            for (int index = 0; index < 3; index++)
            {
                TelmeNiaImageData image = map.ReadImageFromFile(index);
                // Index 0 holds frame 3 and index 2 holds frame 5, so the frame number is index +
                // 3.
                Assert.Equal(index + 3, image.GetFrameNo());
                // A fresh frame with the same seed has the same pixels; its frame number does not
                // affect them.
                Assert.Equal(Frames.Pixels(Frames.Make(Width, Height, 100 * (index + 3))), Frames.Pixels(image));
            }
            TelmeNiaImageData last = new TelmeNiaImageData(Width, Height, 2);
            // This overload fills an image the caller has already allocated instead of returning a
            // new one.
            map.ReadImageFromFile(2, last, Width, Height);
            Assert.Equal(5, last.GetFrameNo());

            // After three saved entries, index 3 is one past the end.
            Assert.Null(map.ReadImageFromFile(3));
            Assert.Null(map.ReadImageFromFile(-1));
            map.ResetFileMap();
            Assert.Null(map.ReadImageFromFile(0));
            map.DisposeMemoryMapFile();
        }

        [Fact]
        public void CineEntryReadsBackItsSizeAndIsRemoved()
        {
            MapFileMgr map = NewMap(3);
            map.SaveImageToFile(Frames.Make(Width, Height, 1, 7));
            // The cine entry is given only a size and a path, and it sits at index 1 between
            // frames 7 and 8.
            map.SaveImageToFile(Width, Height, "/tmp/cinema.cin");
            map.SaveImageToFile(Frames.Make(Width, Height, 2, 8));

            TelmeNiaImageData cine = map.ReadImageFromFile(1);
            Assert.Equal((Width, Height), (cine.nWidth, cine.nHeight));

            // Removing it shifts frame 8 down into index 1 and leaves index 2 empty.
            map.RemoveCineItem();
            Assert.Equal(8, map.ReadImageFromFile(1).GetFrameNo());
            Assert.Null(map.ReadImageFromFile(2));
        }

        [Fact]
        public void InsertReplacesInPlaceOrAppendsAtTheEnd()
        {
            MapFileMgr map = NewMap(3);
            map.SaveImageToFile(Frames.Make(Width, Height, 1, 1));
            map.SaveImageToFile(Frames.Make(Width, Height, 2, 2));

            TelmeNiaImageData replacement = Frames.Make(Width, Height, 500, 9);
            // Index 0 already exists, so its frame is replaced.
            map.InsertImageToFile(0, replacement.ImgData, Width, Height, replacement.Params);
            // Index 2 equals the current count, so the frame is appended as a third entry.
            map.InsertImageToFile(2, replacement.ImgData, Width, Height, replacement.Params);

            Assert.Equal(9, map.ReadImageFromFile(0).GetFrameNo());
            Assert.Equal(Frames.Pixels(replacement), Frames.Pixels(map.ReadImageFromFile(0)));
            Assert.Equal(2, map.ReadImageFromFile(1).GetFrameNo());
            Assert.Equal(9, map.ReadImageFromFile(2).GetFrameNo());
        }
    }
}
