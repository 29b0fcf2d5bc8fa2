using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

//Global class for application functions
namespace CysaTia
{
   public static class Helper
   {
		/// <summary>
		/// Remove space (" ") characters ("TRIM")
		/// </summary>
		public static string RemoveEmptySpaces(this string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return "";
			// Removes every space, not only at the ends: " A B " gives "AB".
			return text.Replace(" ", "");
		}

		/// <summary>
		/// Zerlegt einen Semikolnseparierten Inputstring in ein String-Array (auch mit leeren ""-Einträgen).
		/// Escaped " wird behandelt (toleriert, aber nicht interpretiert). Im Falle " wird dafür das ; als Textinhalt interpretiert.
		/// </summary>
		public static string[] SplitCSV(string sCSVLine)
		{
            bool bEscape = false;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            List<string> sFields = new List<string>();

            // A null line throws.
            foreach (char c in sCSVLine.ToCharArray())
            {
                if (c == ';' && bEscape == false)
                {
                    sFields.Add(sb.ToString());
                    sb = new System.Text.StringBuilder();
                }
                else if (c == '\"')
                {
                    bEscape = !bEscape;
                }
                else
                {
                    sb.Append(c);
                }
            }
			// Adds the field after the last separator, so an empty line gives one empty field.
			sFields.Add(sb.ToString()); //letztes Element fehlt sonst
			return sFields.ToArray();
		}
		/// <summary>
		/// https://stackoverflow.com/questions/6145888/how-to-bind-an-enum-to-a-combobox-control-in-wpf
		/// </summary>
		/// <param name="enumType"></param>
		/// <returns></returns>
		public static object[] GetValuesAndDescriptions(Type enumType)
		{
			// Every enum member must have a DescriptionAttribute, otherwise First() throws.
			var enumValues = Enum.GetValues(enumType)
				.Cast<object>()
				.Select(value => new
				{
					Value = value,
					Description = enumType
									.GetMember(value.ToString())[0]
									.GetCustomAttributes(typeof(DescriptionAttribute), true)
									.Cast<DescriptionAttribute>()
									.First()
									.Description
				})
				.ToArray();
			return enumValues;
		}

		/// <summary>
		/// https://stackoverflow.com/questions/3390691/what-is-the-usefulness-of-adornerlayer-both-windowlevel-and-controllevel
		/// </summary>
		public static void TryRemoveAdorner<T>(this UIElement element) where T : Adorner
		{
			AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);

			if (layer != null)
				RemoveAdorners<T>(layer, element);
		}

		public static void RemoveAdorners<T>(this AdornerLayer layer, UIElement element) where T : Adorner
		{
			Adorner[] adorners = layer.GetAdorners(element);

			if (adorners == null)
				return;

			// Walks backwards because Remove changes the layer while the loop runs.
			for (int i = adorners.Length - 1; i >= 0; i--)
			{
				if (adorners[i] is T)
					layer.Remove(adorners[i]);
			}
		}

		/// <summary>
		/// Does nothing if the element has no adorner layer yet (not in the visual tree); errors
		/// from Add are ignored.
		/// </summary>
		public static void TryAddAdorner<T>(this UIElement element, Adorner adorner) where T : Adorner
		{
			AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);

