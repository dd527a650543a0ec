/*
 * Saves cine frames from either a live frame buffer or a source file read through a player. It
 * writes them into one file through a saver chosen from the destination path, or into one numbered
 * file per frame. The caller first sets up the source: SetMultiDataSource for live data, or
 * SaveToTiff or SaveToRaw for a file, which also pick the reader. StartSave then shows a modal
 * progress window and runs the save on a worker thread. The worker writes the inclusive range held
 * in mRangePara, publishes a progress string that a timer copies to the window, and closes the
 * window at the end, which lets StartSave return.
 */
using BitMiracle.LibTiff.Classic;
using iDetector;
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows.Threading;


namespace Cinema
{
    class CineSaveCtrl
    {
        private string mDstPath;
        private string mSrcPath;
        /// <summary>
        /// Live frame source. When it is null, frames come from mReader instead, and every save
        /// routine branches on this.
        /// </summary>
        private CineBuffer mSrcParams;
        private ISave mCineSave;
        //对应另存为的功能
        private IPlayer mReader;
        private Thread mSaveThread;
        /// <summary>
        /// Frame range to save, with start and end both inclusive. A negative start counts as 0,
        /// and an end at or past the frame count is clamped to it.
        /// </summary>
        private StoreFileParams mRangePara;
        /// <summary>
        /// Progress window shown modally by StartSave. The worker thread reaches it only through
        /// its Dispatcher.
        /// </summary>
        private MsgBoxWnd mMsgBox;
        private Boolean mSaveToOneFile;
        //用于保存为其他格式文件
        private TelmeNiaImageData image;
        /// <summary>
        /// Frame count returned by the reader's InitParas. It bounds the ranges on the reader
        /// paths.
        /// </summary>
        private int totalFrameNumber;
        /// <summary>
        /// Fires OnUpdateProgress during a save. It is created for each save and closed on both
        /// success and failure.
        /// </summary>
        private MMTimer mTimer;
        //为了线程安全，保存进度，由MMTimer定时刷新到UI
        private string mCurProgress;

        public CineSaveCtrl(string saveFilePath, bool saveToOneFile = true)
        {
            mSaveToOneFile = saveToOneFile;
            mDstPath = saveFilePath;
            // The saver type follows from the destination path. If the factory gives null,
            // StartSave later returns Invalid_FileType.
            mCineSave = SaverFactory.Create(saveFilePath);
            // By default the range runs past any frame count, so without SetMultiDataSource the
            // whole source is saved from frame 0.
            mRangePara.endIndex = int.MaxValue;
        }

        //动态数据源，从实时视频保存
        public void SetMultiDataSource(string CineSrcPath,
                                        StoreFileParams para,
                                        CineBuffer ParamsBuf)
        {
            // Only stores the settings. Reading starts later, when the save runs on the worker
            // thread.
            mSrcPath = CineSrcPath;
            mSrcParams = ParamsBuf;
            mRangePara = para;
        }

        public save_error StartSave()
        {
            // Checked before any window or thread is created, so an unusable destination type
            // fails without showing UI.
            if (mCineSave == null)
            {
                Log.Instance().Write("Saver is null!");

                return save_error.Invalid_FileType;
            }
            mMsgBox = new MsgBoxWnd("Save Progress");
            mMsgBox.SetMessage("Start to save : " + mDstPath);
            //UGUI线程负责创建保存的线程且启动，线程安全问题
            mSaveThread = new Thread(() =>
            {
                SaveImageThread();
            }
            );
            // The worker starts before ShowDialog because ShowDialog blocks this thread until the
            // worker closes the window through its Dispatcher.
            mSaveThread.Start();
            mMsgBox.ShowDialog();
            // OK only means the save ran and the window has closed. A failure during the save is
            // shown in the window and written to the log, not returned here.
            return save_error.OK;
        }

