/*
 * Works out what kind of mail client handles mail on this machine and caches the result in the
 * static mailClientTyp, where NotRead means not yet determined. getDefaultMailClient returns the
 * cached value, or, while the value is still NotRead, runs getMailClientInstalled. That method
 * reads several registry locations and then asks the shell association API for the .eml, mailto
 * and start-menu mail handlers. Every value it reads is also recorded in the caller's dictionary,
 * and ShellOpenCommand keeps the mailto open command as shared static state. Each lookup step has
 * its own try/catch, so a failed read is logged and the next step still runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace CysaTia
{
    public static class DefaultMail
    {
        public enum MailClientTyp
        {
            Outlook, MAPI, Windows10, Thunderbird, NoMailClient, unknown, NotRead
        }
        public static MailClientTyp mailClientTyp = MailClientTyp.NotRead;
        /// <summary>
        /// Set by getMailClientInstalled from the per-user mailto shell\open\command value. It
        /// stays empty until then, or when that key is missing.
        /// </summary>
        public static string ShellOpenCommand = "";
        public static MailClientTyp getDefaultMailClient()
        {
            if (mailClientTyp != MailClientTyp.NotRead)
                return mailClientTyp;

            var InstallInfo = new Dictionary<string, string>();
            // The dictionary only satisfies the callee's signature. The result comes from the
            // static field that getMailClientInstalled sets.
            getMailClientInstalled( ref InstallInfo);
            LibFunctions.Tracer.Info(string.Format("DefaultMailClient Typ:{0} ShellOpenCommand:{1} ", mailClientTyp, ShellOpenCommand));
            return mailClientTyp;
        }

        /// <summary>
        /// Unlike getDefaultMailClient, this method neither checks the cache nor resets
        /// mailClientTyp first, so a value from an earlier call can be returned by the Windows 10
        /// shortcut near the end. Adding a key that InstallInfo already holds throws, and the
        /// enclosing try logs it, so reusing one dictionary skips the entries of each step where
        /// that happens.
        /// </summary>
        public static MailClientTyp getMailClientInstalled(ref Dictionary<string, string> InstallInfo)
        {
            Microsoft.Win32.RegistryKey key;
            string GMXwebdesk = "";
            string DefaultMailAppHKLM = "";
            string DefaultMailAppHKCU = "";

            //HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice Progid
            //	Outlook	                    kein       OutlookUrl\UserChoice	OutlookUrl\shell\open\command      Microsoft Outlook 
            //  Thunderbird Mozilla Mail    Eintrag 	Thunderbird.Url.mailto.6HLMUOAIFPJUIBKLA7C6MDCKE	Muss geparst werden	Mozilla Thunderbird
            // GMX Webdesk	                kein Eintrag	MailTo	nein	                                     KEINE
            // HKCU Clients Mail
            // HKLM Clients Mail	Microsoft Outlook	            Microsoft Outlook	Microsoft Outlook.Application.16
            // Mozilla Thunderbird	        Mozilla Thunderbird	Mozilla Thunderbird	Mozilla Thunderbird
            // GMX Webdesk	                WEBMAIL                    WEBMAIL	MailTo
            // IApplicationAssociationRegistration => AT_FILEEXTENSION .eml
            // Outlook	 Outlook Handle
            // Thunderbird leer

            string DefaultMailAppUserChoice = "";
            try
            {
                // The per-user mailto UserChoice key holds a ProgId. The default value of that
                // ProgId under HKEY_CLASSES_ROOT names the app, and when it is empty, the ProgId's
                // Application subkey supplies ApplicationDescription instead.
                key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice");
                if (key != null)
                { 
                    string Progid = (string)key.GetValue("ProgId");
                    key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(Progid);
                    if (key != null)
                    {
                        DefaultMailAppUserChoice = (string)key.GetValue("");
                        if (string.IsNullOrEmpty(DefaultMailAppUserChoice))
                        {
                            Progid = Progid + @"\Application";
                            key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(Progid);
                            if (key != null)
                                DefaultMailAppUserChoice = (string)key.GetValue("ApplicationDescription");
                        }
                        InstallInfo.Add("DefaultMailAppUserChoice", DefaultMailAppUserChoice);
                    }
                }
             }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("DefaultMail DefaultMailAppUserChoice ", ex);
            }

            try
            {
                // The HKCU and HKLM Clients\mail default values are only recorded and logged. The
                // decision below does not use them.
                key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Clients\mail");
                if (key != null)
                {
                    DefaultMailAppHKCU = (string)key.GetValue("");
                    InstallInfo.Add("DefaultMailAppHKCU", DefaultMailAppHKCU);
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("DefaultMail DefaultMailAppHKCU ", ex);
            }
            try
            {
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\mail");
                if (key != null)
                {
                    DefaultMailAppHKLM = (string)key.GetValue("");
                    InstallInfo.Add("DefaultMailAppHKLM", DefaultMailAppHKLM);
                }
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("DefaultMail DefaultMailAppHKLM ", ex);
            }

            LibFunctions.Tracer.Info(string.Format("getDefaultMailClient DefaultMailAppHKCU:{0} DefaultMailAppHKLM:{1} DefaultMailAppUserChoice:{2}", DefaultMailAppHKCU, DefaultMailAppHKLM, DefaultMailAppUserChoice));

            try
            {
               // The default value of the per-user mailto class is matched against the text that
               // selects Thunderbird. Its shell open command decides between MAPI and Outlook.
               key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Classes\mailto");           
           
                if (key != null)
                {
                    GMXwebdesk = (string)key.GetValue("");
                    key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Classes\mailto\shell\open\command");
                    if (key != null)
                    {
                        ShellOpenCommand = (string)key.GetValue("");
                        InstallInfo.Add("ShellOpenCommand", ShellOpenCommand);
                        if (!string.IsNullOrEmpty(ShellOpenCommand))
                        {
                            // Any non-empty open command counts as MAPI, unless it contains
                            // "Outlook" in any letter case. In that case the method returns
                            // Outlook at once.
                            mailClientTyp = MailClientTyp.MAPI;
                            if (ShellOpenCommand.IndexOf("Outlook", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                mailClientTyp = MailClientTyp.Outlook;
                                return mailClientTyp;
                            }
                        }
                        // This is reached even when the open command is empty, so a mailto class
                        // whose default value contains "Thunderbird" returns Thunderbird whatever
                        // the command says.
                        if (GMXwebdesk.IndexOf("Thunderbird", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            mailClientTyp = MailClientTyp.Thunderbird;
                            return mailClientTyp;
                        }
                    }
                    // Reached only when neither early return happened. A missing command key
                    // leaves mailClientTyp unchanged at this point.
                    InstallInfo.Add("mailto", GMXwebdesk);
                }
                else
                {
                    // keine Registry Eintrag
                    InstallInfo.Add("mailto", "Empty");
                    // With no per-user mailto class at all the type becomes NoMailClient. Off
                    // Windows 10 the association votes below still replace it.
                    mailClientTyp = MailClientTyp.NoMailClient;
                }
                if (mailClientTyp == MailClientTyp.NotRead && !string.IsNullOrEmpty(ShellOpenCommand))
                {
                    mailClientTyp = MailClientTyp.unknown;
                }
                LibFunctions.Tracer.Info(string.Format("getDefaultMailClient {0} mailClientTyp:{1} {2} ", GMXwebdesk, mailClientTyp, ShellOpenCommand));
            }
            catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("DefaultMail getMailClientInstalled ", ex);
            }

            // Three effective-default queries follow. Each adds a vote to OutlookHandle when the
            // returned ProgId contains "Outlook", or to WindowsHandle when it does not start with
            // AppX.
            var myApplicationAssociationRegistration = (IApplicationAssociationRegistration)new ApplicationAssociationRegistration();
            string pszAssoc;
            int OutlookHandle = 0;
            int WindowsHandle = 0;

            // handle when the application is the handler for .eml files
            try
            {
                myApplicationAssociationRegistration.QueryCurrentDefault(".eml", ASSOCIATIONTYPE.AT_FILEEXTENSION, ASSOCIATIONLEVEL.AL_EFFECTIVE, out pszAssoc);
                InstallInfo.Add("Mail EML", pszAssoc);
                if (pszAssoc.IndexOf("Outlook", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    OutlookHandle++;
                }
                else if (!pszAssoc.StartsWith("AppX"))
                {
                    // A ProgId that starts with AppX counts toward neither total.
                    WindowsHandle++;
                }
                LibFunctions.Tracer.Info("getDefaultMailOutlook .eml handler: " + pszAssoc);
            }
            catch (System.Exception ex)
            {
                LibFunctions.Tracer.LogException("getDefaultMailOutlook .eml handler", ex);
            }
            try
            {
                // is the application the handler for mailto URLs?
                myApplicationAssociationRegistration.QueryCurrentDefault("mailto", ASSOCIATIONTYPE.AT_URLPROTOCOL, ASSOCIATIONLEVEL.AL_EFFECTIVE, out pszAssoc);
                InstallInfo.Add("Mail mailTo", pszAssoc);
                if (pszAssoc.IndexOf("Outlook", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    OutlookHandle++;
                }
                else if (!pszAssoc.StartsWith("AppX"))
                {
                    WindowsHandle++;
                }
                LibFunctions.Tracer.Info("getDefaultMailOutlook mailto handler: " + pszAssoc);
            }
            catch (System.Exception ex)
            {
                LibFunctions.Tracer.LogException("getDefaultMailOutlook mailto handler", ex);
            }
            try
            {
                // is the application the handler for Start menu links?
                myApplicationAssociationRegistration.QueryCurrentDefault("Mail", ASSOCIATIONTYPE.AT_STARTMENUCLIENT, ASSOCIATIONLEVEL.AL_EFFECTIVE, out pszAssoc);
                InstallInfo.Add("Mail StartApp", pszAssoc);
                if (pszAssoc.IndexOf("Outlook", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    OutlookHandle++;
                }
                else if (!pszAssoc.StartsWith("AppX"))
                {
                    WindowsHandle++;
                }
                LibFunctions.Tracer.Info("getDefaultMailOutlook Mail StartApp handler: " + pszAssoc);
            }
            catch (System.Exception ex)
            {
                LibFunctions.Tracer.LogException("getDefaultMailOutlook Mail StartApp  handler", ex);
            }
            // On Windows 10, a type already set from the registry wins over the association votes.
            // Elsewhere, or while the type is still NotRead, the votes decide.
            if( App.IsWin10 && mailClientTyp != MailClientTyp.NotRead)
                return mailClientTyp;
            // Any Outlook vote wins. For example, .eml giving an Outlook ProgId, mailto giving an
            // AppX ProgId and the start menu giving another client yields OutlookHandle 1 and
            // WindowsHandle 1, so the result is Outlook. With no votes at all, as when every
            // handler is AppX, the result is Windows10.
            if (OutlookHandle > 0)
                mailClientTyp = MailClientTyp.Outlook;
            else if (WindowsHandle > 0)
                mailClientTyp = MailClientTyp.MAPI;
            else
                mailClientTyp = MailClientTyp.Windows10;
            return mailClientTyp;
        }
    }
}
