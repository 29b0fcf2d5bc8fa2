/*
 * Draws a UIElement over a target element at a fixed point, at the element's own desired size.
 * That element is the adorner's only visual child, so the child count, child lookup and arrange
 * steps all depend on whether it was supplied.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CysaTia
{
    public class GenericAdorner : Adorner
    {
        private readonly UIElement adorner;
        private readonly Point point;
        public GenericAdorner(UIElement targetElement, UIElement adorner, Point point) : base(targetElement)
        {
            this.adorner = adorner;

            if (adorner != null)
            {
                AddVisualChild(adorner);
            }

            this.point = point;
        }

        protected override int VisualChildrenCount
        {
            get
            {
                if (adorner != null)
                {
                    return 1;
                }

                return 0;
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (adorner != null)
            {
                // The point is relative to the adorned element, and the child keeps its desired
                // size instead of being stretched to finalSize.
                adorner.Arrange(new Rect(point, adorner.DesiredSize));
            }

            return finalSize;
        }
        protected override Visual GetVisualChild(int index)
        {
            if (index == 0 && (adorner != null))
            {
                return adorner;
            }

            return base.GetVisualChild(index);
        }
    }
}
