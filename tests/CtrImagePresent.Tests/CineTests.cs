/*
 * Exercises cine recording and playback: a three-frame CineBuffer fed five frames keeps the newest
 * three, which both a player and the buffer's own reads return, with player numbers wrapping round
 * at both ends. The other cases expect 0 frames from a failed StartWrite and from files that are
 * asked for another frame size or hold nothing, and expect a CineRWFile frame to read back after
 * reopening.
 */
using System.IO;
using Cinema;
using iDetector;
using Xunit;

namespace CtrImagePresent.Tests
{
    public class CineTests
    {
        const int Width = 6, Height = 4;

        /// <summary>
        /// Frames are told apart by their pixels, made from 100 times the frame number, and by the
        /// frame number that GetFrameNo finds in Params.
        /// </summary>
        static void AssertFrame(int frameNo, TelmeNiaImageData image)
        {
            Assert.Equal(frameNo, image.GetFrameNo());
            Assert.Equal(Frames.Pixels(Frames.Make(Width, Height, 100 * frameNo)), Frames.Pixels(image));
        }

        [Fact]
        public void RecordedCinePlaysTheNewestFramesInOrder()
        {
            string path = Frames.TempPath(".cin");
            CineBuffer cine = new CineBuffer(3, Width, Height);
            Assert.True(cine.StartWrite(path));
            for (int frameNo = 1; frameNo <= 5; frameNo++)
            {
                TelmeNiaImageData frame = Frames.Make(Width, Height, 100 * frameNo, frameNo);
                cine.WriteData(ref frame);
            }
            cine.StopWrite();
            Assert.Equal(3, cine.FrameCount);

            IPlayer player = PlayerFactory.Create(path);
            TelmeNiaImageData image = new TelmeNiaImageData(Width, Height, 2);
            Assert.Equal(3, player.InitParas(path, Width, Height));
            for (int number = 1; number <= 3; number++)
            {
                Assert.Equal(number, player.ReadNextImage(ref image));
                // Player number n holds frame n + 2, because frames 1 and 2 were dropped; number 1
                // is frame 3.
                AssertFrame(number + 2, image);
            }
            // After number 3, ReadNextImage wraps to 1, and ReadPrevImage from 1 wraps back to 3.
            Assert.Equal(1, player.ReadNextImage(ref image));
            AssertFrame(3, image);
            Assert.Equal(3, player.ReadPrevImage(ref image));
            AssertFrame(5, image);
            // The argument is a 0-based index and the result a 1-based number, so index 1 gives
            // number 2, which is frame 4.
            Assert.Equal(2, player.ReadSpecifiedImage(1, ref image));
            AssertFrame(4, image);
            player.Reset();
            Assert.Equal(1, player.ReadNextImage(ref image));
            player.Close();

            // The buffer is still readable after the player closes: index 2 of ReadParasByIndex is
            // expected to carry frame number 4, and ReadData index 0 the oldest kept frame, 3.
            Assert.Equal(4, new TelmeNiaImageData(0, 0, 0) { Params = cine.ReadParasByIndex(2) }.GetFrameNo());
            cine.StartRead(path);
            cine.ReadData(ref image, 0);
            cine.StopRead();
            AssertFrame(3, image);
        }

        [Fact]
        public void RecordingToAMissingFolderFails()
        {
            CineBuffer cine = new CineBuffer(3, Width, Height);
            // The folder comes from TempPath and is never created here, so StartWrite is expected
            // to fail, and the write after it must not count.
            Assert.False(cine.StartWrite(Path.Combine(Frames.TempPath(""), "cinema.cin")));
            TelmeNiaImageData frame = Frames.Make(Width, Height, 1, 1);
            cine.WriteData(ref frame);
            Assert.Equal(0, cine.FrameCount);
        }

        [Fact]
        public void FilesOfAnotherFrameSizeHoldNoFrames()
        {
            string raw = Frames.TempPath(".raw");
            using (FileStream stream = File.Create(raw))
            {
                for (int frameNo = 1; frameNo <= 3; frameNo++)
                {
                    stream.Write(Frames.Make(Width, Height, 100 * frameNo).ImgData);
                }
            }
            Assert.Equal(3, PlayerFactory.Create(raw).InitParas(raw, Width, Height));
            // One more column makes a 56-byte frame. 144 bytes is not a whole number of these, and
            // the test expects 0 rather than 2.
            Assert.Equal(0, PlayerFactory.Create(raw).InitParas(raw, Width + 1, Height));

            string cin = Frames.TempPath(".cin");
            new CineRWFile(cin, CineFile.InfiniteFrameNumber, Width * Height * 2).Close();
            Assert.Equal(0, PlayerFactory.Create(cin).InitParas(cin, Width + 1, Height));
            Assert.Equal(0, PlayerFactory.Create(raw).InitParas(Frames.TempPath(".raw"), Width, Height));
        }

        [Fact]
        public void ProcessedFrameCacheReadsBackAfterReopening()
        {
            string path = Frames.TempPath(".cin");
            // The frame size is in bytes: 6 * 4 pixels * 2 bytes = 48.
            CineRWFile file = new CineRWFile(path, CineFile.InfiniteFrameNumber, Width * Height * 2);
            file.WriteData(Frames.Make(Width, Height, 100).ImgData, 0);
            file.WriteData(Frames.Make(Width, Height, 200).ImgData, 1);
            file.Close();
            file.Open(path);
            TelmeNiaImageData image = new TelmeNiaImageData(Width, Height, 2);
            file.ReadData(image.ImgData, 1);
            file.Close();
            Assert.Equal(Frames.Pixels(Frames.Make(Width, Height, 200)), Frames.Pixels(image));
        }
    }
}
