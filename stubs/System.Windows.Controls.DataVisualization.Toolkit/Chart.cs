// Stand-in for System.Windows.Controls.DataVisualization.Charting.Chart (WPF Toolkit charting
// assembly System.Windows.Controls.DataVisualization.Toolkit, not served here). The chart lays its
// series over one another in its plot area; each series draws itself.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls.DataVisualization.Charting
{
    [ContentProperty("Series")]
    public class Chart : FrameworkElement
    {
        public static readonly DependencyProperty LegendStyleProperty =
            DependencyProperty.Register(nameof(LegendStyle), typeof(Style), typeof(Chart), new PropertyMetadata(null));

        private readonly Grid _plotArea = new Grid();

        public Chart()
        {
            Series = new ObservableCollection<ColumnSeries>();
            Series.CollectionChanged += Series_CollectionChanged;
            AddLogicalChild(_plotArea);
            AddVisualChild(_plotArea);
        }

        /// <summary>
        /// The series shown in the chart.
        /// </summary>
        public ObservableCollection<ColumnSeries> Series { get; }

        /// <summary>
        /// Style of the legend. This chart draws no legend, so the style is only kept.
        /// </summary>
        public Style LegendStyle
        {
            get { return (Style)GetValue(LegendStyleProperty); }
            set { SetValue(LegendStyleProperty, value); }
        }

        private void Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _plotArea.Children.Clear();
            foreach (ColumnSeries series in Series)
                _plotArea.Children.Add(series);
        }

        protected override IEnumerator LogicalChildren
        {
            get { yield return _plotArea; }
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            return _plotArea;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            _plotArea.Measure(availableSize);
            return _plotArea.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _plotArea.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