        public void SaveToTiff(string srcPath, int imgWidth, int imgHeight)
        {
            // Takes the text after the last dot as the extension. A path without a dot yields the
            // whole path. An extension that matches no case returns without saving or reporting
            // anything.
            string srcExtName = srcPath.Substring(srcPath.LastIndexOf(".") + 1,
                                                  srcPath.Length - srcPath.LastIndexOf(".") - 1);
            if (srcExtName.ToLower().Equals("raw"))
            {
                mReader = new RAWCinePlayer();
            }
            else if (srcExtName.ToLower().Equals("dcm"))
            {
                mReader = new DCMCinePlayer();
            }
            else if (srcExtName.ToLower().Equals("cin"))
            {
                mReader = new CINCinePlayer();
            }
            else
            {
                return;
            }

            // Two bytes per pixel, matching the 16 bits per sample declared below.
            image = new TelmeNiaImageData(imgWidth, imgHeight, 2);
            // The TIFF tags of width, height and bits (256, 257 and 258) carry width, height and the
            // value 16 as integer parameters written with each frame.
            image.Params = new TelmeNiaVariantMapItem[3];
            image.Params[0] = new TelmeNiaVariantMapItem() { nMapKey = (int)TiffTag.IMAGEWIDTH };
            image.Params[0].varMapVal.vt = TELMENIA_VAR_TYPE.TELMENIA_VAR_INT;
            image.Params[0].varMapVal.val.nVal = imgWidth;

            image.Params[1] = new TelmeNiaVariantMapItem() { nMapKey = (int)TiffTag.IMAGELENGTH };
            image.Params[1].varMapVal.vt = TELMENIA_VAR_TYPE.TELMENIA_VAR_INT;
            image.Params[1].varMapVal.val.nVal = imgHeight;

            image.Params[2] = new TelmeNiaVariantMapItem() { nMapKey = (int)TiffTag.BITSPERSAMPLE };
            image.Params[2].varMapVal.vt = TELMENIA_VAR_TYPE.TELMENIA_VAR_INT;
            image.Params[2].varMapVal.val.nVal = 16;
            // Opens the source and returns its frame count. Zero means nothing can be read, so the
            // reader is closed without starting a save.
            totalFrameNumber = mReader.InitParas(srcPath, imgWidth, imgHeight);
            if (totalFrameNumber == 0)
            {
                mReader.Close();
                return;
            }
            // A null buffer makes DoSave use the file reader path instead of live data. StartSave
            // returns when the save has ended, and the reader is closed then.
            mSrcParams = null;
            StartSave();
            mReader.Close();
        }

        private void DoSaveAsOtherFormatFile()
        {
            int startIndex = Math.Max(0, mRangePara.startIndex);
            // The end index is inclusive, as on the live path, so 1 is added unless it reaches the
            // frame count. For example, a start of 2 and an end of 4 saves frames 2, 3 and 4.
            int endIndex = mRangePara.endIndex >= totalFrameNumber ? totalFrameNumber
                                                                   : (mRangePara.endIndex + 1);
            // The reader is sequential, so frames before the start are read and discarded to reach
            // it. With a start of 3, frames 0 to 2 are skipped.
            for (int i = 0; i < startIndex; i++)
            {
                mReader.ReadNextImage(ref image);
            }
            for (int i = startIndex; i < endIndex; i++) { 
                // This is written from the worker thread and only read by the timer callback. The
                // shown count and total are within the range, not the source.
                mCurProgress = string.Format("Saving image to {0}:{1}/{2}",mDstPath,i-startIndex,endIndex-startIndex);
                mReader.ReadNextImage(ref image);
                try
                {
                    mCineSave.DoSave(ref image);
                }
                catch {
                    // The first failed write ends the save, and SaveImage shows and logs the error.
                    throw;
                }
            }
        }

        /// <summary>
        /// Same flow as SaveToTiff with a different set of accepted sources. No TIFF tag parameters
        /// are attached to the frame buffer.
        /// </summary>
        public void SaveToRaw(string srcPath, int imgWidth, int imgHeight)
        {
            string srcExtName = srcPath.Substring(srcPath.LastIndexOf(".") + 1,
                                                  srcPath.Length - srcPath.LastIndexOf(".") - 1);
            if (srcExtName.ToLower().Equals("cin"))
            {
                mReader = new CINCinePlayer();
            }
            else if (srcExtName.ToLower().Equals("tif"))
            {
                mReader = new TIFCinePlayer();
            }
            else if (srcExtName.ToLower().Equals("dcm"))
            {
                mReader = new DCMCinePlayer();
            }
            else
            {
                return;
            }

            image = new TelmeNiaImageData(imgWidth, imgHeight, 2);
            totalFrameNumber = mReader.InitParas(srcPath, imgWidth, imgHeight);
            if (totalFrameNumber == 0)
            {
                mReader.Close();
                return;
            }

            mSrcParams = null;
            StartSave();
            mReader.Close();
        }

