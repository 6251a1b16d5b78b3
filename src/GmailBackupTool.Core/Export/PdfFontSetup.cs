using System;
using System.IO;
using PdfSharp.Fonts;

namespace GmailBackupTool.Core.Export
{
    /// <summary>
    /// PDFsharp 6 draws no text until it can find fonts: on Windows it is told to use the Windows
    /// fonts; elsewhere every family maps to an installed TrueType font (DejaVu Sans). Once, before
    /// the first PDF is drawn.
    /// </summary>
    internal static class PdfFontSetup
    {
        private static readonly object Sync = new object();
        private static bool _configured;

        public static void EnsureConfigured()
        {
            // The lock makes concurrent first calls configure only once. The flag is set first, so
            // a failing setup is not retried.
            lock (Sync)
            {
                if (_configured) return;
                _configured = true;
                // A resolver that is already installed is kept.
                if (OperatingSystem.IsWindows())
                    GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                else if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new InstalledFontResolver();
            }
        }

        private sealed class InstalledFontResolver : IFontResolver
        {
            /// <summary>
            /// Every family resolves to DejaVu Sans, italic is ignored, and GetFont throws if the
            /// .ttf file is not in this folder.
            /// </summary>
            private const string FontFolder = "/usr/share/fonts/truetype/dejavu";

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
                new FontResolverInfo(isBold ? "DejaVuSans-Bold" : "DejaVuSans");

            public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(FontFolder, faceName + ".ttf"));
        }
    }
}
