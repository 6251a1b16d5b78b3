/*
 * Adds a fixed gray diagonal text mark to EML, HTML, PDF and plain text output, with every format
 * drawing on the same public constants for text, font, gray, opacity and angle. HTML gets a
 * fixed-position overlay div, either as a class rule plus block or as one inline-styled div, and
 * plain text gets a bracketed header. EML bytes are parsed with MimeKit and each non-attachment
 * HTML or plain text part is rewritten. PDF pages are drawn over with PdfSharp. The byte-level
 * entry points return the input bytes unchanged when processing throws.
 */
using System;
using System.Globalization;
using System.IO;
using MimeKit;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using GmailBackupTool.Common.Helpers;

namespace GmailBackupTool.Core.Export
{
    /// <summary>
    /// Diagonal text box watermark shared by EML, HTML, PDF, and text exports.
    /// </summary>
    public static class ExportWatermark
    {
        public const string Text = "SelnoTo";

        /// <summary>
        /// Font family name for drawing APIs that require a concrete family (e.g., PdfSharp).
        /// </summary>
        public const string FontFamily = "Arial";

        /// <summary>
        /// CSS font stack for HTML, PDF HTML renderers, and other consumers that accept a fallback list.
        /// </summary>
        public const string HtmlFontFamily = "Arial, Helvetica, sans-serif";
        /// <summary>
        /// HTML/PDF overlay font size in CSS pixels.
        /// </summary>
        public const double HtmlFontSizePx = 42;
        /// <summary>
        /// Neutral gray RGB for visibility on dark or light PDF backgrounds.
        /// </summary>
        public const int GrayRed = 110;
        public const int GrayGreen = 110;
        public const int GrayBlue = 110;
        /// <summary>
        /// Fraction from 0 to 1 that CSS uses directly as the rgba alpha; CreatePdfBrush scales it
        /// to a 0–255 alpha, so 0.14 × 255 = 35.7 rounds to 36.
        /// </summary>
        public const double Opacity = 0.14;
        public const double RotationDegrees = -45;
        public const string HtmlOverlayClass = "export-wm";

        private const double PdfMinFontSize = 20;
        private const double PdfMaxFontSize = 72;
        private const double PdfPageScaleFactor = 0.12;

        /// <summary>
        /// Returns bare CSS rules, with no style tag, for the overlay class;
        /// GetHtmlPageOverlayBlock emits the div that uses them. Doubled braces are literal braces
        /// for string.Format. Opacity is formatted with the invariant culture so it prints as 0.14
        /// and not 0,14 under a decimal-comma locale. The print media rule keeps the overlay fixed
        /// on printed pages.
        /// </summary>
        public static string GetHtmlPageStyle()
        {
            return string.Format("\r\n  .{0} {{\r\n    position: fixed;\r\n    top: 50%;\r\n    left: 50%;\r\n    transform: translate(-50%, -50%) rotate({1}deg);\r\n    font-size: {2}px;\r\n    font-weight: normal;\r\n    color: rgba({3}, {4}, {5}, {6});\r\n    pointer-events: none;\r\n    z-index: 9999;\r\n    white-space: nowrap;\r\n    font-family: {7};\r\n    text-align: center;\r\n  }}\r\n  @media print {{\r\n    .{8} {{ position: fixed; }}\r\n  }}",
                HtmlOverlayClass,
                RotationDegrees,
                HtmlFontSizePx,
                GrayRed,
                GrayGreen,
                GrayBlue,
                Opacity.ToString(CultureInfo.InvariantCulture),
                HtmlFontFamily,
                HtmlOverlayClass);
        }

        public static string GetHtmlPageOverlayBlock()
        {
            return "<div class='" + HtmlOverlayClass + "'>" + Text + "</div>";
        }

        /// <summary>
        /// Puts the inline-styled overlay at the very front of the string instead of looking for a
        /// body tag, so no stylesheet is needed; null or empty input yields the overlay alone.
        /// </summary>
        public static string InjectIntoHtmlBody(string html)
        {
            if (string.IsNullOrEmpty(html))
                return BuildInlineHtmlOverlay();

            return BuildInlineHtmlOverlay() + html;
        }

        /// <summary>
        /// Puts the watermark text in square brackets plus a blank line ahead of the body; null or
        /// empty text gives only the header and the blank line.
        /// </summary>
        public static string InjectIntoPlainText(string text)
        {
            var header = "[" + Text + "]";
            if (string.IsNullOrEmpty(text))
                return header + "\r\n\r\n";
            return header + "\r\n\r\n" + text;
        }

        /// <summary>
        /// Parses, watermarks and re-serialises the message. If loading or writing throws, the
        /// original bytes come back untouched, and null or empty input is returned as is.
        /// </summary>
        public static byte[] ApplyToEmlBytes(byte[] emlBytes)
        {
            if (emlBytes == null || emlBytes.Length == 0)
                return emlBytes;

            try
            {
                using (var ms = new MemoryStream(emlBytes))
                {
                    var mime = MimeMessage.Load(ms);
                    ApplyToMimeMessage(mime);
                    using (var outMs = new MemoryStream())
                    {
                        mime.WriteTo(outMs);
                        return outMs.ToArray();
                    }
                }
            }
            catch
            {
                return emlBytes;
            }
        }

        public static void ApplyToMimeMessage(MimeMessage message)
        {
            if (message?.Body == null)
                return;

            ApplyToEntity(message.Body);
        }

        public static void ApplyToPage(PdfPage page)
        {
            if (page == null)
                return;

            DrawDiagonalWatermark(page);
        }