        private void SaveImageThread()
        {
            // Runs on the worker thread. The constructor's saveToOneFile flag picks between one
            // saver-managed file and one file per frame.
            if (mSaveToOneFile)
            {
                SaveImage();
            }
            else
            {
                
                SaveToMultiFile();
            }
        }

        private void SaveImage()
        {
            try
            {
                // The saver is opened before the live buffer starts reading. Both are stopped
                // together in StopSave, on success and on failure.
                mCineSave.StartSave(mDstPath);
                if (mSrcParams != null)
                {
                    mSrcParams.StartRead(mSrcPath);
                }
                //定时刷新进度信息
                mTimer = new MMTimer(30, () => { OnUpdateProgress(); });
                // Timer period is 30. Each tick pushes the latest mCurProgress to the window.
                mTimer.Start();
                DoSave();
                StopSave();
                //进度刷新定时器不能及时关闭,若关闭，保存的时候，界面看不到进度信息，导致新手用户误认为卡死或保存失败而退出
                mTimer.Close();
                // Closing the window ends ShowDialog in StartSave, so StartSave returns only after
                // the frames are written and the saver is stopped.
                mMsgBox.Dispatcher.Invoke(new Action(() =>
                {
                    mMsgBox.Close();
                }));
            }
            catch (Exception ex)
            {
                // Stops the source and the saver after a failure too, so both are released.
                StopSave();
                // The timer may not exist yet if the failure came before it was created.
                if (mTimer != null)
                {
                    mTimer.Close();
                }
                // BeginInvoke queues the message without waiting for the UI thread. DelayTimer
                // then keeps the window open for 2000 before closing it, so the error can be read.
                this.mMsgBox.Dispatcher.BeginInvoke(new Action(() =>
                {
					mMsgBox.SetMessage(ex.Message);
                }));
                Log.Instance().Write("SaveCine failed! {0}", ex.Message);
                new DelayTimer(2000, () =>
                {
                    mMsgBox.Dispatcher.Invoke(new Action(() =>
                    {
                        mMsgBox.Close();
                    }));
                }).Start();
            }
        }

		private void OnUpdateProgress()
        {
            // Invoke makes each timer tick wait until the UI thread has set the text.
            mMsgBox.Dispatcher.Invoke(new Action(() =>
            {
                if (mMsgBox != null)
                {
                    mMsgBox.SetMessage(mCurProgress);
                }
            }));
        }

        /// <summary>
        /// Public, and also called from the worker after success or failure. It stops the live
        /// buffer first and then the saver. On the reader path it only stops the saver.
        /// </summary>
        public void StopSave()
        {
            if (mSrcParams != null)
            {
                mSrcParams.StopRead();
            }
            mCineSave.StopSave();
        }

        private void DoSave()
        {
            if (mSrcParams != null)
            {
                TelmeNiaImageData image = new TelmeNiaImageData(mSrcParams.ImgWidth, mSrcParams.ImgHeight, 2);

                uint frameCount = (uint)mSrcParams.FrameCount;
                // Caps the frame count so one output file stays under the saver's maximum size.
                // Each frame takes width*height*2 bytes plus the saver's header, and two frames
                // are held back. For example, a maximum of 1,000,000 with 100x100 frames and a
                // 1,000-byte header gives 1,000,000/21,000 = 47, so at most 45 frames are saved.
                uint maxCount = (uint)(mCineSave.GetMaxFileSize() / (ulong)(mSrcParams.ImgWidth * mSrcParams.ImgHeight * 2 + mCineSave.ImageHeaderSize()) - 2);
                frameCount = Math.Min(frameCount, maxCount);
                int startIndex = (mRangePara.startIndex < 0) ? 0 : mRangePara.startIndex;
                // Same inclusive end as the reader path, but clamped to the capped count instead
                // of the source's count.
                int endIndex = mRangePara.endIndex >= frameCount ? (int)frameCount 
                                                                 : (mRangePara.endIndex + 1);
                for (int i = startIndex; i < endIndex; i++)
                {
                    // Unlike the reader path, this progress shows the absolute frame index over
                    // the capped frame count.
                    mCurProgress = "Saving image to " + mDstPath + ": " + i.ToString() + "/" + frameCount.ToString();

                    // The live buffer is read by index, so frames before the start are never read.
                    mSrcParams.ReadData(ref image, i);
                    try
                    {
                        mCineSave.DoSave(ref image);
                    }
                    catch 
                    {
                        // A failed write stops the save. The data written so far is still
                        // finalized by StopSave, and SaveImage shows and logs the error.
                        throw;
                    }
                }
            }
            else
            {
                DoSaveAsOtherFormatFile();
            }
        }

