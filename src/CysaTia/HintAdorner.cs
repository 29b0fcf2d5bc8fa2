/*
 * Shows a one-time hint that dims the whole main window but leaves an oval gap around the adorned
 * element, so the element stays visible. ShowOnDemand picks the text for the mode, waits briefly
 * for the element to become visible, and then builds the adorner on the UI thread. The constructor
 * checks a per-mode registry flag, so each mode's hint appears only until it has been shown once.
 * The adorner then adds itself to the visual's adorner layer and fades in. Any touch, key or mouse
 * press fades it out and removes it from the layer.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Threading.Tasks;

namespace CysaTia
{
    public class HintAdorner : Adorner
    {
        public enum enMode
        {
            HintEditSavedDokButton,
            HintEditReadOnlyPDF
        }

        private UIElement _adornedElement;
        private AdornerLayer l;
        /// <summary>
        /// Static, so it holds the text of the most recent ShowOnDemand call, and every instance
        /// renders that text.
        /// </summary>
        private static string text;
        public HintAdorner(Visual visual, UIElement adornedElement, enMode Mode) : base(adornedElement)
        {
            try
            {
                var reg = new WindowsRegistry();
                // If the registry cannot be opened, or this mode's hint was already shown, the
                // constructor returns before touching the adorner layer. The instance is then
                // never displayed.
                if (!reg.Open())
                {
                    return;
                }
                if (!ShouldShowHint(reg, Mode.ToString()))
                {
                    return;
                }
                _adornedElement = adornedElement;
                // Any exception from here on, for example when the visual has no adorner layer, is
                // logged by the catch, and no hint appears.
                l = AdornerLayer.GetAdornerLayer(visual);
                l.Add(this);

                var fade = new DoubleAnimation
                {
                    From = 0.0,
                    To = 1.0,
                    Duration = new Duration(TimeSpan.FromMilliseconds(3 * App.AnimationDuration)),
                    EasingFunction = new CircleEase { EasingMode = EasingMode.EaseInOut }
                };

                var story = new Storyboard { Children = { fade } };
                Storyboard.SetTarget(story, this);
                Storyboard.SetTargetProperty(fade, new PropertyPath(OpacityProperty));
                story.Begin(this);
                // Taking focus lets keyboard input reach OnKeyDown, so a key press can dismiss the
                // hint.
                this.Focusable = true;
                this.Focus();
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("HintAdorner ShowOnDemand", ex);
            }
        }

        private void HideHint()
        {
            var fade = new DoubleAnimation
            {
                From = 1,
                To = 0.0,
                Duration = new Duration(TimeSpan.FromMilliseconds(2 * App.AnimationDuration)),
                EasingFunction = new CircleEase { EasingMode = EasingMode.EaseInOut }
            };

            var story = new Storyboard();
            // Removal from the layer waits until the fade-out storyboard completes.
            story.Completed += (a, b) =>
            {
                l.Remove(this);
            };
            story.Children.Add(fade);
            Storyboard.SetTarget(story, this);
            Storyboard.SetTargetProperty(fade, new PropertyPath(OpacityProperty));


            story.Begin(this);
        }
        static public async void ShowOnDemand(Visual visual, UIElement adornedElement, enMode Mode)
        {
            switch (Mode)
            {
                case enMode.HintEditSavedDokButton:
                    text = "Hier kann der Editier-Modus für gespeicherte Dokumente gestartet werden.\n" +
                        "Damit können sowohl die Informationen zum Dokument,\nals auch die Seiten bearbeitet werden.";
                    break;
                case enMode.HintEditReadOnlyPDF:
                    text = "Um eine GoBD (Grundsätze ordnungsgemäßer Buchführung und Dokumentation) konforme Archivierung zu gewährleisten,\n" +
                        "ist bei PDF Dateien der Editier-Modus initial deaktiviert.\nDieser kann hier aktiviert werden.";
                    break;
            }
            int waitCount = 30;
            // waitCount starts at 30 and is pre-decremented, so at most 29 delays of 100 ms (about
            // 2.9 s) are waited. The adorner is created afterwards whether or not the element
            // became visible.
            while (!adornedElement.IsVisible && --waitCount > 0)
                await Task.Delay(100);
            // Invoke runs the constructor on the UI thread, which owns the adorner layer and the
            // elements.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var h = new HintAdorner(visual, adornedElement, Mode);
            });
        }

        private static bool ShouldShowHint(WindowsRegistry reg, string val)
        {
            // A value of 0 means this mode's hint has not been shown yet. Writing "1" marks it as
            // shown, so every later call for the mode returns false.
            if (reg.DWValue(val, 0) == 0)
            {
                reg.SetValue(val, "1");
                return true;
            }
            return false;
        }

        protected override void OnTouchDown(TouchEventArgs e)
        {
            base.OnTouchDown(e);
            HideHint();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            HideHint();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            HideHint();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The dimming covers WindowRect, which is the whole main window in this element's
            // coordinates, at 90 % opacity. GetLayoutClip then cuts the gap out of it.
            SolidColorBrush semiTransparentBlack = new SolidColorBrush(Colors.Black);
            semiTransparentBlack.Opacity = 0.90;
            var rect = WindowRect();
            drawingContext.DrawRectangle(semiTransparentBlack, null, rect);

            FormattedText formattedText = new FormattedText(text,
             System.Globalization.CultureInfo.CurrentCulture,
             FlowDirection.LeftToRight,
             new Typeface("Verdana"),
             32, Brushes.White);
            formattedText.TextAlignment = TextAlignment.Center;
            // The text uses centered alignment and is placed at a point a quarter of the window's
            // width and height in from its top-left corner.
            drawingContext.DrawText(formattedText, new Point(rect.X + rect.Width / 4, rect.Y + rect.Height / 4));

            base.OnRender(drawingContext);
        }

        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            // GeometryGroup's default EvenOdd fill rule turns the part of the ellipse inside the
            // rectangle into a hole, so the element shows through. The ellipse is 1.5 times the
            // element's size and centered on it; for a 200×100 element it starts at (-50,-25) and
            // measures 300×150.
            return new GeometryGroup { Children = {
                new RectangleGeometry(WindowRect()) ,
                new EllipseGeometry(new Rect(new Point(-layoutSlotSize.Width / 4, -layoutSlotSize.Height / 4), new Size(layoutSlotSize.Width * 1.5, layoutSlotSize.Height * 1.5)))
           }
            };
        }

        private Rect WindowRect()
        {
            // These checks throw instead of returning an empty rectangle, and OnRender and
            // GetLayoutClip do not catch them.
            if (_adornedElement == null)
                throw new ArgumentException("cannot adorn a null control");
            var win = Application.Current.MainWindow;

            if (win == null)
                throw new ArgumentException("can't get main window");

            var transform = _adornedElement.TransformToAncestor(win);

            if (transform == null || transform.Inverse == null)
                throw new ArgumentException("no transform to window");

            // The inverse transform maps the window's origin into this element's coordinates.
            // Offsetting that point by the window's actual size gives the opposite corner.
            var position = transform.Inverse.Transform(new Point(0, 0));
            var position2 = position;
            position2.Offset(win.ActualWidth, win.ActualHeight);
            return new Rect(position, position2);
        }
    }
}
