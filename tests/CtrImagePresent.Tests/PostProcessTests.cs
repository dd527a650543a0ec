/*
 * Checks the processing proxy when the native library refuses its settings. Frames pass through
 * unchanged and are cached by frame number. Processing a zeroed buffer with a cached number fills
 * it with that frame's pixels. Correction options and the user code return nonzero codes.
 */
using iDetector;
using IMG.Process;
using Xunit;

namespace CtrImagePresent.Tests
{
    /// <summary>
    /// Off Windows the native library is the stand-in of stubs/, which holds no licence.
    /// </summary>
    public class PostProcessTests
    {
        const int Width = 6, Height = 4;

        [Fact]
        public void RefusedDenoisingPassesFramesAndCachesThem()
        {
            ProcessImageProxy proxy = new ProcessImageProxy();
            ProcessedCoeff coeff = new ProcessedCoeff() { enableReduceNoise = true, noiseCoeff = 0.5f, tempDataPath = Frames.TempPath(".cin") };
            // The second argument is the frame size in bytes, 48 for 6x4; false means denoising
            // was refused.
            Assert.False(proxy.SetDenoiseParams(ref coeff, Width * Height * 2));

            TelmeNiaImageData first = Frames.Make(Width, Height, 100);
            TelmeNiaImageData second = Frames.Make(Width, Height, 200);
            // The second argument is the frame number that the cache is keyed on.
            proxy.ProcessImage(first.ImgData, 1);
            proxy.ProcessImage(second.ImgData, 2);
            // The comparison is against a fresh frame from the same seed, so it shows the pixels
            // came through unchanged.
            Assert.Equal(Frames.Pixels(Frames.Make(Width, Height, 100)), Frames.Pixels(first));

            TelmeNiaImageData again = new TelmeNiaImageData(Width, Height, 2);
            // A zeroed buffer with frame number 1 receives frame 1's cached pixels.
            proxy.ProcessImage(again.ImgData, 1);
            Assert.Equal(Frames.Pixels(first), Frames.Pixels(again));

            // Playback of another frame size caches whole frames of that size.
            proxy.ResetParams(Width * 2, Height);
            TelmeNiaImageData wide = Frames.Make(Width * 2, Height, 300);
            proxy.ProcessImage(wide.ImgData, 1);
            TelmeNiaImageData wideAgain = new TelmeNiaImageData(Width * 2, Height, 2);
            proxy.ProcessImage(wideAgain.ImgData, 1);
            // The whole 12x4 frame comes back, not just the first 6x4 worth of bytes.
            Assert.Equal(Frames.Pixels(wide), Frames.Pixels(wideAgain));
            proxy.Close();
        }

        [Fact]
        public void RefusedCorrectionPassesItsCodeBack()
        {
            ProcessImageProxy proxy = new ProcessImageProxy();
            OfflineCorrectionInfo info = new OfflineCorrectionInfo() { bDoGain = true, nImgWidth = Width, nImgHeight = Height };
            // The test expects a nonzero code when gain correction is refused.
            Assert.NotEqual(0, proxy.SetCorrectionOption(info));
            Assert.NotEqual(0, PostProcess.SetUserCode("00000000-0000-0000-0000-000000000000"));
        }
    }
}
