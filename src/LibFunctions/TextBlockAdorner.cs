using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace LibFunctions
{
    /// <summary>
    /// Draws a frame around the adorned text block and a filled handle strip on its left with six
    /// dots in two columns of three.
    /// </summary>
    public class TextBlockAdorner : Adorner
    {
        private Rect adornedElementRect;// A value of the adorned element the size of
        private Rect dragRect;          // Value of the drag rectangle
        private SolidColorBrush renderBrush;// Brush for drag rectangle
        private SolidColorBrush rectBrush;
        private Pen renderPen;           // Pen for drag rectangle
        private Pen rectPen;
        private Point p1, p2, p3, p4, p5, p6;

        private int dragRectWidth;// width of the drag rectangle
        private int pointDistance;
        private int renderRadius;         // Round corner radius of the drag rectangle
        public TextBlockAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            // Mouse input passes through to the element underneath.
            this.IsHitTestVisible = false;
            renderBrush = CysaTia.UIStyles.AccentColor;
            renderPen = new Pen(CysaTia.UIStyles.AccentColor, 2);
            rectBrush = Brushes.White;
            rectPen = new Pen(Brushes.White, 1);
            renderRadius = 1;
            dragRectWidth = 15;
            pointDistance = renderRadius * 5;
        }


        // Provides a handler for the MouseDown event that sets up a drag-and-drop operation.
        public void OnMouseTouchDown(object sender, System.Windows.Input.InputEventArgs e)
        {
            // DoDragDrop blocks until the drop ends and carries only a fixed string.
            DragDrop.DoDragDrop(this, "This from Adorner", System.Windows.DragDropEffects.All);
        }


        public void SetPos(Point TopLeft, Point BottomRight)
        {

            // A 3-unit margin on each side. TopLeft (100,50) and BottomRight (200,70) give a frame
            // from (97,47) to (203,73).
            TopLeft.X -= 3;
            TopLeft.Y -= 3;
            BottomRight.X += 3;
            BottomRight.Y += 3;

            adornedElementRect = new Rect(TopLeft, BottomRight);

            // The handle is 15 wide left of the frame, so with the example it spans x 82 to 97 and
            // the full height of 26.
            dragRect = new Rect(
                new Point(TopLeft.X - dragRectWidth, TopLeft.Y),
                new Point(TopLeft.X, BottomRight.Y));

            // Dots sit 5 inside each handle edge and 5 apart vertically. The example gives x 87
            // and 92, and y 55, 60 and 65.
            p3 = new Point(dragRect.Left + 5, TopLeft.Y + dragRect.Height / 2);
            p4 = new Point(dragRect.Right - 5, p3.Y);
            p1 = new Point(dragRect.Left + 5, p3.Y - pointDistance);
            p2 = new Point(dragRect.Right - 5, p1.Y);
            p5 = new Point(dragRect.Left + 5, p3.Y + pointDistance);
            p6 = new Point(dragRect.Right - 5, p5.Y);
        }


        // Render the thumb to the adorner.
        protected override void OnRender(DrawingContext drawingContext)
        {
            // Skipped only for Rect.Empty. SetPos does not invalidate the visual, so a new
            // position shows on the next render pass.
            if (adornedElementRect.IsEmpty)
                return;

            drawingContext.DrawRectangle(null,                 // solid color brush - nulls out brush style
                   renderPen,              // border rectangle
                   adornedElementRect);


            drawingContext.DrawRectangle(
                renderBrush,                 // solid color brush - nulls out brush style
                renderPen,              // border rectangle
                dragRect);              // adorned element size

            drawingContext.DrawEllipse(rectBrush, rectPen, p1, renderRadius, renderRadius);
            drawingContext.DrawEllipse(rectBrush, rectPen, p2, renderRadius, renderRadius);
            drawingContext.DrawEllipse(rectBrush, rectPen, p3, renderRadius, renderRadius);
            drawingContext.DrawEllipse(rectBrush, rectPen, p4, renderRadius, renderRadius);
            drawingContext.DrawEllipse(rectBrush, rectPen, p5, renderRadius, renderRadius);
            drawingContext.DrawEllipse(rectBrush, rectPen, p6, renderRadius, renderRadius);
        }
    }
}
