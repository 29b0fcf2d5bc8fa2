/*
 * Copies text to the Windows clipboard without letting failures escape: a COM error raised by the
 * clipboard, or any other exception, is logged and the call simply returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace CysaTia
{
    public static class ClipboardHelper
    {
        public static void SetText(string text)
        {
            try
            {
                Clipboard.SetText(text);
            } catch (System.Runtime.InteropServices.COMException ex)
            {
                LibFunctions.Tracer.LogException("ClipboardHelper SetText", ex);
            } catch (Exception ex)
            {
                LibFunctions.Tracer.LogException("ClipboardHelper SetText", ex);
            }
        }
    }
}
