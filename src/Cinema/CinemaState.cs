/*
 * A three-state machine behind CinePlayerCtrl: off, manual stepping, and automatic playback. Each
 * state maps player events to controller calls and asks the controller to swap states; the
 * controller runs the old state's OnExit. Off and Manual both enter Auto on Start and perform step
 * or goto actions directly, and Off moves to Manual first. Auto advances one frame per tick of its
 * own DispatcherTimer at the controller's frame rate. Only Auto handles Stop, which pauses its
 * timer without leaving the state. For a step or goto, Auto stops its timer, switches to Manual
 * and dispatches the event again so the new state performs it.
 */
using System;

// 播放事件定义,有自动播放状态和手动播放状态
// 手动状态根据实际情况对应各种操作事件
// 状态类实现不同事件的处理方法，及状态切换方法

namespace Cinema
{
    public abstract class CinemaState
    {
        /// <summary>
        /// Every concrete state sets this in its constructor so it can call back into the
        /// controller.
        /// </summary>
        protected CinePlayerCtrl mPlayerCtrl;
        public virtual void OnEvent(Enum_PlayerEvent enm_event)
        {
        }
        public virtual void OnExit()
        {
        }
    }
    public class CinemaStateOff : CinemaState
    {
        public CinemaStateOff(CinePlayerCtrl PlayerCtrl)
        {
            mPlayerCtrl = PlayerCtrl;
        }
        public override void OnEvent(Enum_PlayerEvent enm_event)
        {
            switch (enm_event)
            {
                case Enum_PlayerEvent.Player_Start:
                    {
                        // Constructing the Auto state starts its timer immediately.
                        mPlayerCtrl.ChangeCinemaState(new CinemaStateAuto(mPlayerCtrl));
                        break;
                    }
                // Speed changes while off only alter the controller's rate, which Auto reads when
                // it is later started.
                case Enum_PlayerEvent.Player_SlowPlay:
                    break;
                case Enum_PlayerEvent.Player_FastPlay:
                    break;
                case Enum_PlayerEvent.Player_StepForward:
                    {
                        // The state is switched before stepping, so the following event is already
                        // handled by Manual.
                        mPlayerCtrl.ChangeCinemaState(new CinemaStateManual(mPlayerCtrl));
                        mPlayerCtrl.PlayerForward();
                        break;
                    }
                case Enum_PlayerEvent.Player_StepBackward:
                    {
                        mPlayerCtrl.ChangeCinemaState(new CinemaStateManual(mPlayerCtrl));
                        mPlayerCtrl.PlayerBackward();
                        break;
                    }
                case Enum_PlayerEvent.Player_Goto:
                    {
                        mPlayerCtrl.ChangeCinemaState(new CinemaStateManual(mPlayerCtrl));
                        mPlayerCtrl.PlayerGoto();
                        break;
                    }
                default:
                    break;
            }


        }
    }
    public class CinemaStateManual : CinemaState
    {
        public CinemaStateManual(CinePlayerCtrl PlayerCtrl)
        {
            mPlayerCtrl = PlayerCtrl;
        }
        public override void OnEvent(Enum_PlayerEvent enm_event)
        {
            switch (enm_event)
            {
                // Playback resumes from the current frame, because the controller's read position
                // is kept.
                case Enum_PlayerEvent.Player_Start:
                    {
                        mPlayerCtrl.ChangeCinemaState(new CinemaStateAuto(mPlayerCtrl));

                        break;
                    }

                case Enum_PlayerEvent.Player_StepForward:
                    {
                        mPlayerCtrl.PlayerForward();
                        break;
                    }
                case Enum_PlayerEvent.Player_StepBackward:
                    {
                        mPlayerCtrl.PlayerBackward();
                        break;
                    }
                case Enum_PlayerEvent.Player_Goto:
                    {
                        mPlayerCtrl.PlayerGoto();
                        break;
                    }
                default:
                    break;
            }
        }
    }
    public class CinemaStateAuto : CinemaState
    {

