using Microsoft.Win32;

namespace IMG
{
    static class FileDialog
    {
        /// <summary>
        /// Asks for a file to save to, of a type that Cinema.SaverFactory writes; null when
        /// cancelled.
        /// </summary>
        public static string SaveFile()
        {
            SaveFileDialog dialog = new SaveFileDialog()
            {
                Filter = "TIFF image (*.tif)|*.tif|Raw image (*.raw)|*.raw",
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
