// Stand-in for System.Windows.Controls.DataVisualization.Charting.ColumnSeries (WPF Toolkit
// charting assembly, not served here). Draws one column per item of ItemsSource: the height from
// the item's DependentValuePath, the caption below it from its IndependentValuePath.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>
    /// Unlike the toolkit's ColumnSeries, which is a templated Control that creates one data point
    /// element per item and leaves the axes to the chart, this stub paints every column and caption
    /// itself in OnRender.
    /// </summary>
    public class ColumnSeries : FrameworkElement
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ColumnSeries),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty DependentValuePathProperty =
            DependencyProperty.Register(nameof(DependentValuePath), typeof(string), typeof(ColumnSeries),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IndependentValuePathProperty =
            DependencyProperty.Register(nameof(IndependentValuePath), typeof(string), typeof(ColumnSeries),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Every column gets this one fixed colour; the toolkit takes its series colours from the
        /// chart's palette.
        /// </summary>
        private static readonly Brush ColumnBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x3E, 0x7C, 0xB1)));
        private static readonly Pen AxisPen = Freeze(new Pen(Brushes.Gray, 1));

        /// <summary>
        /// Only assigning a new ItemsSource redraws. Items added to an observable collection, or
        /// changed item values, are not picked up here, while the toolkit follows collection
        /// changes.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Property path, on each item, of the value that gives the column height.
        /// </summary>
        public string DependentValuePath
        {
            get { return (string)GetValue(DependentValuePathProperty); }
            set { SetValue(DependentValuePathProperty, value); }
        }

        /// <summary>
        /// Property path, on each item, of the caption shown under the column.
        /// </summary>
        public string IndependentValuePath
        {
            get { return (string)GetValue(IndependentValuePathProperty); }
            set { SetValue(IndependentValuePathProperty, value); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (ItemsSource == null)
                return;
            List<object> items = ItemsSource.Cast<object>().ToList();
            if (items.Count == 0 || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            double[] values = items.Select(i => ToDouble(ValueAt(i, DependentValuePath))).ToArray();
            string[] captions = items.Select(i => Convert.ToString(ValueAt(i, IndependentValuePath), CultureInfo.CurrentCulture) ?? "").ToArray();

            Typeface typeface = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            double fontSize = TextElement.GetFontSize(this);
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            double textHeight = fontSize * 1.5;

            // The columns stand on the zero line between the highest and the lowest value; a text
            // line is kept free above (values) and below (captions).
            double max = Math.Max(0, values.Max());
            double min = Math.Min(0, values.Min());
            double range = max - min;
            if (range <= 0)
                range = 1;
            double plotTop = textHeight;
            double plotHeight = Math.Max(0, ActualHeight - 2 * textHeight);
            double zeroY = plotTop + plotHeight * (max / range);
            double slot = ActualWidth / items.Count;
            double columnWidth = slot * 0.7;

            dc.DrawLine(AxisPen, new Point(0, zeroY), new Point(ActualWidth, zeroY));
            for (int i = 0; i < items.Count; i++)
            {
                double left = i * slot + (slot - columnWidth) / 2;
                double y = plotTop + plotHeight * ((max - values[i]) / range);
                dc.DrawRectangle(ColumnBrush, null, new Rect(left, Math.Min(y, zeroY), columnWidth, Math.Abs(zeroY - y)));

                FormattedText value = new FormattedText(values[i].ToString("N2", CultureInfo.CurrentCulture), CultureInfo.CurrentCulture,
                    FlowDirection, typeface, fontSize * 0.85, Brushes.Black, pixelsPerDip);
                value.MaxTextWidth = slot;
                value.MaxLineCount = 1;
                value.TextAlignment = TextAlignment.Center;
                // The value text is drawn above a positive column and below a negative one; the
                // toolkit's columns show their value as a tooltip instead.
                dc.DrawText(value, new Point(i * slot, values[i] >= 0 ? y - value.Height : y));

                FormattedText caption = new FormattedText(captions[i], CultureInfo.CurrentCulture,
                    FlowDirection, typeface, fontSize, Brushes.Black, pixelsPerDip);
                caption.MaxTextWidth = slot;
                caption.MaxLineCount = 1;
                caption.Trimming = TextTrimming.CharacterEllipsis;
                caption.TextAlignment = TextAlignment.Center;
                dc.DrawText(caption, new Point(i * slot, plotTop + plotHeight + (textHeight - caption.Height) / 2));
            }
        }

        // Follows a dotted property path ("A.B") from the item; an empty path means the item. A
        // property that is not there gives null, as a failed binding would.
        private static object ValueAt(object item, string path)
        {
            if (string.IsNullOrEmpty(path))
                return item;
            object current = item;
            foreach (string part in path.Split('.'))
            {
                if (current == null)
                    return null;
                PropertyDescriptor property = TypeDescriptor.GetProperties(current)[part];
                if (property == null)
                    return null;
                current = property.GetValue(current);
            }
            return current;
        }

        private static double ToDouble(object value)
        {
            if (value == null)
                return 0;
            return Convert.ToDouble(value, CultureInfo.CurrentCulture);
        }

        private static T Freeze<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }
    }
}
