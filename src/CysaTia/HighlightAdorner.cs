/*
 * Draws one optional UIElement over a target element at a fixed point. Mouse presses on that
 * overlay are passed back to the target when the target is a HighlightTextBox.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace CysaTia
{
    public class HighlightAdorner : Adorner
    {
        private readonly UIElement adorner;
        private UIElement targetElement;
        private readonly Point point;

        public HighlightAdorner(UIElement targetElement, UIElement adorner, Point point)
            : base(targetElement)
        {
            this.targetElement=targetElement;
            this.adorner = adorner;
            if(adorner!=null)
                AddVisualChild(adorner);
            this.point = point;
        }

        /// <summary>
        /// Re-raises the same press on the text box, so a click on the overlay still reaches the
        /// control underneath. Any other kind of target ignores the press.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            (targetElement as HighlightTextBox)?.RaiseEvent(e);
        }

        /// <summary>
        /// Must agree with GetVisualChild: there is one child when an overlay element was given and
        /// none otherwise.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get
            {
                if(adorner!=null)
                    return 1;
                return 0;
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if(adorner!=null)
                adorner.Arrange(new Rect(point, adorner.DesiredSize));
            return finalSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            if(index==0&&adorner!=null)
                return adorner;
            return base.GetVisualChild(index);
        }
    }
}
