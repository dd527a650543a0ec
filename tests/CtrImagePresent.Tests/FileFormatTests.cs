/*
 * Saves frames through SaverFactory and plays them back through PlayerFactory for TIFF, raw and
 * DICOM, comparing the returned numbers and the pixels. An unsupported extension must have neither
 * a saver nor a player. The DICOM file is written by hand in explicit and in implicit VR little
 * endian, so that playback meets a nested sequence, undefined lengths and padded values.
 */
using System;
using System.IO;
using System.Text;
using Cinema;
using iDetector;
using Xunit;

namespace CtrImagePresent.Tests
{
    public class FileFormatTests
    {
        const int Width = 6, Height = 4;

        /// <summary>
        /// The saver is driven in the order FileSave.Save uses: StartSave, DoSave for each frame,
        /// then StopSave. Frame n is made from 100 * n.
        /// </summary>
        static string SaveFrames(string extension, int count)
        {
            string path = Frames.TempPath(extension);
            ISave saver = SaverFactory.Create(path);
            saver.StartSave(path);
            for (int frameNo = 1; frameNo <= count; frameNo++)
            {
                TelmeNiaImageData frame = Frames.Make(Width, Height, 100 * frameNo);
                saver.DoSave(ref frame);
            }
            saver.StopSave();
            return path;
        }

        static void AssertPlays(string path, int count)
        {
            IPlayer player = PlayerFactory.Create(path);
            Assert.Equal(count, player.InitParas(path, Width, Height));
            TelmeNiaImageData image = new TelmeNiaImageData(Width, Height, 2);
            for (int frameNo = 1; frameNo <= count; frameNo++)
            {
                // After InitParas, the numbers from ReadNextImage start at 1.
                Assert.Equal(frameNo, player.ReadNextImage(ref image));
                Assert.Equal(Frames.Pixels(Frames.Make(Width, Height, 100 * frameNo)), Frames.Pixels(image));
            }
            player.Close();
        }

        [Fact]
        public void SavedTiffPlaysBackWithItsPixelsAndTags()
        {
            string path = SaveFrames(".tif", 2);
            AssertPlays(path, 2);

            IPlayer player = PlayerFactory.Create(path);
            TelmeNiaImageData image = new TelmeNiaImageData(Width, Height, 2);
            player.InitParas(path, Width, Height);
            player.ReadSpecifiedImage(1, ref image);
            player.Close();
            // 256, 257 and 258 are the TIFF width, length and bits-per-sample tags, and Params
            // must hold exactly these three, in this order.
            Assert.Equal(new[] { (256, Width), (257, Height), (258, 16) },
                Array.ConvertAll(image.Params, item => (item.nMapKey, item.varMapVal.val.nVal)));
        }

        [Fact]
        public void SavedRawPlaysBack()
        {
            AssertPlays(SaveFrames(".raw", 2), 2);
        }

        [Fact]
        public void UnsupportedTypesHaveNoSaverOrPlayer()
        {
            string path = Frames.TempPath(".bmp");
            Assert.Null(SaverFactory.Create(path));
            Assert.Null(PlayerFactory.Create(path));
            // When there is no saver, Save throws before StartSave, so no file appears.
            Assert.Throws<NotSupportedException>(() => FileSave.Save(path, Frames.Make(Width, Height, 1)));
            Assert.False(File.Exists(path));
        }

        /// <summary>
        /// Writes one little-endian DICOM element: the tag, then in explicit VR the two-letter VR
        /// and a two-byte length, or two reserved bytes and a four-byte length for OW and SQ.
        /// Implicit VR, and the item tags of group FFFE, carry only a four-byte length.
        /// </summary>
        static void Element(BinaryWriter writer, bool explicitVR, ushort group, ushort element, string vr, byte[] value, uint length)
        {
            writer.Write(group);
            writer.Write(element);
            if (explicitVR && group != 0xFFFE)
            {
                writer.Write(Encoding.ASCII.GetBytes(vr));
                if (vr == "OW" || vr == "SQ")
                {
                    writer.Write((ushort)0);
                    writer.Write(length);
                }
                else
                {
                    writer.Write((ushort)length);
                }
            }
            else
            {
                writer.Write(length);
            }
            writer.Write(value);
        }

        static void Element(BinaryWriter writer, bool explicitVR, ushort group, ushort element, string vr, byte[] value)
        {
            Element(writer, explicitVR, group, element, vr, value, (uint)value.Length);
        }

        /// <summary>
        /// Two frames, after a sequence of undefined length whose item holds other Rows.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DicomFramesPlayBack(bool explicitVR)
        {
            string path = Frames.TempPath(".dcm");
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(new byte[128]);
                writer.Write(Encoding.ASCII.GetBytes("DICM"));
                // The meta element is always explicit VR. Its transfer syntax UID, explicit or
                // implicit VR little endian, sets how the rest is read, and the trailing \0 keeps
                // the length even.
                Element(writer, true, 0x0002, 0x0010, "UI", Encoding.ASCII.GetBytes(explicitVR ? "1.2.840.10008.1.2.1\0" : "1.2.840.10008.1.2\0"));
                // A sequence and an item of undefined length, 0xFFFFFFFF, wrap a Rows of 99 and
                // are closed by delimiters. A 6x4 result means this nested Rows must not replace
                // the top-level one.
                Element(writer, explicitVR, 0x0008, 0x1115, "SQ", new byte[0], 0xFFFFFFFF);
                Element(writer, explicitVR, 0xFFFE, 0xE000, null, new byte[0], 0xFFFFFFFF);
                Element(writer, explicitVR, 0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)99));
                Element(writer, explicitVR, 0xFFFE, 0xE00D, null, new byte[0]);
                Element(writer, explicitVR, 0xFFFE, 0xE0DD, null, new byte[0]);
                // The number of frames is an IS string, padded with a space to an even length.
                Element(writer, explicitVR, 0x0028, 0x0008, "IS", Encoding.ASCII.GetBytes("2 "));
                Element(writer, explicitVR, 0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)Height));
                Element(writer, explicitVR, 0x0028, 0x0011, "US", BitConverter.GetBytes((ushort)Width));
                Element(writer, explicitVR, 0x0028, 0x0100, "US", BitConverter.GetBytes((ushort)16));
                // Two frames of 6 * 4 pixels at 2 bytes each make 96 bytes, and the second frame
                // starts at byte 48.
                byte[] pixels = new byte[2 * Width * Height * 2];
                Frames.Make(Width, Height, 100).ImgData.CopyTo(pixels, 0);
                Frames.Make(Width, Height, 200).ImgData.CopyTo(pixels, Width * Height * 2);
                Element(writer, explicitVR, 0x7FE0, 0x0010, "OW", pixels);
            }
            AssertPlays(path, 2);
        }
    }
}
