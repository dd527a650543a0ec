/*
 * A floating control bar for a CinePlayerCtrl. It turns button presses into player events and
 * shows the controller's progress, speed and goto-frame text through bindings. The window is owned
 * by the application's main window and shows itself as soon as it is built. A five-second
 * DispatcherTimer hides it unless the mouse is over it: entering stops the timer and leaving
 * restarts it. Step and goto actions put the play toggle back to its unchecked "Play" look,
 * because those events move the controller out of automatic playback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;


namespace Cinema
{
    /// <summary>
    /// CinePlayerBar.xaml 的交互逻辑
    /// </summary>
    public partial class CinePlayerBar : Window
    {
        /// <summary>
        /// Target of every button command; replaced by SetControlSource without touching
        /// DataContext.
        /// </summary>
        private CinePlayerCtrl mPlayerCtrl;
        private System.Windows.Threading.DispatcherTimer mTimer;
        public CinePlayerBar(CinePlayerCtrl control)
        {
            this.mPlayerCtrl = control;
            InitializeComponent();
            ShowInTaskbar = false;
            this.Owner = Application.Current.MainWindow;

            mTimer = new System.Windows.Threading.DispatcherTimer();
            mTimer.Interval = TimeSpan.FromSeconds(5);
            // Each tick hides the window and stops the timer, so the bar disappears five seconds
            // after the last Show or mouse leave.
            mTimer.Tick += new EventHandler(Hide);
            mTimer.Start();

            base.Show();

            // These bindings have no explicit source, so they resolve against the DataContext
            // assigned below. TextBox.Text binds two-way by default and pushes typed text into
            // GotoFrame when the box loses focus.
            xPlayProgress.SetBinding(Label.ContentProperty, new Binding("PlayProgress"));
            xPlaySpeed.SetBinding(Label.ContentProperty, new Binding("PlaySpeed"));
            xFrameId.SetBinding(TextBox.TextProperty, new Binding("GotoFrame"));


            this.DataContext = control;
        }
        /// <summary>
        /// Hides Window.Show rather than overriding it, so a call made through a plain Window
        /// reference shows the bar without restarting the auto-hide timer.
        /// </summary>
        public new void Show()
        {
            base.Show();
            mTimer.Start();
        }
        public void Hide(object sender, EventArgs e)
        {
            base.Hide();
            mTimer.Stop();
        }
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            mTimer.Stop();
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            mTimer.Start();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Only the command target changes; DataContext, and therefore the bound labels, stay on
        /// the control given to the constructor.
        /// </summary>
        public void SetControlSource(CinePlayerCtrl control)
        {
            this.mPlayerCtrl = control;
        }
        private void PlayBtn_Checked(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.ToggleButton btn = sender as System.Windows.Controls.Primitives.ToggleButton;
            // The ! is lifted over bool? before ?? applies: checked gives false (Start), unchecked
            // gives true (Stop), and null gives null then false, which also sends Start.
            if (!btn.IsChecked ?? false)
            {
                mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_Stop);
                btn.Content = "Play";
            }
            else
            {
                mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_Start);
                btn.Content = "Stop";
            }
        }
        private void ResumePlayButtonState()
        {
            // Acts only while the toggle shows playing, so an already-stopped button is left as
            // is.
            if (PlayBtn.IsChecked ?? false)
            {
                PlayBtn.Content = "Play";
                PlayBtn.IsChecked = false;
            }
        }
        private void StepBackwardBtn_Click(object sender, RoutedEventArgs e)
        {
            mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_StepBackward);
            ResumePlayButtonState();
        }

        private void StepForwardBtn_Click(object sender, RoutedEventArgs e)
        {
            mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_StepForward);
            ResumePlayButtonState();
        }

        private void BackwardBtn_Click(object sender, RoutedEventArgs e)
        {
            mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_SlowPlay);
        }

        private void ForwardBtn_Click(object sender, RoutedEventArgs e)
        {
            mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_FastPlay);
        }

        private void GotoBtn_Click(object sender, RoutedEventArgs e)
        {
            mPlayerCtrl.HandleEvent(Enum_PlayerEvent.Player_Goto);
            ResumePlayButtonState();
        }
    }
}
