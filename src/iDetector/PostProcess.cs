using System;
using System.Runtime.InteropServices;

namespace iDetector
{
    /// <summary>
    /// Switches and panel size for the offline (defect, gain, offset) correction.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OfflineCorrectionInfo
    {
        public bool bDoDefect;
        public bool bDoGain;
        public bool bDoPreOffset;
        public int nImgWidth;
        public int nImgHeight;
        public int nFpdProdNo;
    }

    /// <summary>
    /// The native post-processing library, a licensed part that sits beside the host program. Every
    /// call returns 0 when done, else an error code.
    /// </summary>
    public static class PostProcess
    {
        const string DllName = "PostProcess";

        [DllImport(DllName)]
        public static extern int SetUserCode(string userCode);

        [DllImport(DllName)]
        public static extern int InitializeDynamicProcessingByPreviousFrames(uint pixels, float coeff, ushort frames);

        [DllImport(DllName)]
        public static extern int DoDynamicProcessingByPreviousFrames(IntPtr outImg, IntPtr inImg);

        [DllImport(DllName)]
        public static extern int UninitializeDynamicProcessingByPreviousFrames();

        /// <summary>
        /// On success the new instance handle is written to handleSlot.
        /// </summary>
        [DllImport(DllName)]
        public static extern int InitializeOfflineCorrection(ref OfflineCorrectionInfo info, IntPtr handleSlot);

        [DllImport(DllName)]
        public static extern int ApplyOfflineCorrection(IntPtr handle, IntPtr img, IntPtr postImg, int postWidth, int postHeight);

        [DllImport(DllName)]
        public static extern int UninitializeOfflineCorrection(IntPtr handle);
    }
}
