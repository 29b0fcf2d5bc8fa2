/*
 * Reads and writes registry values through one shared key field. Open, Create and ReadMailtoSyntax
 * set that key, and the value getters and setters then act on whichever key was set last,
 * returning false, null, an empty string or a default while none is open. Open and Create work
 * under HKEY_CURRENT_USER with write access. On top of this, SetBrowserVersion replaces a missing
 * or low browser-emulation entry for the executable with a value derived from the installed
 * Internet Explorer version. Failures are logged, and the tracer's result is passed back as the
 * method's return value.
 */
using System;
using Microsoft.Win32;

namespace CysaTia
{
    public class WindowsRegistry
    {
        /// <summary>
        /// Current key shared by the instance methods; each Open, Create or ReadMailtoSyntax call
        /// replaces it.
        /// </summary>
        RegistryKey Key;

        /// <summary>
        /// Reads four version values from the local machine's Internet Explorer key and returns the
        /// highest major number found, or 0 if none parses. For example, values 11.0.x and 9.11.x
        /// give 11 and 9, so the result is 11.
        /// </summary>
        public static int GetBrowserVersion()
        {
            String sPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer";
            String[] sValues = { "svcVersion", "svcUpdateVersion", "Version", "W2kVersion" };
            int nMax = 0;
            for (int i = 0; i < sValues.Length; i++)
            {
                string sValue = sValues[i];
                string sNumber = Convert.ToString(Microsoft.Win32.Registry.GetValue(sPath, sValue, "0"));
                if (sNumber == null) continue;
                LibFunctions.Tracer.Info(String.Format("GetBrowserVersion {0}: {1}", sValue, sNumber));
                int n = sNumber.IndexOf('.');    // z.B. Version = 11.0.17763.1000
                // Only the part before the first dot is parsed; when there is no dot, the whole
                // string is parsed.
                if (n>0) sNumber = sNumber.Substring(0,n);
                int nNumber = 0;
                if ( int.TryParse(sNumber, out nNumber) )
                  nMax = Math.Max(nMax, nNumber);
            }
            return nMax;
        }

