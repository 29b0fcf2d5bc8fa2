/*
 * Extends the PDF viewer control with bounded zoom steps, Ctrl+wheel zoom anchored at the cursor,
 * a double-click toggle between a measured baseline zoom and three times that, rotation of all
 * pages in 90° steps, and keyboard shortcuts for first and last page, copy and search. On load it
 * fades in, takes keyboard focus and measures the current page's on-screen scale. That value is
 * stored in zoomFitZoomFactor, which the double-click logic compares against. Zoom changes first
 * call SetDefaultZoom, which turns a fit size mode into explicit Zoom at the measured scale. The
 * DocumentClosed flag lets the measurement's polling loop stop when the document is closed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;
using Patagames.Pdf.Net.Controls.Wpf;


namespace CysaTia
{
    public class PDFViewer : PdfViewer
    {
        #region Fields

        /// <summary>
        /// Zoom bounds for the step, wheel and double-click paths; ZoomIn accepts a result equal to
        /// the maximum, while every path rejects a result equal to the minimum.
        /// </summary>
        private int maxZoom = 20;
        private double minZoom = 0.2;
        /// <summary>
        /// Multiplier applied to the baseline zoom when a double-click zooms in.
        /// </summary>
        private int doubleClickZoomFactor = 3;
        Point scrollMousePoint;
        private double hOffset;
        private double vOffset;
        private PageRotate currentRotation;
        private bool hasDoubleClick;
        /// <summary>
        /// Page scale measured after load; the double-click logic treats it as the "fitted" zoom
        /// level.
        /// </summary>
        private float zoomFitZoomFactor = 0;
        /// <summary>
        /// Checked by the polling loop in GetCurrentZoomValue so that it ends when the document is
        /// closed while a page is still loading.
        /// </summary>
        private bool DocumentClosed;

        #endregion

        public PDFViewer()
        {
            // The SDK is initialized once per process; any later viewer sees IsInitialize already
            // true and skips this.
            if (!Patagames.Pdf.Net.PdfCommon.IsInitialize)
            {
                PdfCommon.Initialize("PDF_SDK_LICENSE_KEY_PLACEHOLDER", null, null);
            }

            RenderFlags = RenderFlags.FPDF_ANNOT;
        }
               
        public void ZoomIn()
        {
            // Converts a fit size mode to explicit Zoom mode before the step is applied.
            this.SetDefaultZoom();
            // Fixed step of 0.2, so 1.0 becomes 1.2. A step that would go past 20 is ignored
            // rather than clamped.
            var newZoomValue = Zoom + 0.2f;
            if (newZoomValue <= maxZoom)
            {
                Zoom = newZoomValue;
            }
        }

        public void ZoomOut()
        {
            this.SetDefaultZoom();
            // Here the bound is exclusive: a result equal to 0.2 is rejected and the zoom stays
            // where it was.
            var newZoomValue = Zoom - 0.2f;
            if (newZoomValue > minZoom)
            {
                Zoom = newZoomValue;
            }
        }

        public void ZoomFit(bool fit)
        {
            // true selects fit-to-height and false selects fit-to-width.
            this.SizeMode = fit ? SizeModes.FitToHeight : SizeModes.FitToWidth;
        }

        public void ResetRotation()
        {
            // Only resets the tracked value and leaves the pages as they are, so the next Rotate
            // call sets every page to 90°.
            currentRotation = PageRotate.Normal;
        }
        
        public void Rotate()
        {
            // Cycles Normal → 90 → 180 → 270 → Normal. The new value is absolute and is applied to
            // every page, so all pages end up with the same rotation.
            PageRotate newRotation = currentRotation;
            switch (currentRotation)
            {
                case PageRotate.Normal:
                    newRotation = PageRotate.Rotate90;
                    break;
                case PageRotate.Rotate90:
                    newRotation = PageRotate.Rotate180;
                    break;
                case PageRotate.Rotate180:
                    newRotation = PageRotate.Rotate270;
                    break;
                case PageRotate.Rotate270:
                    newRotation = PageRotate.Normal;
                    break;
            }

            foreach (var page in Document.Pages)
            {
                RotatePage(page.PageIndex, newRotation);
            }
            currentRotation = newRotation;
            
        }
        
        protected override async void OnDocumentLoaded(EventArgs e)
        {
            base.OnDocumentLoaded(e);
            // Clears the flags from any earlier document so that the polling loop and the
            // double-click toggle start fresh.
            DocumentClosed = false;
            hasDoubleClick = false;

            // Fades the control in from transparent to opaque over App.AnimationDuration
            // milliseconds.
            DoubleAnimation da = new DoubleAnimation(0.0, 1.0,
                                new Duration(new TimeSpan(0, 0, 0, 0, App.AnimationDuration)));
            this.BeginAnimation(OpacityProperty, da);
            App.MainWindow.KeyboardFocusElement(this);
            // Measures the scale once the current page has loaded; the result becomes the
            // double-click baseline.
            zoomFitZoomFactor = await GetCurrentZoomValue();
        }

        protected override void OnDocumentClosed(EventArgs e)
        {
            base.OnDocumentClosed(e);
            DocumentClosed = true;
        }

        #region MouseEvents

        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.PageDown:
                    // The check is for exactly Control, so Ctrl+Shift+PageDown does not jump to
                    // the last page.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        ScrollToPage(Document.Pages.Count - 1);
                        e.Handled = true;
                        return;
                    }
                    break;

                case Key.PageUp:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        ScrollToPage(0);
                        e.Handled = true;
                        return;
                    }
                    break;

                // End and Home jump to the last or first page whatever modifiers are held.
                case Key.End:
                    ScrollToPage(Document.Pages.Count - 1);
                    e.Handled = true;
                    return;

                case Key.Home:
                    ScrollToPage(0);
                    e.Handled = true;
                    return;

                // Every C or F key press is marked handled and never reaches the base control;
                // only Ctrl alone copies the selection or focuses the search box.
                case Key.C:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        ClipboardHelper.SetText(SelectedText);
                    }
                    e.Handled = true;

                    return;
                case Key.F:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        App.DocViewer?.FocusTextSearch();
                    }
                    e.Handled = true;

                    return;

                default:
                    base.OnKeyDown(e);
                    break;
            }
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            // ZoomToMousePos sets hasDoubleClick again in every double-click case; the delta of 0
            // is not used on this path.
            hasDoubleClick = !hasDoubleClick;
            ZoomToMousePos(e.GetPosition(this), 0, true);
            e.Handled = true;
        }

        protected override async void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Without Ctrl the wheel scrolls as usual. With Ctrl it zooms, and the sign of Delta
            // picks the direction.
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                base.OnMouseWheel(e);
                return;
            }

            ZoomToMousePos(e.GetPosition(this), e.Delta, false);
            e.Handled = true;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Calculates the zoom value of the current document.
        /// </summary>
        private async Task<float> GetCurrentZoomValue()
        {
            try
            {
                // 1 is returned as a neutral scale whenever the page cannot be measured.
                if (this.Document == null || CurrentPage == null)
                {
                    LibFunctions.Tracer.Error("PDFViewer GetCurrentZoomValue Document == null || CurrentPage == null");
                    return 1f;
                }
                // Polls every 50 ms until the page has loaded, the page goes away or the document
                // is closed.
                while (!DocumentClosed && CurrentPage != null && !CurrentPage.IsLoaded)
                {
                    await Task.Delay(50);
                }
                if (DocumentClosed)
                {
                    return 1f;
                }
                if (CurrentPage.Width <= 0)
                {
                    LibFunctions.Tracer.Error("PDFViewer GetCurrentZoomValue CurrentPage.Width <= 0");
                }

                // Converts PDF points (72 per inch) to WPF device-independent pixels (96 per
                // inch).
                double initialDPI = 96d / 72d;
                // Expected page width at zoom 1. For example, a 612-point-wide page with DPIXScale
                // 1 gives 816.
                int currentWidth = (int)(CurrentPage.Width * initialDPI / MainWindow.DPIXScale);
                // Client x positions of the page's left and right edges; their distance is the
                // page's current on-screen width.
                Point pt1 = PageToClient(CurrentIndex, new Point(0, 0));
                Point pt2 = PageToClient(CurrentIndex, new Point((float)CurrentPage.Width, 0));
                if (pt1.X >= pt2.X)
                {
                    LibFunctions.Tracer.Error($"PDFViewer GetCurrentZoomValue pt1.X ({pt1.X}) >= pt2.X ({pt2.X})");
                }
                double pageWidth = pt2.X - pt1.X;
                // Zero on-screen width would give a scale of 0, so 1 is returned instead.
                if (pageWidth == 0)
                {
                    return 1f;
                }
                // Abs keeps the result positive even if the edges come back in reverse order. For
                // example, 1224 on screen / 816 gives 1.5.
                return Math.Abs((float)pageWidth / currentWidth);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("PDFViewer GetCurrentZoomValue", ex);
                return 1f;
            }
        }

        private async void SetDefaultZoom()
        {
            // Only fit modes are converted; in Zoom mode nothing changes. The measured scale keeps
            // the visible size from jumping when the mode switches.
            if (this.SizeMode != SizeModes.Zoom)
            {
                var currentZoomValue = await GetCurrentZoomValue();
                // A non-positive scale leaves the size mode unchanged and is logged.
                if (currentZoomValue > 0)
                {
                    this.SizeMode = SizeModes.Zoom;
                    this.Zoom = currentZoomValue;
                }
                else
                {
                    LibFunctions.Tracer.Error("PDFViewer SetDefaultZoom currentZoomValue < 0 Value: " + currentZoomValue.ToString());
                }
            }
        }

        private void ZoomToMousePos(Point MousePos, int delta, bool fromDoubleClick)
        {
            var pageIndex = this.CurrentIndex;

            // Page coordinates of the client origin and of the cursor before zooming, used below
            // to keep the point under the cursor fixed.
            Point pt_Old = this.ClientToPage(pageIndex, new Point(0, 0));
            Point ptPos_Old = this.ClientToPage(pageIndex, MousePos);

            float newZoom = 0;

            if (fromDoubleClick)
            {
                // In fit-to-height mode a double-click goes to the baseline. In fit-to-width mode
                // it goes to three times the baseline.
                if (this.SizeMode == SizeModes.FitToHeight)
                {
                    newZoom = zoomFitZoomFactor;
                    hasDoubleClick = false;
                    App.DocViewer.SetZoomFitValue(false);
                }
                else if (this.SizeMode == SizeModes.FitToWidth)
                {
                    newZoom = zoomFitZoomFactor * doubleClickZoomFactor;
                    hasDoubleClick = true;
                }
                else
                {
                    // In Zoom mode any value other than the baseline returns to the baseline, and
                    // exactly the baseline zooms to three times it. For example, with a baseline
                    // of 0.8, a zoom of 2.4 goes to 0.8 and a zoom of 0.8 goes to 2.4.
                    if (this.Zoom < zoomFitZoomFactor)
                    {
                        newZoom = zoomFitZoomFactor;
                        hasDoubleClick = false;
                        App.DocViewer.SetZoomFitValue(false);
                    }
                    else if (this.Zoom > zoomFitZoomFactor)
                    {
                        newZoom = zoomFitZoomFactor;
                        hasDoubleClick = false;
                        App.DocViewer.SetZoomFitValue(false);
                    }
                    else
                    {
                        newZoom = zoomFitZoomFactor * doubleClickZoomFactor;
                        hasDoubleClick = true;
                    }
                }
            }
            else
            {
                SetDefaultZoom();
                // Each wheel notch multiplies or divides by 1.2, so 1.0 becomes 1.2 or about
                // 0.833.
                newZoom = delta > 0 ? Zoom * 1.2f : Zoom / 1.2f;
            }


            // Results outside the bounds are dropped, but the scroll correction below still runs.
            if (newZoom >= minZoom && newZoom <= maxZoom)
            {
                SetDefaultZoom();
                this.Zoom = newZoom;
            }

            // After zooming, the same client pixel maps to a different page point. Shifting the
            // old origin by that difference keeps the page point under the cursor in place.
            Point ptPos_New = this.ClientToPage(pageIndex, MousePos);

            Vector vZoom = ptPos_New - ptPos_Old;

            Point newOrigin = pt_Old - vZoom;
            ScrollToPoint(pageIndex, newOrigin);
        }

        #endregion
        
        protected override void OnRender(DrawingContext drawingContext)
        {
            // Any exception from the base render, including running out of memory, is logged after
            // a forced garbage collection instead of leaving the render pass.
            try
            {
                base.OnRender(drawingContext);
            }
            catch (OutOfMemoryException oom)
            {
                GC.Collect();
                LibFunctions.Tracer.LogException("PDFViewer OnRender OutOfMemoryException", oom);
            }
            catch (Exception ex)
            {
                GC.Collect();
                LibFunctions.Tracer.LogException("PDFViewer OnRender", ex);
            }
        }
    }
}
