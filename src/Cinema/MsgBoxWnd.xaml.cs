/*
 * Progress and message window, owned by the application's main window and kept off the taskbar.
 * SetMessage replaces its text and must run on the UI thread.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cinema
{
	/// <summary>
	/// MsgBoxWnd.xaml 的交互逻辑
	/// </summary>
	public partial class MsgBoxWnd : Window
	{
		public enum ResultCode
		{
			Failed = 0,
			Succeed = 1,
		}
		public ResultCode Result
		{
			get;
			set;
		}

		public MsgBoxWnd(string title)
		{
			InitializeComponent();
			ShowInTaskbar = false;
			Owner = Application.Current.MainWindow;
			this._Title.Content = title;
		}

		public void SetMessage(string msg)
		{
			_Msg.Text = msg;
		}
	}
}
