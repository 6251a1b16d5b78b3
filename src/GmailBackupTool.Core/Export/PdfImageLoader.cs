/*
 * Turns an img src into a PDFsharp XImage, or null when it cannot. A data URI needs ;base64 before
 * the comma. Anything else is read as a file URI or a plain path, which must exist.
 */
using System;
using System.IO;
using PdfSharp.Drawing;

namespace GmailBackupTool.Core.Export
{
    /// <summary>Loads an image for the PDF renderer from a data: URI or a local file.</summary>
    public static class PdfImageLoader
    {
        public static XImage TryLoad(string src)
        {
            if (string.IsNullOrWhiteSpace(src))
                return null;
            try
            {
                src = src.Trim();
                if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    int comma = src.IndexOf(',');
                    if (comma < 0 || src.LastIndexOf(";base64", comma, StringComparison.OrdinalIgnoreCase) < 0)
                        return null;
                    return XImage.FromStream(new MemoryStream(Convert.FromBase64String(src.Substring(comma + 1))));
                }

                string path = Uri.TryCreate(src, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : src;
                return File.Exists(path) ? XImage.FromFile(path) : null;
            }
            catch
            {
                // Any failure, such as bad base64 or an unreadable image, yields null instead of
                // an exception.
                return null;
            }
        }
    }
}
