/*
 * Holds a file path, a frame range to store, and whether frames go into one file.
 */
using System.Collections.Concurrent;

namespace iDetector
{
    public struct StoreFileParams
    {
        public string filePath;
        public int startIndex;
        public int endIndex;
        public bool SaveToOneFile;
    }
}