        private System.Windows.Threading.DispatcherTimer mTimer;

        private int mFrameRate;	// 记录帧速

        public CinemaStateAuto(CinePlayerCtrl PlayerCtrl)
        {
            mPlayerCtrl = PlayerCtrl;
            // Taken from the controller at creation; Init sets 20, so the first interval is 50 ms.
            mFrameRate = mPlayerCtrl.FrameRate;
            Play();
        }
        public override void OnEvent(Enum_PlayerEvent enm_event)
        {
            // Refreshed on every event because HandleEvent has already applied slow or fast to the
            // controller's rate.
            mFrameRate = mPlayerCtrl.FrameRate;
            switch (enm_event)
            {
                case Enum_PlayerEvent.Player_Start:
                    {
                        // Start in this state follows a Stop, so a fresh timer is built at the
                        // current rate.
                        Play();
                        break;
                    }
                case Enum_PlayerEvent.Player_Stop:
                    {
                        Stop();
                        break;
                    }
                case Enum_PlayerEvent.Player_SlowPlay:
                    {
                        Slow();
                        break;
                    }
                case Enum_PlayerEvent.Player_FastPlay:
                    {
                        Fast();
                        break;
                    }
                case Enum_PlayerEvent.Player_StepForward:
                    {
                        // The timer is stopped first so no tick advances a frame during the
                        // switch. The event is then sent back through the controller, whose
                        // current state is now Manual, so the step is carried out there.
                        mTimer.Stop();
                        mPlayerCtrl.ChangeCinemaState(new CinemaStateManual(mPlayerCtrl));
                        mPlayerCtrl.HandleEvent(enm_event);
                        break;
                    }
                case Enum_PlayerEvent.Player_StepBackward:
                    {
                        mTimer.Stop();
                        mPlayerCtrl.ChangeCinemaState(new CinemaStateManual(mPlayerCtrl));
                        mPlayerCtrl.HandleEvent(enm_event);
                        break;
                    }
                case Enum_PlayerEvent.Player_Goto:
                    {
                        mTimer.Stop();
                        mPlayerCtrl.ChangeCinemaState(new CinemaStateManual(mPlayerCtrl));
                        mPlayerCtrl.HandleEvent(enm_event);
                        break;
                    }
                default:
                    break;
            }
        }
        public override void OnExit()
        {
            // The timer is unsubscribed and cleared so the null guard in OnPlayCineTimer stops any
            // late tick from reading frames.
            Stop();
            mTimer.Tick -= new EventHandler(OnPlayCineTimer);
            mTimer = null;
        }

        private void Play()
        {
            mTimer = new System.Windows.Threading.DispatcherTimer();
            // Integer division gives the tick period: 20 fps gives 50 ms, 30 fps gives 33 ms, and
            // 1 fps gives 1000 ms.
            mTimer.Interval = TimeSpan.FromMilliseconds(1000 / mFrameRate);
            mTimer.Tick += new EventHandler(OnPlayCineTimer);
            mTimer.Start();
        }
        private void Stop()
        {
            if (mTimer != null)
                mTimer.Stop();
        }
        private void Fast()
        {
            if (mTimer == null)
                return;
            // A paused timer is not retimed; the new rate takes effect when Start builds the next
            // timer.
            if (!mTimer.IsEnabled)
                return;
            mTimer.Interval = TimeSpan.FromMilliseconds(1000 / mFrameRate);
        }
        private void Slow()
        {
            if (mTimer == null)
                return;
            if (!mTimer.IsEnabled)
                return;
            mTimer.Interval = TimeSpan.FromMilliseconds(1000 / mFrameRate);
        }

        /// <summary>
        /// Each enabled tick reads exactly one frame forward through the controller.
        /// </summary>
        private void OnPlayCineTimer(object sender, EventArgs e)
        {

            if (mTimer == null)
                return;
            if (!mTimer.IsEnabled)
                return;
            mPlayerCtrl.PlayerForward();



        }

    }
}
