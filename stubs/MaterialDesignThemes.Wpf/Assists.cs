// Stand-in for the MaterialDesignThemes.Wpf assist classes: attached properties that the program
// sets on its controls. ShadowAssist gives the element a drop shadow of the chosen depth.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MaterialDesignThemes.Wpf
{
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
            "Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null));

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);
    }

    public static class ButtonProgressAssist
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached(
            "Value", typeof(double), typeof(ButtonProgressAssist), new FrameworkPropertyMetadata(0.0));

        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.RegisterAttached(
            "IsIndeterminate", typeof(bool), typeof(ButtonProgressAssist), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsIndicatorVisibleProperty = DependencyProperty.RegisterAttached(
            "IsIndicatorVisible", typeof(bool), typeof(ButtonProgressAssist), new FrameworkPropertyMetadata(false));

        public static double GetValue(DependencyObject element) => (double)element.GetValue(ValueProperty);

        public static void SetValue(DependencyObject element, double value) => element.SetValue(ValueProperty, value);

        public static bool GetIsIndeterminate(DependencyObject element) => (bool)element.GetValue(IsIndeterminateProperty);

        public static void SetIsIndeterminate(DependencyObject element, bool value) => element.SetValue(IsIndeterminateProperty, value);

        public static bool GetIsIndicatorVisible(DependencyObject element) => (bool)element.GetValue(IsIndicatorVisibleProperty);

        public static void SetIsIndicatorVisible(DependencyObject element, bool value) => element.SetValue(IsIndicatorVisibleProperty, value);
    }

    public static class TextFieldAssist
    {
        public static readonly DependencyProperty DecorationVisibilityProperty = DependencyProperty.RegisterAttached(
            "DecorationVisibility", typeof(Visibility), typeof(TextFieldAssist), new FrameworkPropertyMetadata(Visibility.Visible));

        public static Visibility GetDecorationVisibility(DependencyObject element) => (Visibility)element.GetValue(DecorationVisibilityProperty);

        public static void SetDecorationVisibility(DependencyObject element, Visibility value) => element.SetValue(DecorationVisibilityProperty, value);
    }

    public enum ShadowDepth
    {
        Depth0 = 0,
        Depth2 = 2,
    }

    public static class ShadowAssist
    {
        public static readonly DependencyProperty ShadowDepthProperty = DependencyProperty.RegisterAttached(
            "ShadowDepth", typeof(ShadowDepth), typeof(ShadowAssist),
            new FrameworkPropertyMetadata(ShadowDepth.Depth0, OnShadowDepthChanged));

        public static ShadowDepth GetShadowDepth(DependencyObject element) => (ShadowDepth)element.GetValue(ShadowDepthProperty);

        public static void SetShadowDepth(DependencyObject element, ShadowDepth value) => element.SetValue(ShadowDepthProperty, value);

        private static void OnShadowDepthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element)
                return;

            int depth = (int)(ShadowDepth)e.NewValue;
            // Unlike the library, where ShadowAssist only stores the depth and control templates
            // draw the shadow from it, this stub writes the element's Effect itself, replacing any
            // Effect already set. Depth0 clears the Effect. Depth2 gives a black shadow 2 units
            // straight down with BlurRadius 8 and opacity 0.35.
            element.Effect = depth == 0
                ? null
                : new DropShadowEffect
                {
                    Color = Colors.Black,
                    Direction = 270,
                    ShadowDepth = depth,
                    BlurRadius = depth * 4,
                    Opacity = 0.35,
                };
        }
    }
}
