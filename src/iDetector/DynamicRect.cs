/*
 * Draws a ROI rectangle as a WPF path on a canvas over the image view. Init records the start
 * point and the view size in base view coordinates. SetRectBound scales both corners by the
 * current view size over that base size and adds the current view offset, so the rectangle follows
 * zooming and window resizing. DynamicRectWithLabel adds a text label near the rectangle's upper
 * right corner, offset by a piecewise function of the image scale. DynamicRectCreator keeps only
 * the latest painter and forwards every call to it, so CreatePainter has to run before the other
 * calls. The image-data corners stored by SetBoundInImageData are kept apart and play no part in
 * drawing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace iDetector
{
    /// <summary>
    /// Only stores the three actions and the key handler; nothing here invokes them.
    /// </summary>
    internal class DynamicRectDelegate
    {
        public Action PreProcess;
        public Action Processing;
        public Action PostProcess;
        public KeyEventHandler KeyDownEventAdded;

        public DynamicRectDelegate(Action preProcess, Action processing, Action postProcess, KeyEventHandler delEvent)
        {
            PreProcess = preProcess;
            Processing = processing;
            PostProcess = postProcess;
            KeyDownEventAdded = delEvent;
        }
          
    }

    /// <summary>
    /// 绘制ROI的矩形框
    /// </summary>

    public class DynamicRect : Canvas
    {
        
        /// <summary>
        /// Set only through SetBoundInImageData, independently of the drawn view coordinates.
        /// </summary>
        public Point StartPosInImageData { get; private set; }
        public Point EndPosInImageData { get; private set; }
        
        private Path ROIViewPath;

        protected RectangleGeometry ROIRectGeometry;

        /// <summary>
        /// View size at Init; SetRectBound divides the current view size by these values to get the
        /// zoom factor.
        /// </summary>
        protected double mBaseImageViewWidth;
        protected double mBaseImageViewHeight;

        protected Point mStartPosToImageView;
        protected Point mEndPosToImageView;
        /// <summary>
        /// Written only by DynamicRectWithLabel.SetRectBound, so in a plain DynamicRect it stays 0.
        /// </summary>
        protected double mImageScale;

        public void SetBoundInImageData(Point start, Point end)
        {
            StartPosInImageData = start;
            EndPosInImageData = end;
        }

        /// <summary>
        /// Has to run before the other members: SetRectBound and SetRectBorder return early until
        /// it has, and Selected and UnSelected use the path it creates. The rectangle starts empty
        /// and in the selected colour.
        /// </summary>
        public virtual void Init(Point startPosToImageView, double phyViewWidth, double phyViewHeight)
        {
            ROIRectGeometry = new RectangleGeometry();
            ROIViewPath = new Path();
            ROIViewPath.Data = ROIRectGeometry;
            ROIViewPath.Opacity = 0.7;
            ROIViewPath.Stroke = SelectedColor;
            this.Children.Add(ROIViewPath);

            ROIRectGeometry.Rect = new Rect(0, 0, 0, 0);

            mStartPosToImageView = startPosToImageView;
            mBaseImageViewWidth = phyViewWidth;
            mBaseImageViewHeight = phyViewHeight;
        }

        /// <summary>
        /// Example: base width 800 and current width 1600 give a factor of 2; with base height 600
        /// and current height 1200, start (100, 50), end (300, 150) and offset (10, 20), the
        /// rectangle spans (210, 120) to (610, 320). The Rect built from two points is normalised,
        /// so a drag up or to the left also draws correctly. imageScale is not used here.
        /// </summary>
        public virtual void SetRectBound(Point curImageViewOffset, Point endPosToImageView, double curViewWidth, double curViewHeight, double imageScale = 0)
        {
            if (ROIRectGeometry == null)
            {
                return;
            }
            mEndPosToImageView = endPosToImageView;
            var scale_width = curViewWidth / mBaseImageViewWidth;
            var scale_height =    curViewHeight / mBaseImageViewHeight;
            ROIRectGeometry.Rect = new Rect(new Point(curImageViewOffset.X + mStartPosToImageView.X * scale_width, curImageViewOffset.Y + mStartPosToImageView.Y * scale_height), new Point(curImageViewOffset.X + endPosToImageView.X * scale_width , curImageViewOffset.Y + endPosToImageView.Y * scale_height ));
        }

        /// <summary>
        /// Redraws with the last end point and scale so the rectangle follows a window resize.
        /// </summary>
        public void SetRectBoundForWindowSizeChange(Point curImageViewOffset, double curViewWidth, double curViewHeight)
        { 
            SetRectBound(curImageViewOffset, mEndPosToImageView, curViewWidth, curViewHeight, mImageScale);
        }
        
        /// <summary>
        /// Thickness starts as view width per image pixel and is replaced below scale 5: under 0.5
        /// gives 10, under 1 gives 5, under 5 gives 1. At 5 or more it stays at, for example, 1000
        /// / 2000 = 0.5.
        /// </summary>
        public void SetRectBorder(double imageScale,double phyViewWidth, int imageWidth)
        {
            if (ROIViewPath == null)
            {
                return;
            }
            ROIViewPath.StrokeThickness = phyViewWidth/imageWidth;
            if (imageScale < 0.5)
            {
                ROIViewPath.StrokeThickness = 10;
            }
            else if (imageScale < 1)
            {
                ROIViewPath.StrokeThickness = 5;
            }
            else if (imageScale < 5)
            {
                ROIViewPath.StrokeThickness = 1;
            }
        }

        /// <summary>
        /// Init strokes with SelectedColor, so a newly drawn rectangle shows as selected.
        /// </summary>
        private Brush SelectedColor = Brushes.Yellow;
        private Brush NormalColor = Brushes.SpringGreen;

        public void Selected()
        {
            ROIViewPath.Stroke = SelectedColor;
        }

        public void UnSelected()
        {
            ROIViewPath.Stroke = NormalColor;
        } 
        public virtual void UpdateCommitment(string info, double imageScale = 0)
        { }
    }

    public class DynamicRectWithLabel : DynamicRect
    {
        private Label AnnotationLabel;

        private double LabelFontSize;

        public override void Init(Point startPosToImageView, double phyViewWidth, double phyViewHeight)
        {
            base.Init(startPosToImageView, phyViewWidth, phyViewHeight);
            AnnotationLabel = new Label { Foreground = Brushes.White };
            // The starting font size is kept so UpdateCommitment can divide it by the scale each
            // time without compounding.
            LabelFontSize = AnnotationLabel.FontSize;
            this.Children.Add(AnnotationLabel);
        }

        /// <summary>
        /// 绘制矩形框，并根据缩放比例设置标签相对矩形右上角的位置.
        /// </summary>
        /// <param name="curImageViewOffset"></param>
        /// <param name="endPosToImageView"></param>
        /// <param name="curViewWidth"></param>
        /// <param name="curViewHeight"></param>
        /// <param name="imageScale"></param>
        public override void SetRectBound(Point curImageViewOffset, Point endPosToImageView, double curViewWidth, double curViewHeight, double imageScale = 0)
        {
            // The base call receives scale 0 because the scale only affects the label offset,
            // which is kept for redraws on resize.
            mImageScale = imageScale;
            base.SetRectBound(curImageViewOffset, endPosToImageView, curViewWidth, curViewHeight, 0);
            double annotation_offsetX;
            double annotation_offsetY;
            // The offsets are subtracted from the right edge and the top, which puts the label up
            // and to the left of the upper right corner. Example: scale 1 gives X 0 and Y 101 / 20
            // = 5.05; scale 25 gives X 70 / 20 = 3.5 and Y 95 / 20 = 4.75.
            if (imageScale <= 1)
            {
                annotation_offsetX = 0;
                annotation_offsetY = (imageScale + 100) / 20;
            }
            else if (imageScale < 10)
            {
                annotation_offsetX = (imageScale + 40) / 20;
                annotation_offsetY = (imageScale + 90) / 20;
            }
            else if (imageScale < 20)
            {
                annotation_offsetX = (imageScale + 45) / 20;
                annotation_offsetY = (imageScale + 80) / 20;
            }
            else if (imageScale < 30)
            {
                annotation_offsetX = (imageScale + 45) / 20;
                annotation_offsetY = (imageScale + 70) / 20;
            }
            else if (imageScale < 40)
            {
                annotation_offsetX = (imageScale + 50) / 20;
                annotation_offsetY = (imageScale + 60) / 20;
            }
            else if (imageScale < 50)
            {
                annotation_offsetX = (imageScale + 40) / 20;
                annotation_offsetY = (imageScale + 50) / 20;
            }
            else if (imageScale < 60)
            {
                annotation_offsetX = (imageScale + 30) / 20;
                annotation_offsetY = (imageScale + 40) / 20;
            }
            else if (imageScale < 70)
            {
                annotation_offsetX = (imageScale + 20) / 20;
                annotation_offsetY = (imageScale + 30) / 20;
            }
            else if (imageScale < 80)
            {
                annotation_offsetX = (imageScale + 12) / 20;
                annotation_offsetY = (imageScale + 20) / 20;
            }
            else if (imageScale < 90)
            {
                annotation_offsetX = (imageScale + 1) / 20;
                annotation_offsetY = (imageScale + 10) / 20;
            }
            else
            {
                annotation_offsetX = (imageScale - 10) / 20;
                annotation_offsetY = (imageScale - 2) / 20;
            }

            AnnotationLabel.Margin = new Thickness(ROIRectGeometry.Rect.BottomRight.X - annotation_offsetX, ROIRectGeometry.Rect.TopLeft.Y - annotation_offsetY, 0, 0);
        }

        /// <summary>
        /// At scales above 0.01 the label turns bold royal blue and its font is the starting size
        /// divided by the scale, e.g. 12 at scale 4 becomes 3.
        /// </summary>
        public override void UpdateCommitment(string info, double imageScale = 0)
        {
            if (imageScale > 0.01)
            {
                AnnotationLabel.Foreground = Brushes.RoyalBlue;
                AnnotationLabel.FontWeight = FontWeights.Bold;
                AnnotationLabel.FontSize = LabelFontSize / imageScale;
            }
            // Checks the larger corner in base view units; within 50 units of the right or bottom
            // edge the colour becomes sky blue, overriding royal blue.
            double startx = System.Math.Max(mStartPosToImageView.X, mEndPosToImageView.X);
            double starty = System.Math.Max(mStartPosToImageView.Y, mEndPosToImageView.Y);
            if (startx + 50 > mBaseImageViewWidth || starty + 50 > mBaseImageViewHeight)
            {
                AnnotationLabel.Foreground = Brushes.SkyBlue;
            }
            AnnotationLabel.Content = info;
        }
    }

    internal class DynamicRectCreator
    {
        /// <summary>
        /// Holds only the most recent painter; earlier ones are no longer reachable through this
        /// creator.
        /// </summary>
        DynamicRect mDynamicRect;

        public void SetBoundInImageData(Point start, Point end)
        {
            mDynamicRect.SetBoundInImageData(start, end);
        }

        /// <summary>
        /// Replaces the held painter with a labelled or plain one and initialises it before
        /// returning it.
        /// </summary>
        public virtual DynamicRect CreatePainter(bool hasAnnotation, Point startPosToImageView, double phyViewWidth, double phyViewHeight)
        {
            mDynamicRect = hasAnnotation ? new DynamicRectWithLabel() : new DynamicRect();
            mDynamicRect.Init(startPosToImageView, phyViewWidth, phyViewHeight);
            return mDynamicRect;
        }

        public void Paint(Point curImageViewOffset, Point endPosToImageView, double curViewWidth, double curViewHeight, double imageScale = 0)
        {
            mDynamicRect.SetRectBound(curImageViewOffset, endPosToImageView, curViewWidth, curViewHeight, imageScale);
        }

        public void SetRectBorder(double imageScale, double phyViewWidth, int imageWidth)
        {
            mDynamicRect.SetRectBorder(imageScale, phyViewWidth, imageWidth);
        }

        public void UpdateCommitment(string info, double imageScale)
        {
           mDynamicRect.UpdateCommitment(info, imageScale);
        }
    }

}
