/*
 * Draws four circular handles joined into a closed quadrilateral over an element. Each corner is
 * kept twice: rauteImage holds it in image coordinates and raute holds it in adorner coordinates.
 * SetPosImage fills both arrays, using the given transform for raute. Capture then picks the
 * corner nearest a point, and Move sets that corner in both arrays. GetPoints hands back the
 * image-space corners.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace CysaTia
{
    //*******************************************************************
    public class RauteAdorner : Adorner
    //*******************************************************************
    {
        private Rect adornedElementRect;
        //*******************************************************************
        public RauteAdorner(UIElement adornedElement) : base(adornedElement)
        //*******************************************************************
        {
            this.IsHitTestVisible = false;

            // der Adorner bekommt keine Mausmeldungen, das erledigt der Adornedelement

            //---------------------------------------
            this.renderBrush = UIStyles.AccentColor;
            this.renderPen = new Pen(UIStyles.AccentColor, 2.0);
            //---------------------------------------
            this.rectBrush = Brushes.White;
            this.rectPen = new Pen(Brushes.Red, 1.0);
            //---------------------------------------
            // globals
            this.renderRadius = 10;
            // With a radius of 10 this gives 50.
            this.pointDistance = 5 * this.renderRadius;
        }

        public void OnMouseTouchDown(object sender, InputEventArgs e)
        {
            // Starts a drag from the adorner with a string as data and all effects allowed.
            DragDrop.DoDragDrop(this, "This from Adorner", DragDropEffects.All);
        }

        /// <summary>
        /// The four corners in adorner coordinates; OnRender draws these.
        /// </summary>
        private Point[] raute = new Point[4];
        /// <summary>
        /// The same four corners in image coordinates; GetPoints returns this array.
        /// </summary>
        private Point[] rauteImage = new Point[4];
        //---------------------------------------
        private Rect dragRect;
        private SolidColorBrush renderBrush;
        private SolidColorBrush rectBrush;
        private Pen renderPen;
        private Pen rectPen;
        /// <summary>
        /// Index 0 to 3 of the corner chosen by the last Capture, and the corner that Move changes;
        /// it is 0 before any Capture.
        /// </summary>
        private int nAktPoint;
        //---------------------------------------
        private int pointDistance;
        private int renderRadius;

        void TRACER(string sTrace)
        {
        }

      //*******************************************************************
      public void Capture(Point p)
         //*******************************************************************
         {
            // The start value is so large that the first corner always sets diff. On a tie the
            // lower index is kept, because the test is strictly less than.
            double diff = 999990;
            nAktPoint = 0;
            for (int i = 0; i < 4; i++)
            {
                // Uses the sum of the X and Y distances: from p=(10,10), a corner at (0,0) scores
                // 20 and a corner at (100,0) scores 100, so corner 0 is chosen.
                double d = Math.Abs(p.X - raute[i].X) + Math.Abs(p.Y - raute[i].Y);
                if (d < diff)
                {
                    diff = d;
                    nAktPoint = i;
                }
            }
        }

        //*******************************************************************
        public void Move(Point p, Point imagePoint)
            //*******************************************************************
        {
            // Only the corner picked by the last Capture moves, so Capture has to run before Move.
            raute[nAktPoint].X = p.X;
            raute[nAktPoint].Y = p.Y;

            rauteImage[nAktPoint].X = imagePoint.X;
            rauteImage[nAktPoint].Y = imagePoint.Y;
        }

        //*******************************************************************
        public void SetPosImage(int X1, int Y1, int X2, int Y2, int X3, int Y3, int X4, int Y4, GeneralTransform gt)
            //*******************************************************************
        {
            rauteImage[0].X = X1;
            rauteImage[0].Y = Y1;
            //
            rauteImage[1].X = X2;
            rauteImage[1].Y = Y2;
            //
            rauteImage[2].X = X3;
            rauteImage[2].Y = Y3;
            //
            rauteImage[3].X = X4;
            rauteImage[3].Y = Y4;

            for (int i = 0; i < 4; i++)
            {
                // The adorner points are always recomputed from the image points, so both arrays
                // describe the same corners.
                raute[i] = gt.Transform(rauteImage[i]);
            }
        }
        //*******************************************************************
        protected override void OnRender(DrawingContext drawingContext)
            //*******************************************************************
        {
            // Nothing is drawn while adornedElementRect is Rect.Empty.
            if (this.adornedElementRect.IsEmpty)
                return;

            for (int i = 0; i < 4; i++)
            {
                drawingContext.DrawEllipse(this.rectBrush, this.rectPen, raute[i], this.renderRadius, this.renderRadius);
                // For i = 3 the line goes back to corner 0, which closes the outline as 0-1, 1-2,
                // 2-3, 3-0.
                drawingContext.DrawLine(rectPen, raute[i], raute[i == 3 ? 0 : i + 1]);
            }
        }

        public Point[] GetPoints()
        {
            // This is the array itself, so changes the caller makes to it also change the
            // adorner's image points.
            return rauteImage;
        }
    }
}