        //保存为多个文件
        private  void SaveToMultiFile()
        {
            try
            {
                // Unlike SaveImage, the saver's StartSave is not called here, because FileSave
                // writes each frame to its own file. StopSave still calls the saver's StopSave
                // afterwards.
                if (mSrcParams != null){
                    mSrcParams.StartRead(mSrcPath);
                }
                //定时刷新进度信息
                mTimer = new MMTimer(30, () => { OnUpdateProgress(); });
                mTimer.Start();
                DoSaveMultiFile();
                StopSave();
                //进度刷新定时器不能及时关闭,若关闭，保存的时候，界面看不到进度信息，导致新手用户误认为卡死或保存失败而退出
                mTimer.Close();
                mMsgBox.Dispatcher.Invoke(new Action(() =>
                {
                    mMsgBox.Close();
                }));
            }
            catch (Exception ex)
            {
                StopSave();
                if (mTimer != null)
                {
                    mTimer.Close();
                }
                this.mMsgBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    mMsgBox.SetMessage(ex.Message);
                }));
                Log.Instance().Write("SaveCine failed! {0}", ex.Message);
                new DelayTimer(2000, () =>
                {
                    mMsgBox.Dispatcher.Invoke(new Action(() =>
                    {
                        mMsgBox.Close();
                    }));
                }).Start();
            }
        }

        private void DoSaveMultiFile()
        {
            // The destination path without its extension is the stem of every per-frame file name.
            // A path with no dot makes Substring throw, which SaveToMultiFile reports as a failed
            // save.
            string saveDir = mDstPath.Substring(0, mDstPath.LastIndexOf("."));
            string extName;
            
            extName = mDstPath.Substring(mDstPath.LastIndexOf(".") + 1,
                                                  mDstPath.Length - mDstPath.LastIndexOf(".") - 1);
            if (mSrcParams != null)
            {
                TelmeNiaImageData image = new TelmeNiaImageData(mSrcParams.ImgWidth, mSrcParams.ImgHeight, 2);

                uint frameCount = (uint)mSrcParams.FrameCount;
                // Same size cap as the one-file save, taken from the saver chosen for the
                // destination even though FileSave writes the frames.
                uint maxCount = (uint)(mCineSave.GetMaxFileSize() / (ulong)(mSrcParams.ImgWidth * mSrcParams.ImgHeight * 2 + mCineSave.ImageHeaderSize()) - 2);
                frameCount = Math.Min(frameCount, maxCount);
                int startIndex = (mRangePara.startIndex < 0) ? 0 : mRangePara.startIndex;
                int endIndex = mRangePara.endIndex >= frameCount ? (int)frameCount
                                                                 : (mRangePara.endIndex + 1);
                for (int i = startIndex; i < endIndex; i++)
                {
                    mCurProgress = "Saving image to " + mDstPath + ": " + i.ToString() + "/" + frameCount.ToString();

                    mSrcParams.ReadData(ref image, i);
                    try
                    {
                        // Files are numbered from 1: with a destination of clip.tif, frame index 0
                        // goes to clip-1.tif and index 4 to clip-5.tif.
                        FileSave.Save(string.Format("{0}-{2}.{1}", saveDir, extName, i + 1), image);
                    }
                    catch
                    {
                        // A failed file stops the save, and SaveToMultiFile shows and logs the error.
                        throw;
                    }
                }
            }
            else
            {
                // Without a live buffer the reader supplies the frames, over the same range as a
                // conversion to one file.
                int startIndex = Math.Max(0, mRangePara.startIndex);
                int endIndex = mRangePara.endIndex >= totalFrameNumber ? totalFrameNumber
                                                                       : (mRangePara.endIndex + 1);
                // Reads from frame 0 because the reader is sequential. Only frames from the start
                // onward are saved, and they keep their source numbers in the file names.
                for (int i = 0; i < endIndex; i++)
                {
                    mReader.ReadNextImage(ref image);
                    if (i >= startIndex)
                    {
                        mCurProgress = string.Format("Saving image to {0}:{1}/{2}", mDstPath, i - startIndex, endIndex - startIndex);
                        FileSave.Save(string.Format("{0}-{2}.{1}", saveDir, extName, i + 1), image);
                    }
                }
            }
        }

    }
}
