// Written from its callers (the type was missing): a WrapPanel that, while bAnimate is set, slides
// its children from their old to their new places whenever the layout moves them (a tag chip
// removed, a page dropped elsewhere), and tells the end of each such rearrangement through
// OnRearrangeAnimationCompleted.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CysaTia
{
    public class AnimatedWrapPanel : WrapPanel
    {
        /// <summary>
        /// Bewegungen der Elemente animieren
        /// </summary>
        public bool bAnimate { get; set; }

        /// <summary>
        /// Raised when every move started by the latest rearrangement has finished.
        /// </summary>
        public event EventHandler OnRearrangeAnimationCompleted;

        /// <summary>
        /// Each child's place from the last arrange pass, without its running slide offset.
        /// </summary>
        private Dictionary<UIElement, Point> lastPositions = new Dictionary<UIElement, Point>();

        /// <summary>
        /// Counts the rearrangements; only the moves of the latest one report its completion, as a
        /// newer one replaces the slides still running.
        /// </summary>
        private int rearrangeCount = 0;
        private int movesRunning = 0;

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size arranged = base.ArrangeOverride(finalSize);

            Dictionary<UIElement, Point> newPositions = new Dictionary<UIElement, Point>();
            List<Tuple<TranslateTransform, double, double>> moves = new List<Tuple<TranslateTransform, double, double>>();

            foreach (UIElement child in InternalChildren)
            {
                if (child == null)
                    continue;

                Point newPos = (Point)VisualTreeHelper.GetOffset(child);
                newPositions[child] = newPos;

                // Children that are new in the panel just appear at their place.
                if (!bAnimate || !lastPositions.TryGetValue(child, out Point oldPos) || oldPos == newPos)
                    continue;

                // A child that carries a transform of its own is left alone.
                TranslateTransform transform = child.RenderTransform as TranslateTransform;
                if (transform == null)
                {
                    if (child.RenderTransform != null && child.RenderTransform != Transform.Identity)
                        continue;
                    transform = new TranslateTransform();
                    child.RenderTransform = transform;
                }

                // The slide starts where the child is seen now: its old place plus the offset of
                // a slide that may still be running.
                moves.Add(Tuple.Create(transform, oldPos.X - newPos.X + transform.X, oldPos.Y - newPos.Y + transform.Y));
            }

            lastPositions = newPositions;

            if (moves.Count > 0)
            {
                int thisRearrange = ++rearrangeCount;
                movesRunning = moves.Count * 2;
                Duration duration = new Duration(TimeSpan.FromMilliseconds(App.AnimationDuration));
                foreach (var move in moves)
                {
                    StartMove(move.Item1, TranslateTransform.XProperty, move.Item2, duration, thisRearrange);
                    StartMove(move.Item1, TranslateTransform.YProperty, move.Item3, duration, thisRearrange);
                }
            }

            return arranged;
        }

        private void StartMove(TranslateTransform transform, DependencyProperty property, double from, Duration duration, int thisRearrange)
        {
            DoubleAnimation animation = new DoubleAnimation(from, 0, duration)
            {
                EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }
            };
            animation.Completed += (s, e) =>
            {
                if (thisRearrange == rearrangeCount && --movesRunning == 0)
                    OnRearrangeAnimationCompleted?.Invoke(this, EventArgs.Empty);
            };
            transform.BeginAnimation(property, animation);
        }
    }
}
