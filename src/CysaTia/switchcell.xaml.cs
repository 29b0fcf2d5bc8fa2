/*
 * Lays out a title, a subtitle and a switch as one settings row. Its values are dependency
 * properties that the XAML binds through the control itself as DataContext. Releasing the left
 * mouse button over the row, or clicking the switch, raises a bubbling Click routed event, but
 * only the row click flips Checked in code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CysaTia
{
    /// <summary>
    /// Interaction logic for switchcell.xaml
    /// </summary>
    public partial class SwitchCell : UserControl
    {
        // Using a DependencyProperty as the backing store for SeparatorVisible.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SeparatorVisibleProperty =
            DependencyProperty.Register("SeparatorVisible", typeof(Visibility), typeof(SwitchCell), 
                new FrameworkPropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty TitleProperty =
           DependencyProperty.Register("Title", typeof(string), typeof(SwitchCell),
               new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// Registered as SubTitle to match the CLR property name that bindings and styles use, not
        /// the field name.
        /// </summary>
        public static readonly DependencyProperty SubtitleProperty =
           DependencyProperty.Register("SubTitle", typeof(string), typeof(SwitchCell),
               new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// Defaults to false; SeparatorVisible defaults to Collapsed and the text properties to
        /// empty strings.
        /// </summary>
        public static readonly DependencyProperty CheckedProperty =
           DependencyProperty.Register("Checked", typeof(bool), typeof(SwitchCell),
               new FrameworkPropertyMetadata(false));

        public Visibility SeparatorVisible
        {
            get { return (Visibility)GetValue(SeparatorVisibleProperty); }
            set { SetValue(SeparatorVisibleProperty, value); }
        }

        public string Title
        {
            get => GetValue(TitleProperty) as string;
            set => SetValue(TitleProperty, value);
        }

        public string SubTitle
        {
            get => GetValue(SubtitleProperty) as string;
            set=> SetValue(SubtitleProperty, value);
        }
        public bool Checked
        {
            get => (bool)GetValue(CheckedProperty);
            set => SetValue(CheckedProperty, value);
        }

        public SwitchCell()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// The event bubbles, so a parent can handle Click for all cells in one place and find the
        /// cell from the event's source.
        /// </summary>
        public static RoutedEvent ClickEvent =
           EventManager.RegisterRoutedEvent("Click",
               RoutingStrategy.Bubble, 
               typeof(RoutedEventHandler), 
               typeof(SwitchCell));

        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        protected virtual void OnClick(bool SwitchClicked)
        {
            // When the switch itself was clicked, Checked is left alone here. When the row was
            // clicked, it is inverted before listeners run, so false becomes true.
            if(!SwitchClicked)
                Checked = !Checked;

            // The event source is this cell, not the inner element that was clicked.
            RoutedEventArgs newEventArgs = new RoutedEventArgs(SwitchCell.ClickEvent, this);
            RaiseEvent(newEventArgs);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // this is called when clicking on this element
            base.OnMouseLeftButtonUp(e);
            OnClick(false);
        }

        private void Switch_Click(object sender, RoutedEventArgs e)
        {
            OnClick(true);
        }
    }
}
