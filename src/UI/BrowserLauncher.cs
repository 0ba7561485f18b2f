/*
 * Hands a URL to the operating system shell to open in the default browser; any failure is logged
 * and reported in a message box.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    internal static class BrowserLauncher
    {
        internal static void Open(string url)
        {
            try
            {
                // UseShellExecute lets the shell choose the handler for the URL.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Error("Open browser", ex);
                MessageBox.Show("Bririto could not open your browser. Please visit vendor.example.", "Bririto");
            }
        }
    }
}