			if (layer != null)
				try
				{
                    layer.Add(adorner);
				}
				catch (Exception ex)
				{
				}
		}

        public static bool HasAdorner<T>(this AdornerLayer layer, UIElement element) where T : Adorner
        {
            Adorner[] adorners = layer.GetAdorners(element);

            if (adorners == null)
                return false;

            for (int i = adorners.Length - 1; i >= 0; i--)
            {
                if (adorners[i] is T)
					return true;
			}
            return false;
        }

		/// <summary>
		/// Removes every adorner on the element, whatever its type.
		/// </summary>
		public static void RemoveAdorners(this AdornerLayer layer, UIElement element)
		{
			Adorner[] adorners = layer.GetAdorners(element);
			if (adorners == null)
				return;

			foreach (var adorner in adorners)
				layer.Remove(adorner);
		}
	}

    /// <summary>
    /// Static class IbanHelper provides methods to format and check IBANs, also semicolon-separated lists of them
    /// </summary>
    public static class IbanHelper
	{
		public static string FormatIban(string iban)
		{
            if (string.IsNullOrWhiteSpace(iban))
				return "";

			iban = iban.Replace(" ", "").ToUpper();
            // Groups in blocks of 4: "de89370400440532013000" gives "DE89 3704 0044 0532 0130 00".
            return System.Text.RegularExpressions.Regex.Replace(iban, ".{4}", "$0 ").Trim();
        }

        /// <summary>
        /// Checks whether all semicolon-separated IBANs are valid
        /// </summary>
        public static bool IbansValid(this string ibans)
		{
			// An empty list counts as invalid, so at least one entry is needed.
			if (string.IsNullOrWhiteSpace(ibans))
				return false;

			var l = ibans.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			// Each entry is checked as it stands; spaces around a semicolon stay in the IBAN
			// passed to CheckIban.
			foreach (var s in l)
				if (!App.databaseManager.CheckIban(s?.ToUpper()))
					return false;
			return true;
		}

        /// <summary>
        /// Selects the first valid IBAN from semicolon-separated IBANs, otherwise the first entry
        /// </summary>
        public static string SelectIbanFromMultiple(string ibans)
        {
            if (string.IsNullOrWhiteSpace(ibans))
                return "";

            var l = ibans.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var s in l)
                if (App.databaseManager.CheckIban(s?.ToUpper())) return FormatIban(s);

            // The fallback entry is returned raw, not formatted.
            return l.Length > 0 ? l[0] : "";
        }

        /// <summary>
        /// Loads semicolon-separated IBANs for multi-display
        /// </summary>
        public static string LoadIbans(string ibans)
        {
            if (string.IsNullOrWhiteSpace(ibans))
                return "";

            var l = ibans.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            string lRet = "";

            // Valid IBANs are joined by "; "; invalid entries are appended after a single space,
            // so they cannot be split back out.
            foreach (var s in l)
                if (App.databaseManager.CheckIban(s?.ToUpper())) lRet += (string.IsNullOrWhiteSpace(lRet) ? "" : "; ") + FormatIban(s);
                else lRet += " " + s;

            return lRet;
        }

    }

    /// <summary>
    /// Validation rule for empty input (if needed)
    /// </summary>
    /// <seealso cref="System.Windows.Controls.ValidationRule" />
    public class NotEmptyValidationRule : System.Windows.Controls.ValidationRule
	{
		#region Public Methods

		/// <summary>
		/// When overridden in a derived class, performs validation checks on a value.
		/// </summary>
		/// <param name="value">The value from the binding target to check.</param>
		/// <param name="cultureInfo">The culture to use in this rule.</param>
		/// <returns>
		/// A <see cref="T:System.Windows.Controls.ValidationResult" /> object.
		/// </returns>
		public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
		{
			// Whitespace-only text counts as empty; null is allowed and treated as empty.
			if (!string.IsNullOrWhiteSpace((value ?? "").ToString()))
				return System.Windows.Controls.ValidationResult.ValidResult;
			return new System.Windows.Controls.ValidationResult(false, "Text darf nicht leer sein.");
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Validation rule for max number of chars for a tag
    /// </summary>
    /// <seealso cref="System.Windows.Controls.ValidationRule" />
    public class TagMaxNumberCharRule : System.Windows.Controls.ValidationRule
	{
		#region Public Methods

		/// <summary>
		/// Validates Tags by max length check
		/// </summary>
		public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
		{
			// A value of 40 characters still passes, 41 fails; a null value throws.
			if (value.ToString().Length <= 40)
				return System.Windows.Controls.ValidationResult.ValidResult;
			return new System.Windows.Controls.ValidationResult(false, "Maximal 40 Zeichen erlaubt.");
        }

        #endregion Public Methods
    }

    public static class UIStyles
    {
        //Styles are chosen on startup:
        public static Style TabSelected;
        public static Style TabUnSelected;
        public static Style MainToolbarItemSelected;
        public static Style MainToolbarItemUnSelected;
        public static Style ProgressBarCircle;
        public static Style TextBoxConstantBorder;       
        public static Style PasswordBoxConstantBorder;

        //Tags und ihr Verhalten benötigen Brushes
        public static Brush TagsUnderlineFocused;
        public static Brush TagsUnderlineUnfocused;

        //Um Programmstart zu beschleunigen, alle mögliche Dinge einmal am Anfang, wie z.B. den Zoombutton
        public static System.Windows.Controls.Image ZoomButtonIcon;

        public static System.Windows.DataTemplate StampLikeAppTemplate;

        public static System.Windows.DataTemplate StampAppTemplate;
        public static System.Windows.Media.SolidColorBrush AccentColor;
        public static System.Windows.Media.SolidColorBrush DarkAccentColor;
        public static System.Windows.Media.SolidColorBrush PrimaryColor;
        public static System.Windows.Media.SolidColorBrush MaterialDesignPaperBrush;

        /// <summary>
        /// Styles are chosen on startup:
        /// </summary>
        public static void Init()
        {
            TabSelected = MainToolbarItemSelected = System.Windows.Application.Current.FindResource("MaterialDesignRaisedButton") as System.Windows.Style;            
            TabUnSelected = MainToolbarItemUnSelected = System.Windows.Application.Current.FindResource("MaterialDesignRaisedDarkButton") as System.Windows.Style;
            ProgressBarCircle = System.Windows.Application.Current.FindResource("MaterialDesignCircularProgressBar") as System.Windows.Style;
            TextBoxConstantBorder = System.Windows.Application.Current.FindResource("MaterialDesignTextBoxConstantBorder") as System.Windows.Style;     
            PasswordBoxConstantBorder = System.Windows.Application.Current.FindResource("MaterialDesignPasswordBoxConstantBorder") as System.Windows.Style;     
            TagsUnderlineFocused = System.Windows.Application.Current.FindResource("SecondaryAccentBrush") as System.Windows.Media.Brush;
            // Freezing makes the shared brushes read-only and usable across threads; a failed cast
            // leaves null and throws here.
            if (TagsUnderlineFocused.CanFreeze) TagsUnderlineFocused.Freeze();
            TagsUnderlineUnfocused = System.Windows.Application.Current.FindResource("MaterialDesignTextBoxBorder") as System.Windows.Media.Brush;
            if (TagsUnderlineUnfocused.CanFreeze) TagsUnderlineUnfocused.Freeze();            
            // One Image instance is shared; it can only sit in one button at a time.
            ZoomButtonIcon = new Image() { Width = 30, Height = 30 };
            StampLikeAppTemplate = System.Windows.Application.Current.FindResource("StampLikeAppTemplate") as System.Windows.DataTemplate;            
            StampAppTemplate = System.Windows.Application.Current.FindResource("StampAppTemplate") as System.Windows.DataTemplate;
            // The same resource as TagsUnderlineFocused, so AccentColor is the frozen brush when
            // it is a SolidColorBrush.
            AccentColor = System.Windows.Application.Current.FindResource("SecondaryAccentBrush") as System.Windows.Media.SolidColorBrush;
            DarkAccentColor = System.Windows.Application.Current.FindResource("DarkAccentBrush") as System.Windows.Media.SolidColorBrush;
			PrimaryColor = System.Windows.Application.Current.FindResource("PrimaryBrush") as System.Windows.Media.SolidColorBrush;
            MaterialDesignPaperBrush = System.Windows.Application.Current.FindResource("MaterialDesignPaper") as System.Windows.Media.SolidColorBrush;            
        }

        /// <summary>
        /// Button-Styles im MainToolbar, if selected
        /// </summary>
        /// <param name="bSelected"></param>
        /// <returns></returns>
        public static System.Windows.Style MainToolbarButtonStyle(bool bSelected)
        {
            if (!bSelected)
                return MainToolbarItemUnSelected;
            return MainToolbarItemSelected;
        }

        /// <summary>
        /// Tab control Styles
        /// </summary>
        public static System.Windows.Style TabStyle(bool bSelected)
        {
            if (!bSelected)
                return TabUnSelected;
            return TabSelected;
        }

        /// <summary>
        /// Tag attribute control Styles for underlining 
        /// </summary>
        public static System.Windows.Media.Brush TagsUnderlineStyle(bool bSelected)
        {
            if (!bSelected)
                return TagsUnderlineUnfocused;
            return TagsUnderlineFocused;
        }
        /// <summary>
        /// UI Helper for setting current icon in ZoomSize button frame
        /// </summary>
        public static void SetCurrentZoomButtonIcon(System.Windows.Controls.Button b, bool bZoomFit)
        {
            // Runs on the UI thread so the button can be updated from any thread; Invoke blocks
            // until done.
            System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                // A new BitmapImage is made on each call; the icon shows the mode that the button
                // switches to.
                ZoomButtonIcon.Source = bZoomFit ? new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/Vellaza;component/Images/maxWidth.png")) : new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/Vellaza;component/Images/fitSize.png"));
                string sLang = bZoomFit ? "Maximale Breite" : "Ganze Seite";
                b.Content = ZoomButtonIcon;                
                b.ToolTip = sLang;
            }));
        }
      
    }
}
