/*
 * A thin progress bar, 5 units high, whose foreground colour follows its value in bands of twenty:
 * red up to 20, dark orange up to 40, orange up to 60, green up to 80 and dark green above that.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CysaTia
{
    class PasswordStrengthBar : System.Windows.Controls.ProgressBar
    {
        public PasswordStrengthBar()
        {
            this.Height = 5;
        }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);

            // Each band's upper bound is inclusive, so a value of 40 is dark orange and 40.5 is
            // orange; anything above 80 reaches the final else branch.
            if (newValue <= 20)
            {
                this.Foreground = System.Windows.Media.Brushes.Red;
            }
            else if (newValue > 20 && newValue <= 40)
            {
                this.Foreground = System.Windows.Media.Brushes.DarkOrange;
            }
            else if (newValue > 40 && newValue <= 60)
            {
                this.Foreground = System.Windows.Media.Brushes.Orange;
            }
            else if (newValue > 60 && newValue <= 80)
            {
                this.Foreground = System.Windows.Media.Brushes.Green;
            }
            else
            {
                this.Foreground = System.Windows.Media.Brushes.DarkGreen;
            }
        }
    }
}
