/*
 * Lets the user pick a .jpg path and writes the base64-decoded bytes there; cancelling the dialog
 * writes nothing.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Rennetor.Admin.Windows
{
    internal static class ScreenshotSaveHelper
    {
        public static void SaveJpeg(string base64, string suggestedFileName, Window? owner = null)
        {
            var d = new SaveFileDialog
            {
                Title      = "Save Screenshot",
                Filter     = "JPEG Image (*.jpg)|*.jpg",
                FileName   = suggestedFileName,
                DefaultExt = ".jpg",
            };
            if (d.ShowDialog(owner) != true) return;
            // Bad base64 or write failures are caught and shown in an error box instead of being
            // thrown.
            try { File.WriteAllBytes(d.FileName, Convert.FromBase64String(base64)); }
            catch (Exception ex) { DarkMessageBox.Show("Failed to save screenshot:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
