/*
 * Playback toolbar for a CinePlayerCtrl. Its buttons forward play, stop, step, speed and goto
 * events to the controller's HandleEvent, and its labels and frame box are bound to the
 * controller's progress, speed and goto-frame properties. The bar appears only after Start enables
 * it, and its timer hides it again unless the mouse is over it. Close disables it, resets the play
 * button and unsubscribes from the controller. The controller's ResetPlayBar event returns a
 * checked play button to its Play state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using iDetector;

namespace Cinema
{
    /// <summary>
    /// PlayerBar.xaml 的交互逻辑
    /// </summary>
    public partial class PlayerBar : UserControl
    {
		private CinePlayerCtrl mPlayerCtrl;
        /// <summary>
        /// Auto-hide timer. Show starts it, and when it elapses Hide collapses the bar.
        /// </summary>
        private UITimer mTimer = null;

		/// <summary>
		/// Gate for Show. It is false until Start or EnalbeVisibilityChange(true), so until then
		/// Show does nothing.
		/// </summary>
		private Boolean EnableVisibility = false;

        public Boolean PlaySpeedVisibility
        {
            get
            {
                return xPlaySpeed.Visibility == Visibility.Visible; 
            }
            set
            {
                // Collapsed rather than Hidden, so the speed label takes no layout space when it
                // is off.
                xPlaySpeed.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

		public PlayerBar()
		{
			InitializeComponent();
			mTimer = new UITimer(5000, Hide);
            this.Visibility = Visibility.Collapsed;
		}

		public void SetDataContext(CinePlayerCtrl control)
		{
            mPlayerCtrl = control;
            if (mPlayerCtrl != null)
            {
                // Close removes this same subscription through mPlayerCtrl, so the handler is
                // detached when the bar closes.
                mPlayerCtrl.ResetPlayBar += ResumePlayButtonState;
            }

			Binding binding_Progress = new Binding("PlayProgress");
			xPlayProgress.SetBinding(Label.ContentProperty, binding_Progress);

			Binding binding_Speed = new Binding("PlaySpeed");
			xPlaySpeed.SetBinding(Label.ContentProperty, binding_Speed);

			Binding binding_Goto = new Binding("GotoFrame");
			xFrameId.SetBinding(TextBox.TextProperty, binding_Goto);
            // The bindings above name no source of their own, so they resolve against this
            // DataContext, which is the controller.
            this.DataContext = control;
		}

        public void Show()
        {
            if (!EnableVisibility) return;
            this.Visibility = Visibility.Visible;
            mTimer.Start();
        }

        public void Hide()
        {
            this.Visibility = Visibility.Collapsed;
            mTimer.Stop();
        }

		public void EnalbeVisibilityChange(Boolean enable)
		{
			EnableVisibility = enable;
		}

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            // Stopping the timer keeps the bar visible while the pointer is over it. OnMouseLeave
            // restarts the countdown.
            mTimer.Stop();
            base.OnMouseEnter(e);
        }

		public void Start()
		{
			EnableVisibility = true;
			Show();
		}

		public void Close()
		{
			ResumeState();
			EnableVisibility = false;
			Hide();
			// Closes the auto-hide timer, so Start must not be called again on this bar after
			// Close.
			mTimer.Close();

			if (mPlayerCtrl != null)
				mPlayerCtrl.ResetPlayBar -= ResumePlayButtonState;
		}
        private void ResumeState()
        {
            PlayBtn.IsChecked = false;
            PlayBtn.Content = "Play";
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            mTimer.Start();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// 发送事件至 CinePlayerCtrl-->HandleEvent
        /// </summary>
        private void PlayBtn_Checked(object sender, RoutedEventArgs e)
        {
			var toggleBtn = sender as System.Windows.Controls.Primitives.ToggleButton;
			// A false state sends Stop. True, or an indeterminate null, sends Start. The label
			// then names the next action.
			if (toggleBtn.IsChecked == false && toggleBtn.IsChecked != null)
			{
				mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_Stop);
				toggleBtn.Content = "Play";
			}
			else
			{
				mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_Start);
				toggleBtn.Content = "Stop";
			}
        }

		private void ResumePlayButtonState()
		{
			// Acts only when the button is checked. It resets the label and check state without
			// sending Stop to the controller.
			if (PlayBtn.IsChecked == true && PlayBtn.IsChecked != null)
			{
				PlayBtn.Content = "Play";
				PlayBtn.IsChecked = false;
			}
		}

        /// <summary>
        /// 发送事件至 CinePlayerCtrl-->HandleEvent
        /// </summary>
        private void StepBackwardBtn_Click(object sender, RoutedEventArgs e)
        {
            mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_StepBackward);
			// After a step the play button returns to Play. The fast and slow play buttons leave
			// it as it is.
			ResumePlayButtonState();
        }

        /// <summary>
        /// 发送事件至 CinePlayerCtrl-->HandleEvent
        /// </summary>
        private void StepForwardBtn_Click(object sender, RoutedEventArgs e)
        {
            mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_StepForward);
			ResumePlayButtonState();
        }

        /// <summary>
        /// 发送事件至 CinePlayerCtrl-->HandleEvent
        /// </summary>
        private void BackwardBtn_Click(object sender, RoutedEventArgs e)
        {
            mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_SlowPlay);
        }

        /// <summary>
        /// 发送事件至 CinePlayerCtrl-->HandleEvent
        /// </summary>
        private void ForwardBtn_Click(object sender, RoutedEventArgs e)
        {
            mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_FastPlay);
        }

        /// <summary>
        /// 发送事件至 CinePlayerCtrl-->HandleEvent
        /// </summary>
        private void GotoBtn_Click(object sender, RoutedEventArgs e)
        {
            mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_Goto);
			ResumePlayButtonState();
        }
    }
}
