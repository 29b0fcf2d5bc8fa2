// Stand-in for the MaterialDesignThemes.Wpf controls Chip, Card, ColorZone, PackIcon (with
// PackIconKind) and PopupEx. Their look comes from Themes/Generic.xaml; PackIcon draws a blank glyph.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>A rounded chip showing its content, with a delete button when IsDeletable.</summary>
    [TemplatePart(Name = DeleteButtonPartName, Type = typeof(ButtonBase))]
    public class Chip : ButtonBase
    {
        private const string DeleteButtonPartName = "PART_DeleteButton";

        public static readonly DependencyProperty IsDeletableProperty = DependencyProperty.Register(
            nameof(IsDeletable), typeof(bool), typeof(Chip), new PropertyMetadata(false));

        private ButtonBase _deleteButton;

        static Chip()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Chip), new FrameworkPropertyMetadata(typeof(Chip)));
        }

        public bool IsDeletable
        {
            get => (bool)GetValue(IsDeletableProperty);
            set => SetValue(IsDeletableProperty, value);
        }

        /// <summary>Raised when the delete button of a deletable chip is pressed.</summary>
        public event RoutedEventHandler DeleteClick;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_deleteButton != null)
                _deleteButton.Click -= DeleteButton_Click;
            _deleteButton = GetTemplateChild(DeleteButtonPartName) as ButtonBase;
            if (_deleteButton != null)
                _deleteButton.Click += DeleteButton_Click;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The inner click is not the chip's own Click.
            e.Handled = true;
            DeleteClick?.Invoke(this, new RoutedEventArgs());
        }
    }

    /// <summary>Content on a raised sheet.</summary>
    public class Card : ContentControl
    {
        static Card()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
        }
    }

    /// <summary>Content on a coloured background.</summary>
    public class ColorZone : ContentControl
    {
        static ColorZone()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorZone), new FrameworkPropertyMetadata(typeof(ColorZone)));
        }
    }

    public enum PackIconKind
    {
        ArrowLeft,
        Close,
        ContentSave,
        Email,
        Pin,
        PinOutline,
        Plus,
        TagOutline,
        TextBoxRemoveOutline,
    }

    /// <summary>An icon of the given Kind; this stand-in keeps the icon's place with a blank glyph.</summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon));

        static PackIcon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(typeof(PackIcon)));
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }

    public class PopupEx : Popup
    {
    }
}
