using System;
using System.Windows;

namespace iDetector
{
	/// <summary>
	/// ROIWnd.xaml 的交互逻辑
	/// </summary>
	public partial class ROIWnd : Window
	{
		ROIAlgorithm algorithm;
        // The last queued statistics update; each new one runs after it.
        System.Threading.Tasks.Task mLastUpdate = System.Threading.Tasks.Task.CompletedTask;

        public ROIResult RoiResult { get { return algorithm.RoiResult; } }

		public ROIWnd()
		{
			this.InitializeComponent();

			ShowInTaskbar = false;
            Owner = Application.Current.MainWindow;


            algorithm = new ROIAlgorithm();
		}

        //for roi window
        public void SetAreaAvgSvSnr(UInt16[] Gray16ImageData, Point srcStartPos, Point srcEndPos, int nWidth)
        {
            // Statistics are computed on a worker thread so large regions do not block the UI;
            // results are marshalled back through the Dispatcher. Updates run one after another
            // in call order, so they never mix and the newest one is shown last.
            mLastUpdate = mLastUpdate.ContinueWith(delegate
            {
                algorithm.SetAreaAvgSvSnr(Gray16ImageData, srcStartPos, srcEndPos, nWidth);
                UpdateWindowInfo();
            });

 
        }

        /// <summary>
        /// 在界面线程中刷新ROI计算结果
        /// </summary>
        private void UpdateWindowInfo()
        {
            // Invoke blocks the worker until the labels are updated on the UI thread.
            this.Dispatcher.Invoke(new Action(delegate()
            {
                AVGValue.Content = algorithm.RoiResult.AVGValue;
                SVValue.Content = algorithm.RoiResult.SVValue;
                SNRValue.Content = algorithm.RoiResult.SNRValue;
                StartPos.Content = algorithm.RoiResult.StartPos;
                EndPos.Content = algorithm.RoiResult.EndPos;
                ROIWidth.Content = algorithm.RoiResult.ROIWidth;
                ROIHeight.Content = algorithm.RoiResult.ROIHeight;
            }));
            
        }

        //for roi window
        public void ResetAvgSvSnrValue(UInt16[] Gray16ImageData, int nWidth)
        {
            mLastUpdate = mLastUpdate.ContinueWith(delegate
            {
                algorithm.ResetAvgSvSnrValue(Gray16ImageData, nWidth);
                UpdateWindowInfo();
            });
        }

        public void Clear()
        {
            // RoiResult returns a reference to the stored struct, so this clears the stored
            // result as well as the labels.
            algorithm.RoiResult.Clear();

            AVGValue.Content = "0";
            SVValue.Content = "0";
            SNRValue.Content = "0";
            StartPos.Content = "(0, 0)";
            EndPos.Content = "(0, 0)";
            ROIWidth.Content = 0;
            ROIHeight.Content = 0;
        }


	}
}
