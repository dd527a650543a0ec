/*
 * Drives playback of a multi-frame image file and shares one image buffer between its readers and
 * its display timer. Init obtains an IPlayer from PlayerFactory, reads the frame count, and starts
 * a UITimer whose callback drains the queue and sends only the newest frame to DisplayHandle.
 * Navigation enters through HandleEvent, which adjusts the frame rate for slow or fast and then
 * passes the event to the current CinemaState. The state calls back into PlayerForward,
 * PlayerBackward or PlayerGoto, which read into mImg, enqueue it and refresh the bindable progress
 * text. Close switches to the off state before releasing the timer, queue and player.
 */
using iDetector;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Cinema
{
    public class CinePlayerCtrl : INotifyPropertyChanged
    {
        public event Action ResetPlayBar;
        public event PropertyChangedEventHandler PropertyChanged;
        public event PlayerEventHandler OnPlayerEvent;
        public event DisplayImage DisplayHandle;
        public event Action ShowPlayBar;
        public event UpdateTiffAttrDelegate UpdateTiffAttr;


        private CinemaState mCurState;
        private IPlayer mPlayer;
        private TelmeNiaImageData mImg;
        private int mTotalNumber;
        /// <summary>
        /// Stays -1 until the first read assigns the index returned by the player.
        /// </summary>
        private int mFrameIndex = -1;
        private int curFrameRate;
        /// <summary>
        /// Every read enqueues the same mImg instance, so entries are repeated references to one
        /// buffer and only the last one matters to the display timer.
        /// </summary>
        private Queue<TelmeNiaImageData> mImgQueue;
        private UITimer mTimer;


        public int FrameIndex
        {
            get { return this.mFrameIndex; }
        }

        public int FrameRate
        {
            get { return this.curFrameRate; }
        }
        #region
        /// <summary>
        /// Setting the rate through this property also rewrites PlaySpeed, so the bar shows, for
        /// example, "20fps" after Init sets 20.
        /// </summary>
        private int mCurFrameRate
        {
            get { return curFrameRate; }
            set
            {
                this.curFrameRate = value;
                PlaySpeed = curFrameRate.ToString() + "fps";
            }
        }

        private string mPlayProgress;
        public string PlayProgress
        {
            get { return mPlayProgress; }
            set
            {
                mPlayProgress = value;
                PropertyChangedNotify("PlayProgress");
            }
        }

        private string mPlaySpeed;
        public string PlaySpeed
        {
            get { return mPlaySpeed; }
            set
            {
                mPlaySpeed = value;
                PropertyChangedNotify("PlaySpeed");
            }
        }
        private string mGotoFrame;
        public string GotoFrame
        {
            get { return mGotoFrame; }
            set
            {
                mGotoFrame = value;
                PropertyChangedNotify("GotoFrame");
            }
        } 
        #endregion

        public CinePlayerCtrl()
        {
            OnPlayerEvent = new PlayerEventHandler(HandleEvent);
            mCurState = new CinemaStateOff(this);
        }
        private void PropertyChangedNotify(string path)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(path));
            }
        }

        #region
        //attention 需要确保读写线程不会访问同一个图像缓冲区
        //mImgQueue中存储收到的图像数据,阵列队列中存储n帧图像
        //mTimer为定时器,读取队列最后一帧的数据显示

        //mTimer控制每秒数据处理的数量
        //显示图像采用事件绑定机制

        #endregion
        public bool Init(string filePath, int width, int height)
        {
            // A single buffer is reused for every frame read afterwards; PlayerForward,
            // PlayerBackward and PlayerGoto refuse to run once its ImgData is null.
            mImg = new TelmeNiaImageData(width, height, 2);
            mPlayer = PlayerFactory.Create(filePath);
            if (mPlayer == null)
                return false;
            mTotalNumber = mPlayer.InitParas(filePath, width, height);
            // The bindable text is set before the zero-frame check, so a failed Init still leaves
            // "0/0" and 20fps on the bar.
            PlayProgress = "0/" + mTotalNumber.ToString();
            mCurFrameRate = 20;
            GotoFrame = "1";

            // An empty file closes the player and returns false before the queue and timer exist,
            // so later reads do nothing because mTotalNumber is 0.
            if (mTotalNumber == 0)
            {
                mPlayer.Close();
                return false;
            }
            // The bar is requested only for files with two or more frames; a single image is shown
            // without it.
            if (mTotalNumber > 1)
            {
                if (ShowPlayBar != null)
                    ShowPlayBar();
            }
            mImgQueue = new Queue<TelmeNiaImageData>();
            // The callback runs repeatedly on this timer whether or not new frames arrived; an
            // empty queue simply shows nothing.
            mTimer = new UITimer(20, new Action(OnReceiveImageTimer));
            mTimer.Start();
            return true;
        }

        /// <summary>
        /// 回到首帧并重置播放条
        /// </summary>
        public void Reset()
        {
            // Single-frame files and an uninitialised player are skipped.
            if (mTotalNumber < 2)
                return;
            if (mPlayer == null)
                return;
            mPlayer.Reset();
            // Stepping forward after the player reset reads the next frame through the current
            // state. From Off or Auto this also switches to Manual, so playback is left stopped.
            HandleEvent(Enum_PlayerEvent.Player_StepForward);
            if (ResetPlayBar != null)
                ResetPlayBar();
        }

        public void Close()
        {
            // Switching state first runs the old state's OnExit, so an automatic-play timer is
            // stopped before the player it drives is closed.
            ChangeCinemaState(new CinemaStateOff(this));
            if (mTimer != null)
                mTimer.Close();
            if (mImgQueue != null)
                mImgQueue.Clear();
            if (mPlayer != null)
                mPlayer.Close();
            mPlayer = null;
            // Nulling the pixel buffer makes the read methods' guards fail if a late event arrives
            // after Close.
            if (mImg != null)
                mImg.ImgData = null;
        }

        private void OnReceiveImageTimer()
        {
            TelmeNiaImageData img = null;
            // Frames queued since the last tick are all discarded except the newest one, so
            // display never falls behind reading.
            while (mImgQueue.Count > 0)
            {
                img = mImgQueue.Dequeue();
            }
            if (img != null)
                DisplayHandle(img.ImgData, img.nWidth, img.nHeight);
            // With a one-frame file the timer closes itself on its first tick.
            if (1 == mTotalNumber)
            {
                if (mTimer != null)
                    mTimer.Close();
            }
        }

        public void HandleEvent(Enum_PlayerEvent enm_event)
        {
            switch (enm_event)
            {
                // The rate is changed before the state sees the event, so CinemaStateAuto reads
                // the new FrameRate when it handles it.
                case Enum_PlayerEvent.Player_SlowPlay:
                    {
                        Slow();
                        mCurState.OnEvent(enm_event);
                        break;
                    }
                case Enum_PlayerEvent.Player_FastPlay:
                    {
                        Fast();
                        mCurState.OnEvent(enm_event);
                        break;
                    }
                // These events go to the state unchanged; which of them do anything depends on the
                // current state.
                case Enum_PlayerEvent.Player_Start:
                case Enum_PlayerEvent.Player_Stop:
                case Enum_PlayerEvent.Player_StepForward:
                case Enum_PlayerEvent.Player_StepBackward:
                case Enum_PlayerEvent.Player_Goto:
                    {
                        mCurState.OnEvent(enm_event);
                        break;
                    }
                default:
                    break;

            }
        }
        private void Fast()
        {
            // The step moves up by 5 and snaps down to a multiple of 5, capped at 30: 20 becomes
            // 25, 1 becomes 6 and then 5.
            this.mCurFrameRate += 5;
            this.mCurFrameRate = mCurFrameRate / 5 * 5;
            if (mCurFrameRate > 30)
                this.mCurFrameRate = 30;
        }
        private void Slow()
        {
            // Integer division truncates toward zero, and anything below 1 is clamped: 5 gives 0
            // and then 1, 1 gives -4, then 0, then 1.
            this.mCurFrameRate -= 5;
            this.mCurFrameRate = mCurFrameRate / 5 * 5;
            if (mCurFrameRate < 1)
                this.mCurFrameRate = 1;
        }

        protected internal void ChangeCinemaState(CinemaState newState)
        {
            // A null new state is ignored. The old state's OnExit runs after the new state's
            // constructor, so a new Auto state's timer is already running at that point.
            if (mCurState != null && newState != null)
            {
                mCurState.OnExit();
                mCurState = newState;
            }
        }


        public void PlayerForward()
        {
            if (mTotalNumber > 0 && mImg != null && mImg.ImgData != null)
            {
                // The player fills mImg in place and returns the frame number shown in the
                // progress text, such as "7/120".
                mFrameIndex = mPlayer.ReadNextImage(ref mImg);
                mImgQueue.Enqueue(mImg);
                UpdateProperty(ref mImg);
                // A one-frame file closes the player right after its only read and skips the
                // progress update.
                if (mTotalNumber == 1)
                {
                    mPlayer.Close();
                    return;
                }
                PlayProgress = mFrameIndex.ToString() + "/" + mTotalNumber.ToString();
            }
        }
        public void PlayerBackward()
        {
            if (mTotalNumber > 0 && mImg != null && mImg.ImgData != null)
            {
                mFrameIndex = mPlayer.ReadPrevImage(ref mImg);
                mImgQueue.Enqueue(mImg);
                UpdateProperty(ref mImg);
                PlayProgress = mFrameIndex.ToString() + "/" + mTotalNumber.ToString();
            }
        }
        public void PlayerGoto()
        {
            if (mTotalNumber > 0 && mImg != null && mImg.ImgData != null)
            {
                int index = 0;
                try
                {
                    // Text that does not parse leaves index at 0, which the clamp below turns into
                    // frame 1.
                    index = System.Convert.ToInt32(GotoFrame);
                }
                catch (Exception)
                {
                }
                // Out-of-range input is clamped and written back to the text box, e.g. "500" with
                // 120 frames becomes "120".
                if (index < 1)
                {
                    index = 1;
                    GotoFrame = index.ToString();
                }
                else if (index > mTotalNumber)
                {
                    index = mTotalNumber;
                    GotoFrame = index.ToString();
                }
                // The player takes a zero-based position, so frame 1 is requested as 0. The index
                // it returns then replaces the typed text.
                mFrameIndex = mPlayer.ReadSpecifiedImage(index - 1, ref mImg);
                mImgQueue.Enqueue(mImg);
                UpdateProperty(ref mImg);
                if (mTotalNumber == 1)
                {
                    mPlayer.Close();
                    return;
                }
                GotoFrame = mFrameIndex.ToString();
                PlayProgress = mFrameIndex.ToString() + "/" + mTotalNumber.ToString();
            }
        }
        private void UpdateProperty(ref TelmeNiaImageData image)
        {
            // TIFF attributes are raised only when the player's runtime type name matches and a
            // handler is attached.
            if (mPlayer.GetType().Name.Equals("TIFCinePlayer") && UpdateTiffAttr != null)
            {
                UpdateTiffAttr(ref image);
            }
        }
    }
}
