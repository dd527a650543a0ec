/*
 * Finds where the 16-bit frames of an uncompressed little-endian DICOM file begin and how many
 * there are, so that the inherited RAWCinePlayer.ReadFrame can read each one by offset. Open
 * checks the "DICM" prefix, then walks the data elements in order. It keeps the transfer syntax,
 * rows, columns, bits allocated and frame count found at the top level, and stops at the first
 * top-level pixel data element.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Cinema
{
    /// <summary>
    /// An uncompressed little-endian DICOM file (explicit or implicit VR) of one or more 16-bit
    /// frames. Only the elements needed to find the frames are read; nested sequences are passed
    /// over.
    /// </summary>
    public class DCMCinePlayer : RAWCinePlayer
    {
        const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
        const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
        const uint TransferSyntaxTag = 0x00020010;
        const uint NumberOfFramesTag = 0x00280008;
        const uint RowsTag = 0x00280010;
        const uint ColumnsTag = 0x00280011;
        const uint BitsAllocatedTag = 0x00280100;
        const uint PixelDataTag = 0x7FE00010;
        const uint SequenceDelimitationTag = 0xFFFEE0DD;
        const ushort ItemGroup = 0xFFFE;
        const uint UndefinedLength = 0xFFFFFFFF;
        /// <summary>
        /// Explicit VRs whose length takes 4 bytes after 2 reserved ones.
        /// </summary>
        static readonly string[] LongVRs = { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };

        protected override int Open(string path, int width, int height)
        {
            mStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader reader = new BinaryReader(mStream, Encoding.ASCII, true);
            // The 128-byte preamble comes before the prefix, and the meta group follows right
            // after it.
            mStream.Position = 128;
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
            {
                return 0;
            }
            bool explicitVR = true;
            // frames starts at 1 because a single-frame file may leave out Number of Frames; depth
            // counts the open sequences of undefined length.
            int rows = 0, columns = 0, bits = 0, frames = 1, depth = 0;
            while (mStream.Position < mStream.Length)
            {
                ushort group = reader.ReadUInt16();
                uint tag = (uint)group << 16 | reader.ReadUInt16();
                // The meta group (0002) is always explicit; items and delimiters never carry a VR.
                uint length;
                if (group != ItemGroup && (group == 2 || explicitVR))
                {
                    string vr = Encoding.ASCII.GetString(reader.ReadBytes(2));
                    if (LongVRs.Contains(vr))
                    {
                        reader.ReadUInt16();
                        length = reader.ReadUInt32();
                    }
                    else
                    {
                        length = reader.ReadUInt16();
                    }
                }
                else
                {
                    length = reader.ReadUInt32();
                }

                if (length == UndefinedLength)
                {
                    // Encapsulated (compressed) pixels are not read. A sequence's elements follow
                    // up to its delimiter and are passed over.
                    if (tag == PixelDataTag)
                    {
                        return 0;
                    }
                    // An item of undefined length adds no depth; its item delimiter has length 0
                    // and is skipped below as an item element.
                    if (group != ItemGroup)
                    {
                        depth++;
                    }
                    // The sequence's contents are then read element by element rather than skipped
                    // as a block.
                    continue;
                }
                if (tag == SequenceDelimitationTag)
                {
                    depth--;
                }
                if (depth == 0 && tag == PixelDataTag)
                {
                    mPixelOffset = mStream.Position;
                    mFrameSize = width * height * 2;
                    // With width and height 512, mFrameSize is 524288; a pixel length of 5242880
                    // with Number of Frames 12 gives min(12, 10) = 10 frames.
                    return rows == height && columns == width && bits == 16 ? (int)Math.Min(frames, length / mFrameSize) : 0;
                }
                // Elements of defined length, including whole sequences, are consumed here; values
                // inside sequences or items are not interpreted.
                byte[] value = reader.ReadBytes((int)length);
                if (depth > 0 || group == ItemGroup)
                {
                    continue;
                }
                // String values are padded to an even length with NUL or space; the numeric tags
                // below use the raw bytes instead.
                string text = Encoding.ASCII.GetString(value).Trim('\0', ' ');
                switch (tag)
                {
                    case TransferSyntaxTag:
                        if (text != ImplicitVRLittleEndian && text != ExplicitVRLittleEndian)
                        {
                            return 0;
                        }
                        explicitVR = text == ExplicitVRLittleEndian;
                        break;
                    case NumberOfFramesTag:
                        // Text that does not parse sets frames to 0, so Open later returns 0.
                        int.TryParse(text, out frames);
                        break;
                    case RowsTag:
                        rows = BitConverter.ToUInt16(value, 0);
                        break;
                    case ColumnsTag:
                        columns = BitConverter.ToUInt16(value, 0);
                        break;
                    case BitsAllocatedTag:
                        bits = BitConverter.ToUInt16(value, 0);
                        break;
                }
            }
            return 0;
        }
    }
}
