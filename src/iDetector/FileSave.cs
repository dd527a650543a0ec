using System;
using Cinema;

namespace iDetector
{
    public static class FileSave
    {
        /// <summary>
        /// Saves one frame in the format that the path's extension names.
        /// </summary>
        public static void Save(string path, TelmeNiaImageData image)
        {
            ISave saver = SaverFactory.Create(path);
            if (saver == null)
            {
                throw new NotSupportedException("Unsupported file type: " + path);
            }
            saver.StartSave(path);
            try
            {
                saver.DoSave(ref image);
            }
            finally
            {
                saver.StopSave();
            }
        }
    }
}
