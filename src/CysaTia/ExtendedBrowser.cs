/*
 * Once the toolkit's compatible web view has loaded, switches a hosted WPF WebBrowser's underlying
 * ActiveX control to silent mode, logging the outcome and any failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CysaTia
{
    public class ExtendedBrowser : Microsoft.Toolkit.Wpf.UI.Controls.WebViewCompatible
    {
        public ExtendedBrowser()
        {
            // The work waits for Loaded so that Content is read after the control is in the visual
            // tree.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, EventArgs args)
        {
            try
            {
                //get the underlying WebBrowserControl
                dynamic activeX = null;
                // If Content is not a WebBrowser, nothing is changed and nothing is logged.
                WebBrowser wb = Content as WebBrowser;
                if (wb != null)
                {

                    // ActiveXInstance is non-public, so it is read by reflection; holding it as
                    // dynamic lets Silent be set without a COM interop type.
                    activeX = wb.GetType().InvokeMember("ActiveXInstance",
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.GetProperty, null, wb, new object[] { });

                    //Get rid of the pesty JAVA error popups
                    if (activeX != null)
                    {
                        LibFunctions.Tracer.Info("ExtendedBrowser win7Browser set activeX silent");
                        // Silent on the ActiveX browser suppresses its dialog boxes, such as
                        // script error prompts.
                        activeX.Silent = true;

                    }
                    else
                    {
                        LibFunctions.Tracer.Info("ExtendedBrowser win7Browser activeX is null");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in reflection or the dynamic call are logged and swallowed, so the
                // browser still works, just without silent mode.
                LibFunctions.Tracer.LogException($"ExtendedBrowser ActiveXInstance", ex);
            }
        }
        
    }
}
