using System.Threading.Tasks;

namespace iDetector
{
    /// <summary>
    /// Resamples 8-bit pictures from one size to another.
    /// </summary>
    public abstract class AImageCompress
    {
        /// <summary>
        /// An 8-bit picture of width*height pixels whose rows start stride bytes apart in pdata.
        /// </summary>
        public struct TPicRegion
        {
            public int stride;
            public int width;
            public int height;
            public byte[] pdata;
        }

        /// <summary>
        /// Fills dst, at its own size, with the picture of src.
        /// </summary>
        public abstract void PicZoom(ref TPicRegion dst, TPicRegion src);
    }

    /// <summary>
    /// Each destination pixel is the mean of the source pixels it covers; when enlarging it covers
    /// one, the nearest.
    /// </summary>
    public class ImageCompress : AImageCompress
    {
        public override void PicZoom(ref TPicRegion dst, TPicRegion src)
        {
            int[] xFrom = new int[dst.width + 1];
            for (int x = 0; x <= dst.width; x++)
            {
                xFrom[x] = (int)((long)x * src.width / dst.width);
            }
            TPicRegion to = dst;
            Parallel.For(0, dst.height, y =>
            {
                int yFrom = (int)((long)y * src.height / to.height);
                int yTo = System.Math.Max(yFrom + 1, (int)((long)(y + 1) * src.height / to.height));
                for (int x = 0; x < to.width; x++)
                {
                    int xTo = System.Math.Max(xFrom[x] + 1, xFrom[x + 1]);
                    int sum = 0;
                    for (int sy = yFrom; sy < yTo; sy++)
                    {
                        int row = sy * src.stride;
                        for (int sx = xFrom[x]; sx < xTo; sx++)
                        {
                            sum += src.pdata[row + sx];
                        }
                    }
                    to.pdata[y * to.stride + x] = (byte)(sum / ((yTo - yFrom) * (xTo - xFrom[x])));
                }
            });
        }
    }

    public static class ImageCompressFactory
    {
        public static AImageCompress CreateCompressor()
        {
            return new ImageCompress();
        }
    }
}
