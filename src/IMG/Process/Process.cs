/*
 * Runs detector frames through a chain of in-place processing stages, where each stage handles a
 * frame and then passes it to the component it decorates, and Dispose cascades the same way.
 * DoDenoise works on raw byte frames: Init builds a managed chain of 16-bit stages from its
 * coefficients and, when those settings change, re-initialises a native frame-history module that
 * ProcessImage then applies to each frame. MultiframeSuperposition averages the most recent
 * frames, and RecursionReduceNoise blends each frame with its own previous output.
 * DoOfflineCorrection holds a native correction instance sized to the detector and applies it to
 * each frame. Init or SetCorrectionOption must run before Process, and the frame-history stages
 * expect frame indices that start at 0 and rise by one.
 */
using iDetector;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IMG.Process
{
    /// <summary>
    /// 船上数字化，图像(CPU)处理框架
    /// 显式处理组合：叠加降噪 
    /// </summary>
    public class ProcessingImage<T>
    {
        /// <summary>
        /// The next stage in the chain; while it is null, Process and Dispose stop at this stage.
        /// </summary>
        private ProcessingImage<T> Component = null;

        /// <summary>
        /// Subclasses do their own work on data first and then call this base method, so the frame
        /// reaches the decorated stage already changed.
        /// </summary>
        public virtual void Process(T[] data, int frameIndex)
        {
            if (null != Component)
            {
                Component.Process(data, frameIndex);
            }
        }

        /// <summary>
        /// A stage has a single successor, so a second call replaces the first one.
        /// </summary>
        public void Decorate(ProcessingImage<T> component)
        {
            Component = component;
        }

        public virtual void Dispose()
        {
            if (this.Component != null)
            {
                this.Component.Dispose();
            }
        }
    }

    /// <summary>
    /// 船端动图项目中使用：降噪，支持启用和关闭，调整系数，
    /// </summary>
    public class DoDenoise : ProcessingImage<byte>
    {
        public ProcessedCoeff ProcessCoeff
        {
            get { return InnerProcessCoeff; }
        }

        /// <summary>
        /// The outermost stage built by Init: when both stages are enabled, the noise stage wraps
        /// the superposition stage, which wraps a plain base stage.
        /// </summary>
        private ProcessingImage<ushort> Processor;
        private ushort[] tempBuffer;
        /// <summary>
        /// Index of the previous frame given to ProcessImage, starting at 0; ProcessImage uses it
        /// to decide whether the native routine may run.
        /// </summary>
        private int prevIndex;
        /// <summary>
        /// Coefficients accepted by the last Init; they stay at their defaults until then, so the
        /// first Init that enables a stage sees a changed flag and initialises the native module.
        /// </summary>
        private ProcessedCoeff InnerProcessCoeff;
        /// <summary>
        /// Native result code, where 0 means ready. 4005 is the state before any initialisation or
        /// after Dispose, and 4006 means the init call threw.
        /// </summary>
        private int mHasPostProcessModule = 4005;

        /// <summary>
        /// 初始化处理本身参数; 返回true:说明算法参数已经准备好，立刻可以处理图像。
        /// 否则false:需要等下一帧开始使用的参数
        /// </summary>
        /// <param name="curCoeff"></param>
        /// <param name="framesize"></param>
        /// <returns></returns>
        public bool Init(ref ProcessedCoeff curCoeff, int framesize)
        {
            bool ret = true;

            Processor = new ProcessingImage<ushort>();

            if (curCoeff.enableSuperostion)
            {
                MultiframeSuperposition superposition = new MultiframeSuperposition();
                superposition.Init(curCoeff.maxAddFrames, framesize);
                superposition.Decorate(Processor);
                Processor = superposition;
            }
            else
            {
                // curCoeff is passed by ref, so the caller's copy shows a disabled stage's
                // parameter as 0, and that 0 is what later comparisons see.
                curCoeff.maxAddFrames = 0;
            }

            // The factor must lie strictly between 0 and 1; with 0 or 1.0 the stage is left out of
            // the chain and noiseCoeff is written back as 0.
            if (curCoeff.enableReduceNoise && curCoeff.noiseCoeff > 0 && curCoeff.noiseCoeff < 1)
            {
                RecursionReduceNoise reduceNoise = new RecursionReduceNoise();
                reduceNoise.Init(framesize, curCoeff.noiseCoeff);
                reduceNoise.Decorate(Processor);
                Processor = reduceNoise;
            }
            else
            {
                curCoeff.noiseCoeff = 0;
            }

            // framesize counts bytes, and each pixel takes two, so a 2048-byte frame holds 1024
            // ushort values.
            tempBuffer = new ushort[framesize / 2];

            //只有进行了帧叠加 或 递归降噪的处理，检查系数状态，对确实发生了改变的，进行相应处理
            if (Processor is MultiframeSuperposition || Processor is RecursionReduceNoise)
            {
                // Native setup runs only when at least one stage is enabled and a setting differs
                // from the stored one; with both stages off ret stays true and nothing is
                // initialised.
                if ((InnerProcessCoeff.enableSuperostion != curCoeff.enableSuperostion) ||
                    (InnerProcessCoeff.enableReduceNoise != curCoeff.enableReduceNoise) ||
                    (curCoeff.enableSuperostion && InnerProcessCoeff.maxAddFrames != curCoeff.maxAddFrames) ||
                    (curCoeff.enableReduceNoise && InnerProcessCoeff.noiseCoeff != curCoeff.noiseCoeff))
                {
                    ret = InitCorrParams(ref curCoeff, framesize);
                }
            }

            // The values are stored even if native setup failed, so a later Init with the same
            // values skips setup and still returns true; Reset forces it to run again.
            InnerProcessCoeff = curCoeff;

            return ret;
        }

        /// <summary>
        /// Runs the same comparison as Init without building anything. maxAddFrames counts only
        /// when superposition is enabled in curCoeff, and noiseCoeff only when noise reduction is.
        /// </summary>
        public bool IsStateChanged(ref ProcessedCoeff curCoeff)
        {
            //只有进行了帧叠加 或 递归降噪的处理，检查系数状态，对确实发生了改变的，进行相应处理
            if ((InnerProcessCoeff.enableSuperostion != curCoeff.enableSuperostion) ||
                (InnerProcessCoeff.enableReduceNoise != curCoeff.enableReduceNoise) ||
                (curCoeff.enableSuperostion && InnerProcessCoeff.maxAddFrames != curCoeff.maxAddFrames) ||
                (curCoeff.enableReduceNoise && InnerProcessCoeff.noiseCoeff != curCoeff.noiseCoeff))
            {
                return true;
            }

            return false;
        }

        public void Reset(int framesize)
        {
            // Re-initialises the native module with the stored coefficients, whether or not they
            // changed.
            InitCorrParams(ref InnerProcessCoeff, framesize);
        }

        /// <summary>
        /// Passes the pixel count, the noise factor and the frame count to the native initialiser;
        /// its result code is kept in mHasPostProcessModule, and the method returns true only for
        /// 0.
        /// </summary>
        private bool InitCorrParams(ref ProcessedCoeff coeff, int framesize)
        {
            try
            {
                //#1帧平均降噪 #2帧叠加 初始化
                mHasPostProcessModule = PostProcess.InitializeDynamicProcessingByPreviousFrames((uint)(framesize / 2), coeff.noiseCoeff, (ushort)coeff.maxAddFrames);

                Log.Instance().Write("InitializeDynamicProcessingByPreviousFrames errorCode={0}", this.mHasPostProcessModule);
            }
            catch (Exception ex)
            {
                mHasPostProcessModule = 4006;
                Log.Instance().Write("InitializeDynamicProcessingByPreviousFrames failed! err={0}", ex.Message);
            }

            return mHasPostProcessModule == 0;
        }

        public override void Dispose()
        {
            // Native teardown errors are swallowed, and the decorated chain is not disposed here.
            // Only an initialised module is released, once; processing then waits for
            // InitCorrParams to initialise it again.
            try
            {
                //释放内存 前级/底层
                if (mHasPostProcessModule == 0)
                    PostProcess.UninitializeDynamicProcessingByPreviousFrames();
                mHasPostProcessModule = 4005;
            }
            catch
            {
            }
        }

        public override void Process(byte[] data, int frameIndex)
        {
            // The byte frame goes straight to the native routine and is not passed on to the
            // decorated component.
            ProcessImage(data, frameIndex);
        }

        /// <summary>
        /// 启用动态处理后，经过这个方法后，返回处理后的图像
        /// </summary>
        /// <param name="imgData">探测器的图像</param>
        /// <param name="frameIndex">帧序号</param>
        /// <returns></returns>
        public void ProcessImage(byte[] imgData, int frameIndex)
        {
            // Checks the coefficients stored by the last Init, not values given by the caller.
            if (this.ProcessCoeff.enableReduceNoise ||
                this.ProcessCoeff.enableSuperostion)
            {
                // Example: frames numbered 0, 1, 2 start with prevIndex at 0; frame 0 fails both
                // tests and is left as is, frame 1 passes because it follows index 0, and later
                // frames pass because prevIndex is nonzero. The native module must also have
                // returned 0.
                if ((prevIndex != 0 || (prevIndex == 0 && frameIndex == prevIndex + 1)) && mHasPostProcessModule == 0)
                {
                    //算法处理
                    using (MemLock handle = new MemLock(imgData))
                    {
                        IntPtr imgPtr = handle.Addr();
                        // The same address is passed as source and destination, so the result
                        // overwrites imgData.
                        PostProcess.DoDynamicProcessingByPreviousFrames(imgPtr, imgPtr);
                    }
                }
            }

            // Updated on every call, including when processing is off or skipped.
            prevIndex = frameIndex;
        }

        /// <summary>
        /// Returns true only when data is a positive power of two, with number set to its base-2
        /// exponent. Example: 8 recurses to 4, 2, then 1, which returns true with 0, and the
        /// callers add one each, giving 3. Odd values above 1, negatives and 0 return false with
        /// number 0.
        /// </summary>
        public static bool ModNumber(int data, out int number)
        {
            number = 0;
            if (data == 0)
            {
                return false;
            }
            else
            {
                bool ret = false;
                if (1 == data)
                {
                    return true;
                }

                if ((data % 2) != 0)
                {
                    return false;
                }

                ret = ModNumber(data / 2, out number);
                if (!ret)
                {
                    return false;
                }

                number += 1;

                return true;
            }
        }

        /// <summary>
        /// Always returns true unless data is 0. number is one more than the exponent of data/2
        /// when that half is a power of two, and 0 otherwise. Example: 5 halves to 2, giving 2; 6
        /// halves to 3, giving 0.
        /// </summary>
        public static bool ModNumberEx(int data, out int number)
        {
            number = 0;

            if (data == 0)
            {
                return false;
            }

            bool ret = false;
            if (1 == data)
            {
                return true;
            }

            ret = ModNumber(data / 2, out number);

            if (ret)
            {
                number += 1;
            }

            return true;
        }
    }

    /// <summary>
    /// 船上的图像处理员
    /// </summary>
    class MultiframeSuperposition : ProcessingImage<ushort>
    {
        /// <summary>
        /// Running per-pixel sum of the frames currently held in the ring; uint so that adding many
        /// 16-bit frames does not wrap.
        /// </summary>
        private uint[] SuperPositionedBuffer;
        /// <summary>
        /// Ring of the last MaxFrame frames, indexed by frameIndex modulo MaxFrame.
        /// </summary>
        private ushort[][] PrevFramesBuffer;
        private int MaxFrame;

        public void Init(int maxFrames, int frameSize)
        {
        }

        /// <summary>
        /// Example with MaxFrame 4: at frame 5, slot 1 still holds frame 1, so frame 1 is
        /// subtracted, frame 5 takes its place, and the sum of frames 2 to 5 is divided by 4.
        /// </summary>
        public override void Process(ushort[] data, int frameIndex)
        {
            // A frame index of 0 starts a new sequence, so the sum from the previous sequence is
            // cleared.
            if (frameIndex == 0)
            {
                Array.Clear(SuperPositionedBuffer, 0, SuperPositionedBuffer.Length);
            }

            if (frameIndex >= MaxFrame)
            {
                Parallel.For(0, data.Length, delegate(int index)
                {
                    SuperPositionedBuffer[index] -= PrevFramesBuffer[frameIndex % MaxFrame][index];
                });
            }

            Utility.Memcopy(data, PrevFramesBuffer[frameIndex % MaxFrame]);
            // Before the ring is full, the divisor is the number of frames seen so far, so frame 2
            // is divided by 3.
            int maxFrames = (frameIndex < MaxFrame) ? frameIndex + 1 : MaxFrame;
            if (frameIndex < MaxFrame)
            {
                Parallel.For(0, data.Length, delegate(int index)
                {
                    SuperPositionedBuffer[index] += data[index];
                    data[index] = Convert.ToUInt16(SuperPositionedBuffer[index] / maxFrames);
                });
            }
            else
            {
                Parallel.For(0, data.Length, delegate(int index)
                {
                    SuperPositionedBuffer[index] += data[index];
                    data[index] = Convert.ToUInt16(SuperPositionedBuffer[index] / MaxFrame);
                });
            }

            base.Process(data, frameIndex);
        }
    }

    class RecursionReduceNoise : ProcessingImage<ushort>
    {
        private ushort[] PreviousBuffer;
        private float Coeff;

        public void Init(int frameSize, float coeff)
        {
        }

        public override void Process(ushort[] data, int frameIndex)
        {
            // With k = min(frameIndex, 4), n is c + c² + … + c^k, the total weight of the history,
            // and n1 is 1/(1 + n). The output is therefore a normalised weighted average. Example
            // with c = 0.5: frame 0 gives n = 0 and n1 = 1, so the frame is unchanged; frame 1
            // gives 0.5 and about 0.667; from frame 4 on, the weights stay at 0.9375 and about
            // 0.516.
            double n = Coeff * (1 - Math.Pow(Coeff, Math.Min(frameIndex, 4))) / (1 - Coeff);
            double n1 = (1 - Coeff) / (1 - Math.Pow(Coeff, Math.Min(frameIndex, 4) + 1));
            if (frameIndex == 0)
            {
                Array.Clear(PreviousBuffer, 0, data.Length);
            }
            Parallel.For(0, data.Length, delegate(int index)
            {
                // PreviousBuffer holds the previous output, not the previous raw frame, so older
                // frames feed in recursively.
                double val = (data[index] + PreviousBuffer[index] * n) * n1;
                data[index] = Convert.ToUInt16(val);
            });
            Utility.Memcopy(data, PreviousBuffer);

            base.Process(data, frameIndex);
        }

    }

    /// <summary>
    /// 在前级做 offset 坏点 gain 校正
    /// </summary>
    class DoOfflineCorrection : ProcessingImage<byte>
    {
        /// <summary>
        /// Last settings sent to the native initialiser; ResetImageSize and ResetCorrection change
        /// it and send it again.
        /// </summary>
        private OfflineCorrectionInfo mPrevOfflineParam = new OfflineCorrectionInfo();
        /// <summary>
        /// Native correction instance; it stays zero until the first successful initialisation.
        /// </summary>
        private IntPtr mInstancePtr;

        public int SetCorrectionOption(OfflineCorrectionInfo param)
        {
            mPrevOfflineParam = param;
            return ResetImageSize(param.nImgWidth, param.nImgHeight);
        }

        /// <summary>
        /// Turns off defect, gain and pre-offset correction and re-initialises with the current
        /// image size.
        /// </summary>
        public int ResetCorrection()
        {
            mPrevOfflineParam.bDoDefect = false;
            mPrevOfflineParam.bDoGain = false;
            mPrevOfflineParam.bDoPreOffset = false;

            return ResetImageSize(mPrevOfflineParam.nImgWidth, mPrevOfflineParam.nImgHeight);
        }

        //设置锁定阵列板的尺寸
        public int ResetImageSize(int width, int height)
        {
            mPrevOfflineParam.nImgWidth = width;
            mPrevOfflineParam.nImgHeight = height;

            IntPtr p = IntPtr.Zero;
            using (MemLock handle = new MemLock(p))
            {
                IntPtr ptr = handle.Addr();

                // The address obtained from a zero IntPtr is passed in, and on success
                // handle.TargetAddr becomes the new instance.
                int hr = PostProcess.InitializeOfflineCorrection(ref mPrevOfflineParam, ptr);

                // On failure, the previous instance pointer stays in use; on success the previous
                // instance is released first.
                if (hr == 0)
                {
                    if (this.mInstancePtr != IntPtr.Zero)
                        PostProcess.UninitializeOfflineCorrection(this.mInstancePtr);
                    this.mInstancePtr = handle.TargetAddr;
                }

                return hr;
            }
        }

        //检查开关/系数/阵列参数是否改变
        public bool IsStateChanged(ref OfflineCorrectionInfo newCoeff)
        {
            // Compares the three correction switches, the image size and nFpdProdNo; any
            // difference means SetCorrectionOption is needed.
            if (newCoeff.bDoDefect != mPrevOfflineParam.bDoDefect ||
                newCoeff.bDoGain != mPrevOfflineParam.bDoGain ||
                newCoeff.bDoPreOffset != mPrevOfflineParam.bDoPreOffset ||
                newCoeff.nImgWidth != mPrevOfflineParam.nImgWidth ||
                newCoeff.nImgHeight != mPrevOfflineParam.nImgHeight ||
                newCoeff.nFpdProdNo != mPrevOfflineParam.nFpdProdNo)
            {
                return true;
            }

            return false;
        }

        private void DoCorrection(byte[] imgData)
        {
            // Corrects the frame in place through the current instance; the last three arguments
            // are passed as empty.
            using (MemLock handle = new MemLock(imgData))
            {
                //后续扩展 背场
                PostProcess.ApplyOfflineCorrection(this.mInstancePtr, handle.Addr(), IntPtr.Zero, 0, 0);
            }
        }

        public override void Process(byte[] data, int frameIndex)
        {
            // frameIndex is not used, and the frame is not passed on to a decorated component.
            DoCorrection(data);
        }

        /// <summary>
        /// The pointer is set to zero after release, so a second Dispose does nothing; the
        /// decorated chain is not disposed.
        /// </summary>
        public override void Dispose()
        {
            if (mInstancePtr != IntPtr.Zero)
            {
                PostProcess.UninitializeOfflineCorrection(this.mInstancePtr);
                mInstancePtr = IntPtr.Zero;
            }
        }
    }

}
