/*
 * Runs each acquired frame through the registered image processors, the denoise or superposition
 * one and the offline correction one, and caches each result in a cine file by frame index. When a
 * frame index comes back, the cached result is read back instead of processing the frame again.
 * SetDenoiseParams and SetCorrectionOption create their processor on first use and do nothing when
 * nothing has changed. Otherwise they restart the cache, reopen the file for the current frame
 * size, and add or drop the processor depending on its enabled flags. ProcessImage does nothing
 * until IsProcessing is set by InitFileSaver or ResetParams. CloseFileForSave suspends the file,
 * and the next ProcessImage reopens it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iDetector;

namespace IMG.Process
{
    /// <summary>
    /// closed after ResetCineParams, opend after the file is created or reopened, suspend after
    /// CloseFileForSave, which makes the next ProcessImage reopen the file first.
    /// </summary>
    enum FileState
    {
        closed,
        opend,
        suspend
    }
    
    //存储图像处理的系数
    public struct ProcessedCoeff
    {
        public bool enableSuperostion;
        public bool enableReduceNoise;
        public int maxAddFrames;
        public float noiseCoeff;  //噪声系数
        /// <summary>
        /// Path for the processed-frame cache file; null makes InitFileSaver skip file setup and
        /// leave IsProcessing as it was.
        /// </summary>
        public string tempDataPath;
    }

    internal class ProcessImageProxy
    {
        //存储已经处理过的帧
        private Dictionary<int, bool> resultDict = new Dictionary<int, bool>();
        //图像降噪，满帧累加处理的算法类
        DoDenoise DenoiseProcessor;   
        //图像校正的处理类
        DoOfflineCorrection CorrectionProcessor;
        //将处理过的图像存在本地cine文件中
        SaveProcessedImage filesaver;

        //图像处理是否开启的状态
        public bool IsProcessing { get; private set; }
        /// <summary>
        /// Bytes per cached frame: taken from the caller in SetDenoiseParams, otherwise width *
        /// height * 2, e.g. 1024 x 1024 gives 2,097,152.
        /// </summary>
        private int eachFrameSize;
        //记录上一次处理过的帧编号
        int prevFrameIndex;
        FileState fileState;
        /// <summary>
        /// Processors run in the order they were first enabled; AddProcessor keeps each one at most
        /// once.
        /// </summary>
        List<ProcessingImage<byte>> processors;
        //存储处理后图像的文件名称
        private string writefilename;
        public ProcessImageProxy()
        {
            IsProcessing = false;
            // -1 lets the first frame, index 0 after the shift in ProcessImage, pass the
            // prevFrameIndex <= frameIndex check.
            prevFrameIndex = -1;
            processors = new List<ProcessingImage<byte>>();
        }

        #region 图像降噪处理 
        public bool SetDenoiseParams(ref ProcessedCoeff curCoeff,  int framesize)
        {
            if (DenoiseProcessor == null)
            {
                DenoiseProcessor = new DoDenoise();
            }
            // Unchanged coefficients and frame size return true early, so the existing cache and
            // file stay in use.
            if (!DenoiseProcessor.IsStateChanged(ref curCoeff) &&  eachFrameSize == framesize)
            {
                return true;
            }
          
            eachFrameSize = framesize;
            // Results cached under the old settings are dropped and the file is closed before the
            // processor is reinitialised.
            ResetCineParams();
            bool ret = DenoiseProcessor.Init(ref curCoeff, framesize);
            InitFileSaver(curCoeff.tempDataPath);

            // The processor is initialised even when both options are off, but is then taken out
            // of the list so frames skip it.
            if (curCoeff.enableReduceNoise  || curCoeff.enableSuperostion)
            {
                AddProcessor(DenoiseProcessor);
            }
            else
            {
                RemoveProcessor(DenoiseProcessor);
            }
            // Returns the result of DenoiseProcessor.Init, not whether file setup worked.
            return ret;
        }

        /// <summary>
        /// Disposes the processor but leaves it registered in the list.
        /// </summary>
        public void ReleaseDenoiseParams()
        {
            if (DenoiseProcessor != null)
            {
                DenoiseProcessor.Dispose();
            }
        }

        private void AddProcessor(ProcessingImage<byte> processor)
        {
            if (processors.Contains(processor))
            {
                return;
            }
            processors.Add(processor);
        }

        private void RemoveProcessor(ProcessingImage<byte> processor)
        {
            if (processors.Contains(processor))
            {
                processors.Remove(processor);
            }
        }

        #endregion

        /// <summary>
        /// Hands the same buffer to each registered processor in list order; with none registered
        /// the data is left as passed.
        /// </summary>
        public void Process(byte[] data, int frameIndex)
        {
            foreach (var processor in processors)
            {
                processor.Process(data, frameIndex);
            }
        }


        #region 图像校正处理
        public int SetCorrectionOption(OfflineCorrectionInfo param)
        {
            if (CorrectionProcessor == null)
            {
                CorrectionProcessor = new DoOfflineCorrection();
            }
            // Unchanged options return 0 without touching the cache.
            if (!CorrectionProcessor.IsStateChanged(ref param))
            {
                return 0;
            }
            // Two bytes per pixel, e.g. 512 x 512 gives 524,288.
            eachFrameSize = param.nImgHeight * param.nImgWidth * 2;
            if (DenoiseProcessor != null)
            {
                // The denoise processor is resized too, so both processors work on the new frame
                // size.
                DenoiseProcessor.Reset(eachFrameSize);
            }
            ResetCineParams();
            int result = CorrectionProcessor.SetCorrectionOption(param);
            // The default path only matters when no saver exists yet; an existing saver keeps its
            // own path.
            InitFileSaver(SaveProcessedImage.tempDataPath);

            // Registered while any of defect, gain or pre-offset correction is on; with all three
            // off it is removed.
            if (param.bDoDefect || param.bDoGain || param.bDoPreOffset)
            {
                AddProcessor(CorrectionProcessor);
            }
            else
            {
                RemoveProcessor(CorrectionProcessor);
            }
            return result;
        }

        public void ResetCorrectionOption()
        {
            if (CorrectionProcessor != null)
            {
                CorrectionProcessor.ResetCorrection();
            }
        }

        public void ReleaseCorrectionOption()
        {
            if (CorrectionProcessor != null)
            {
                CorrectionProcessor.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Disposes processors but keeps them in the list, idle until they are initialised again,
        /// as ResetParams does; Close also clears the list.
        /// </summary>
        public void Dispose()
        {
            // With nothing registered, IsProcessing is left as it was.
            if (processors.Count == 0)
            {
                return;
            }

            foreach (var processor in processors)
            {
                processor.Dispose();
            }
            IsProcessing = false;
        }

        /// <summary>
        /// 退出的时候调用
        /// </summary>
        public void Close()
        {
            // Unlike Dispose, empties the list, so later frames get no processing until a Set
            // method registers a processor again.
            foreach (var processor in processors)
            {
                processor.Dispose();
            }
            processors.Clear();
        }

        public void ProcessImage(byte[] imgData, int frameIndex)
        {
            if (!IsProcessing)
            {
                return;
            }

            // After CloseFileForSave the same cache file is reopened before use.
            if (fileState == FileState.suspend)
            {
                filesaver.ReCreateFile();
            }
            fileState = FileState.opend;

            //采集帧需要从1开始，这边要求从0开始，否则在加载图像的时候，后面的CineFileHeader中的frameoffsetarray中会溢出。
            frameIndex -= 1;

            if (resultDict.ContainsKey(frameIndex))
            {
                // A frame already processed is not run through the processors again; the cached
                // result is read into imgData over the incoming data.
                filesaver.ReadData(imgData, frameIndex);
            }
            //防止卡的情况下，将之前没处理过的图像继续处理
            else if (prevFrameIndex <= frameIndex)
            {
                // Reached only for uncached frames at or after the previous index, e.g. with
                // prevFrameIndex 5, an uncached frame 3 is passed on unchanged and not stored.
                Process(imgData, frameIndex);
                // Without a saver the frame is processed but not recorded, so it is processed
                // again each time it arrives.
                if (filesaver != null)
                {
                    filesaver.WriteToCineFile(imgData, frameIndex);
                    // Safe from duplicate keys because ContainsKey was checked above; the frame is
                    // marked only after it is written.
                    resultDict.Add(frameIndex, true);
                }
            }
            // Updated for cached reads too, so stepping back to a cached frame lowers the
            // threshold for later frames.
            prevFrameIndex = frameIndex;

        }

        /// <summary>
        /// Null leaves everything as it was. The first non-null name fixes the saver's path; later
        /// calls only recreate the file at the current eachFrameSize.
        /// </summary>
        private void InitFileSaver(string filename)
        {
            if (filename == null)
            {
                return;
            }
            if (filesaver == null)
            {
                writefilename = filename;
                filesaver = new SaveProcessedImage(filename);
         }
            filesaver.CreateFile(eachFrameSize);
            //已经创建过文件了
            fileState = FileState.opend;
            IsProcessing = true;
        }

        /// <summary>
        /// 切换保存图像文件夹的时候，把之前开启的文件关闭。
        /// </summary>
        public void CloseFileForSave()
        {
            if (filesaver != null)
            {
                filesaver.CloseFile();
            }
            // Suspended rather than closed, so ProcessImage knows to reopen the same file.
            fileState = FileState.suspend;
        }

        private void CloseFile()
        {
            if (filesaver != null)
            {
                filesaver.CloseFile();
            }
            // Marks the file closed; only CloseFileForSave sets the state that makes ProcessImage
            // reopen it.
            fileState = FileState.closed;
        }

        /// <summary>
        /// 保存的图像文件大小与采集的图像文件大小可能不同
        /// </summary>
        /// <param name="imgWidth"></param>
        /// <param name="imgHeight"></param>

        public void ResetParams(int imgWidth, int imgHeight)
        {
            // Has no effect while no processor is registered.
            if (processors.Count != 0)
            { 
                // The cache file is made for frames of the new size.
                eachFrameSize = imgWidth * imgHeight * 2;
                if (DenoiseProcessor != null)
                {
                    DenoiseProcessor.Reset(imgWidth * imgHeight * 2);
                }
                if (CorrectionProcessor != null)
                { 
                    CorrectionProcessor.ResetImageSize(imgWidth, imgHeight);
                }
                IsProcessing = true;
                ResetCineParams();
                // Reuses the path recorded by the first InitFileSaver call.
                InitFileSaver(writefilename);
            }
        }

        /// <summary>
        /// Restarts the cache: frame tracking back to -1, no frames marked processed, file closed.
        /// </summary>
        private void ResetCineParams()
        {
            prevFrameIndex = -1;
            resultDict.Clear();
            CloseFile();
        }

    }


}