        /// <summary>
        /// Tries in-place modification first. If that throws, it logs the error and copies each
        /// page into a new document to draw on. If that also throws, it logs again and returns the
        /// unwatermarked input, so the caller still has bytes to save.
        /// </summary>
        public static byte[] ApplyToPdfBytes(byte[] pdfBytes)
        {
            if (pdfBytes == null || pdfBytes.Length == 0)
                return pdfBytes;

            try
            {
                return ApplyToPdfBytesInPlace(pdfBytes);
            }
            catch (Exception inPlaceEx)
            {
                AppLogger.Warning("PDF watermark in-place failed; rebuilding document.", inPlaceEx);
                try
                {
                    return RebuildPdfWithWatermark(pdfBytes);
                }
                catch (Exception rebuildEx)
                {
                    AppLogger.Warning("PDF watermark rebuild failed; saving unwatermarked PDF.", rebuildEx);
                    return pdfBytes;
                }
            }
        }

        private static byte[] ApplyToPdfBytesInPlace(byte[] pdfBytes)
        {
            using (var inputStream = new MemoryStream(pdfBytes))
            using (var outputStream = new MemoryStream())
            {
                var document = PdfReader.Open(inputStream, PdfDocumentOpenMode.Modify);
                foreach (PdfPage page in document.Pages)
                    DrawDiagonalWatermark(page);

                document.Save(outputStream, false);
                return outputStream.ToArray();
            }
        }

        /// <summary>
        /// Import mode allows pages to be copied into a fresh document; only the pages are carried
        /// over here, each watermarked right after it is added.
        /// </summary>
        private static byte[] RebuildPdfWithWatermark(byte[] pdfBytes)
        {
            using (var inputStream = new MemoryStream(pdfBytes))
            using (var source = PdfReader.Open(inputStream, PdfDocumentOpenMode.Import))
            using (var outputStream = new MemoryStream())
            {
                var dest = new PdfDocument();
                for (int i = 0; i < source.PageCount; i++)
                {
                    var page = dest.AddPage(source.Pages[i]);
                    DrawDiagonalWatermark(page);
                }

                dest.Save(outputStream, false);
                return outputStream.ToArray();
            }
        }

        /// <summary>
        /// Append draws over the existing page content. The origin moves to the page centre before
        /// rotating, and the string is centred on that origin, so the text pivots about the middle
        /// of the page. Save and Restore keep the transform from leaking into later drawing.
        /// </summary>
        private static void DrawDiagonalWatermark(PdfPage page)
        {
            PdfFontSetup.EnsureConfigured();
            using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
            {
                double width = page.Width.Point;
                double height = page.Height.Point;
                double fontSize = CalculatePdfFontSize(width, height);
                double cx = width / 2.0;
                double cy = height / 2.0;

                var brush = CreatePdfBrush();
                var font = new XFont(FontFamily, fontSize, XFontStyleEx.Regular);

                gfx.Save();
                gfx.TranslateTransform((float)cx, (float)cy);
                gfx.RotateTransform(RotationDegrees);
                gfx.DrawString(Text, font, brush, 0, 0, XStringFormats.Center);
                gfx.Restore();
            }
        }

        private static XSolidBrush CreatePdfBrush()
        {
            int alpha = (int)Math.Round(Opacity * 255.0);
            return new XSolidBrush(XColor.FromArgb(alpha, GrayRed, GrayGreen, GrayBlue));
        }

        /// <summary>
        /// Takes the shorter page side times 0.12, clamped to 20–72 points: A4 (595 × 842) gives
        /// 71.4, US Letter (612 × 792) gives 73.44 clamped to 72, and a 100-point square gives 12
        /// raised to 20.
        /// </summary>
        private static double CalculatePdfFontSize(double pageWidth, double pageHeight)
        {
            double baseSize = Math.Min(pageWidth, pageHeight) * PdfPageScaleFactor;
            return Math.Max(PdfMinFontSize, Math.Min(PdfMaxFontSize, baseSize));
        }

        /// <summary>
        /// Uses the same styling as GetHtmlPageStyle but puts it in the style attribute, so it
        /// renders in email HTML parts that carry no stylesheet.
        /// </summary>
        private static string BuildInlineHtmlOverlay()
        {
            return string.Format(
                @"<div style=""position:fixed;top:50%;left:50%;transform:translate(-50%,-50%) rotate({0}deg);" +
                @"font-size:{1}px;font-weight:normal;" +
                @"color:rgba({2},{3},{4},{5});" +
                @"pointer-events:none;z-index:9999;white-space:nowrap;font-family:{6};text-align:center;"">{7}</div>",
                RotationDegrees,
                HtmlFontSizePx,
                GrayRed,
                GrayGreen,
                GrayBlue,
                Opacity.ToString(CultureInfo.InvariantCulture),
                HtmlFontFamily,
                Text);
        }

        /// <summary>
        /// Walks the MIME tree recursively. Text parts marked as attachments are left alone, HTML
        /// and plain parts are rewritten in place, and other text subtypes are untouched. Only
        /// multiparts are descended into, so binary parts and embedded message parts are skipped.
        /// </summary>
        private static void ApplyToEntity(MimeEntity entity)
        {
            if (entity is TextPart textPart)
            {
                if (textPart.IsAttachment)
                    return;
                if (textPart.IsHtml)
                    textPart.Text = InjectIntoHtmlBody(textPart.Text);
                else if (textPart.IsPlain)
                    textPart.Text = InjectIntoPlainText(textPart.Text);
                return;
            }

            if (entity is Multipart multipart)
            {
                foreach (var part in multipart)
                    ApplyToEntity(part);
            }
        }
    }
}
