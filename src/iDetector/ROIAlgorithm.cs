/*
 * Computes the mean, sample standard deviation and signal-to-noise ratio in decibels over a
 * rectangle of a 16-bit grey image stored row by row with a given width. Results are kept as
 * formatted strings in an ROIResult. SetAreaAvgSvSnr normalises the two corners into top-left and
 * bottom-right and then computes. ResetAvgSvSnrValue recomputes over the stored rectangle for new
 * pixel data, logging any exception instead of throwing it. RoiResult returns the stored struct by
 * reference, so changes made through it reach the stored result.
 */
using System;
using System.Windows;

namespace iDetector
{
    public struct ROIResult
    {
        public string AVGValue;
        public string SVValue;
        public string SNRValue;
        public string StartPos;
        public string EndPos;
        public string ROIWidth;
        public string ROIHeight;
        /// <summary>
        /// Sets every field to the empty string.
        /// </summary>
        public void Clear()
        {
            AVGValue = "";
            SVValue = "";
            SNRValue = "";
            StartPos = "";
            EndPos = "";
            ROIWidth = "";
            ROIHeight = "";
        }
    }

	/// <summary>
	/// ROI算法
	/// </summary>
	public class ROIAlgorithm
	{
		private ROIResult mRoiResult;
		private Point mStartPos;
		private Point mEndPos;
        public ref ROIResult RoiResult
		{
			get { return ref mRoiResult; }
		}
		
		//for roi window
		public void SetAreaAvgSvSnr(UInt16[] Gray16ImageData,   Point srcStartPos, Point srcEndPos, int nWidth)
		{
			// Null data or identical corners change nothing, so the previous rectangle and result
			// stay.
			if(Gray16ImageData == null || srcStartPos == srcEndPos)
            {
    			return;
            }
            mStartPos = new Point(Math.Min(srcStartPos.X, srcEndPos.X), Math.Min(srcStartPos.Y, srcEndPos.Y));
            mEndPos = new Point(Math.Max(srcStartPos.X, srcEndPos.X), Math.Max(srcStartPos.Y, srcEndPos.Y));
            ResetAvgSvSnrValue(Gray16ImageData,nWidth);
		}


        public void ResetAvgSvSnrValue(UInt16[] Gray16ImageData,int nWidth)
        {
            try
            {
                InnerResetAvgSvSnrValue(Gray16ImageData, nWidth);
            }
            catch (Exception err)
            {
				Log.Instance().Write("ResetAvgSvSnrValue failed!err=",err.Message);
            }
        }

        private void InnerResetAvgSvSnrValue(UInt16[] Gray16ImageData, int nWidth)
        {
            if (Gray16ImageData == null)
            {
                return;
            }

            double dSum = 0;
            double dSV = 0;
            double dSNR = 0;
            int nCount = 0;

            //compute sum
            for (int nY = (int)mStartPos.Y; nY < (int)mEndPos.Y; nY++)
            {
                for (int nX = (int)mStartPos.X; nX < (int)mEndPos.X; nX++)
                {
                    // Coordinates are truncated to int and the ranges exclude the end, e.g. X from
                    // 5 to 15 covers 5 through 14. A rectangle reaching outside the array throws,
                    // which ResetAvgSvSnrValue logs, and the stored result then stays as before.
                    dSum += Gray16ImageData[nY * nWidth + nX];
                    nCount++;
                }
            }

            // A rectangle with no pixels, such as a single row or column, leaves the previous
            // result in place.
            if (nCount == 0)
            {
                return;
            }

            dSum = dSum / nCount;
            //compute sv
            for (int nY = (int)mStartPos.Y; nY < (int)mEndPos.Y; nY++)
            {
                for (int nX = (int)mStartPos.X; nX < (int)mEndPos.X; nX++)
                {
                    int nPosition = nY * nWidth + nX;
                    dSV += System.Math.Pow(Gray16ImageData[nPosition] - dSum, 2);
                }
            }
            // Sample deviation divides by count minus one; a single pixel gives 0/0 = NaN, which
            // counts as no deviation, like 0.
            dSV = System.Math.Sqrt(dSV / (nCount - 1));

            //compute SNR
            if (double.IsNaN(dSV) || dSV <= 0)
            {
                dSNR = 0;
                dSV = 0;
            }
            else
            {
                // Example: mean 1000 and deviation 10 give 20 * log10(100) = 40; a deviation
                // larger than the mean gives a negative value, which is clamped to 0.
                dSNR = 20 * System.Math.Log10(dSum / dSV);
                if (dSNR < 0)
                {
                    dSNR = 0;
                }
            }
            //show result

            mRoiResult.AVGValue = dSum.ToString("0.00");
            mRoiResult.SVValue = dSV.ToString("0.00");
            mRoiResult.SNRValue = dSNR.ToString("0.00");
            mRoiResult.StartPos = "(" + mStartPos.X.ToString() + ", " + mStartPos.Y.ToString() + ")";
            mRoiResult.EndPos = "(" + mEndPos.X.ToString() + ", " + mEndPos.Y.ToString() + ")";
            // Because the end row and column are excluded, these equal the counts of columns and
            // rows that were summed.
            mRoiResult.ROIWidth = Math.Abs(mEndPos.X - mStartPos.X).ToString();
            mRoiResult.ROIHeight = Math.Abs(mEndPos.Y - mStartPos.Y).ToString();
 
        }
	}
}
