/*
 * A setup window whose start button fades out over App.AnimationDuration milliseconds and is then
 * swapped for a progress bar.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Media.Animation;

namespace CysaTia
{
    /// <summary>
    /// Interaction logic for MSISetup.xaml
    /// </summary>
    public partial class MSISetup : MetroWindow
    {
        public MSISetup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The button is hidden and the progress bar shown only once the fade-out completes; the
        /// 0-to-1 animation starts after that, on the button's opacity, with the same duration.
        /// </summary>
        private void BtnSetupStart_Click(object sender, RoutedEventArgs e)
        {
            DoubleAnimation hideButtonAnimation = new DoubleAnimation(1, 0, new Duration(System.TimeSpan.FromMilliseconds(App.AnimationDuration)));
            DoubleAnimation showProgressAnimation = new DoubleAnimation(0, 1, new Duration(System.TimeSpan.FromMilliseconds(App.AnimationDuration)));

            hideButtonAnimation.Completed += (s, a) =>
            {
                btnSetupStart.Visibility = Visibility.Hidden;
                ProgressBar.Visibility = Visibility.Visible;
                btnSetupStart?.BeginAnimation(OpacityProperty, showProgressAnimation);
            };

            btnSetupStart?.BeginAnimation(OpacityProperty, hideButtonAnimation);
        }
    }
}
