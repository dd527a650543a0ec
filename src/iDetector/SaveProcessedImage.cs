/*
 * Wraps a cine file of processed frames at a path fixed in the constructor. A null or empty name
 * uses the default under .\temp, and the parent directory is created when missing. CreateFile
 * closes any open file and makes a new one for the given frame size with no frame limit. CloseFile
 * and ReCreateFile close and reopen the same file object. Reads and writes are skipped until
 * CreateFile has run.
 */
using System.IO;
using Cinema;

namespace iDetector
{
    public class SaveProcessedImage
    {
        /// <summary>
        /// Static default path, also passed by ProcessImageProxy.SetCorrectionOption.
        /// </summary>
        public static string tempDataPath = ".\\temp\\ProcessedCine.cin";
        private string filepath;
        private CineRWFile cineFile;

        public SaveProcessedImage(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                filepath = tempDataPath;
            }
            else
            {
                filepath = filename;
            }
            
            // Directory.GetParent resolves a relative path against the current directory, so the
            // default lands under the working directory.
            string dirName = Directory.GetParent(filepath).ToString();
            if (Utility.IsDirectoryExisted(dirName) == false)
            {
                Utility.CreateDirectory(dirName);
            }
        }

        public void CreateFile(int frameSize)
        {
            // Closing first means each call replaces the file object instead of leaving the
            // previous one open.
            CloseFile();
            cineFile = new CineRWFile(filepath, CineFile.InfiniteFrameNumber, frameSize);
            Log.Instance().Write("Create processedImage file");
        }

        public void CloseFile()
        {
            // The reference is kept after closing, which lets ReCreateFile reopen the same file.
            if (cineFile != null)
            {
                cineFile.Close();
                Log.Instance().Write("Close processedImage file");
            }
        }

        public void ReCreateFile()
        {
            if (cineFile != null)
            {
                cineFile.Open(filepath);
                Log.Instance().Write("open processedImage file");
            }
        }
        public void WriteToCineFile(byte[] imgData,int frameIndex)
        {
            if (cineFile != null)
            { 
                cineFile.WriteData(imgData, frameIndex);
            }
        }

        public void ReadData(byte[] imgData, int frameIndex)
        {
            if (cineFile != null)
            {
                cineFile.ReadData(imgData, frameIndex);
            }
        }

    }
}