        /// <summary>
        /// Makes sure the per-user FEATURE_BROWSER_EMULATION key has a Vellaza.exe entry of at
        /// least 11111.
        /// </summary>
        public bool SetBrowserVersion()
        {
            // If the emulation key cannot be opened, its parent is opened (and created when
            // absent), then the key itself is created, which leaves Key on it.
            if (!this.Open(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
            {
                if (!this.Open(@"Software\Microsoft\Internet Explorer\Main\FeatureControl", true))
                    return LibFunctions.Tracer.Error("SetBrowserVersion Registry Key not found. Browser:"+GetBrowserVersion().ToString());
                if (!this.Create(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                    return LibFunctions.Tracer.Error("SetBrowserVersion Create Registry Key failed. Browser:" + GetBrowserVersion().ToString());
            }

            object oVal = Key.GetValue("Vellaza.exe");
            int nNO = 0;
            if (oVal != null) nNO = Convert.ToInt32(oVal);
            // An entry that is absent or below 11111 is rewritten, and an entry of 11111 or more
            // is kept.
            if (oVal == null || nNO < 11111)
            {
                int n = GetBrowserVersion();
                // Version 11 is written as 11111. Any other version n is written as n*1000+111, so
                // 10 gives 10111 and 0 (no version found) gives 111.
                if (n == 11)
                    return this.SetValue("Vellaza.exe", 11111);

                Vellaza.AppCenterManager.TrackEvent("SetBrowserVersion", n);

                LibFunctions.Tracer.Info(String.Format("SetBrowserVersion {0}", n));
                int nValue = n * 1000 + 111;
                return this.SetValue("Vellaza.exe", nValue);
            }
            // Called only for its trace output; the existing entry is left as it is.
            GetBrowserVersion();
            return true;
        }

        /// <summary>
        /// Splits the mailto open command of one of three named mail clients into an executable
        /// part and an argument part, returned as a two-element array. Either part stays empty if
        /// reading or splitting throws.
        /// </summary>
        public string[] ReadMailtoSyntax(string Client)
        {
            string sClient = "";
            string sSyntax = "";

            try
            {
                switch (Client)
                {
                    case "eM Client":
                        Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\Mail\eM Client\Protocols\mailto\shell\open\command");
                        break;
                    case "Mozilla Thunderbird":
                        Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\Mail\Mozilla Thunderbird\Protocols\mailto\shell\open\command");
                        break;
                    case "Mailbird":
                        Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\Mail\Mailbird\Protocols\mailto\shell\open\command");
                        break;
                }
                string command = (string)Key.GetValue("");
                // The +5 moves past ".exe" plus one more character, such as a closing quote.
                // Example: for "C:\x\m.exe" /mailto "%1", ".EXE" is found at 7, so the split falls
                // at 12, giving the quoted path and the remainder /mailto "%1".
                int ende = command.ToUpper().IndexOf(".EXE") + 5;
                sClient = command.Substring(0, ende);
                sSyntax = command.Substring(ende, command.Length - ende);
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("WindowsRegistry ReadMailtoSyntax", ex);
            }
            return new string[] { sClient, sSyntax };
        }

        /// <summary>
        /// Opens a current-user subkey for writing. When it does not exist, the key is created if
        /// bAutoCreate is set; otherwise the failure is logged.
        /// </summary>
        public bool Open(String sPath, bool bAutoCreate=false)
        {
            try
            {
                Key = Registry.CurrentUser.OpenSubKey(sPath, true);
            } catch (Exception ex) {
                return LibFunctions.Tracer.LogException("WindowsRegistry Open",ex);
            }
            if (Key == null)
            {
                if (!bAutoCreate)
                  return LibFunctions.Tracer.Error("WindowsRegistry Open Key == NULL "+sPath);
                return this.Create(sPath);
            }
            return true;
        }

        public bool Create(String sPath)
        {
            try
            {
                // CreateSubKey also opens the key when it already exists, so calling this on an
                // existing path just opens it.
                Key = Registry.CurrentUser.CreateSubKey(sPath, true);
            }
            catch (Exception ex)
            {
                return LibFunctions.Tracer.LogException("WindowsRegistry Create", ex);
            }
            if (Key == null)
            {
                return LibFunctions.Tracer.Error("WindowsRegistry Create Key == NULL " + sPath);
            }
            return true;
        }
        

        /// <summary>
        /// Opens the settings key under the current user for writing, without creating it.
        /// </summary>
        public bool Open()
        {
            try
            {
                Key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\PRINOFEN\\Vellaza", true);
            }
            catch (Exception ex)
            {
                return LibFunctions.Tracer.LogException("WindowsRegistry Open", ex);
            }
            if (Key == null)
            {
                return LibFunctions.Tracer.Error("WindowsRegistry Open Key == NUUL");
            }
            return true;
        }

        public bool DeleteValue(string sKey)
        {
            // Each accessor below checks Key first, so a call made before a successful Open or
            // Create returns false, null, an empty string or the default instead of throwing.
            if (Key == null) return false;
            try
            {
                Key.DeleteValue(sKey);
            }
            catch (Exception e)
            {
                return LibFunctions.Tracer.LogException("WindowsRegistry DeleteValue", e);
            }
            return true;
        }

        public bool ValueExists(string sKey)
        {
            if (Key == null) return false;
            try
            {
                // True when the value exists in the current key, whatever its type.
                return Key.GetValue(sKey) != null;
            }
            catch (Exception e)
            {
                return LibFunctions.Tracer.LogException("WindowsRegistry DeleteValue", e);
            }
        }


        /// <summary>
        /// The int, string and byte[] setters rely on RegistryKey.SetValue to infer the value kind:
        /// DWORD, string and binary respectively.
        /// </summary>
        public bool SetValue(string sKey, int nValue)
        {
            if (Key == null) return false;

            try
            {
                Key.SetValue(sKey, nValue);
            }
            catch (Exception ex)
            {
                return LibFunctions.Tracer.LogException("WindowsRegistry SetValue", ex);
            }
            return true;
        }
        public bool SetValue(string sKey, string sValue)
        {
            if (Key == null) return false;

            try
            {
                Key.SetValue(sKey, sValue);
            }
            catch (Exception ex)
            {
                return LibFunctions.Tracer.LogException("WindowsRegistry SetValue", ex);
            }
            return true;
        }
        public bool SetBinary(string sKey, byte[] data)
        {
            if (Key == null) return false;
            try
            {
                Key.SetValue(sKey, data);
            }
            catch (Exception ex)
            {
                return LibFunctions.Tracer.LogException("WindowsRegistry SetValue", ex);
            }
            return true;
        }

        public byte[] BinaryValue(string sKey)
        {
            if (Key == null) return null;
            // Returns null when the value is absent; otherwise the stored value is cast to a byte
            // array.
            return (byte[])Key.GetValue(sKey, null);
        }

        public string sValue(string sKey)
        {
            if (Key == null) return "";
            // An absent value comes back as the empty-string default; any other value is returned
            // as text.
            return Key.GetValue(sKey, "").ToString();
        }

        public int DWValue(string sKey, int nDefault)
        {
            if (Key == null) return nDefault;
            // With the empty-string default, an absent value fails TryParse and nDefault is
            // returned. A stored DWORD of 42 becomes "42" and parses to 42.
            object o = Key.GetValue(sKey, "");
            if (o == null) return nDefault;
            int nValue = nDefault;
            if (!int.TryParse(o.ToString(), out nValue)) return nDefault;
            return nValue;
        }

        }
}
