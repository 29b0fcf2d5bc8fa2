// Written from its caller (the type was missing): the check of the e-mail address entered at the
// user registration.
using System.Text.RegularExpressions;

namespace CysaTia
{
    public static class RegexUtilities
    {
        /// <summary>
        /// Eine Adresse der Form name@domain.tld: ein Teil vor dem @, nach dem @ mindestens zwei
        /// durch Punkte getrennte, nicht leere Teile, nirgends Leerzeichen oder ein weiteres @.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            return Regex.IsMatch(email, @"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)+$");
        }
    }
}
