// Plain stand-in for the HtmlRenderer.PdfSharp package (TheArtOfDev.HtmlRenderer), which is not
// served here. It is no HTML/CSS engine: it lays the HTML's text out on PDF pages with PDFsharp
// (block tags break lines, headings and <b>/<strong> are bold, <pre> keeps its lines) and asks the
// image handler for each <img> source, drawing what it hands back. Style sheets are ignored.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using TheArtOfDev.HtmlRenderer.Core;
using TheArtOfDev.HtmlRenderer.Core.Entities;

namespace TheArtOfDev.HtmlRenderer.Core
{
    /// <summary>Parsed style sheet; the plain renderer ignores styles.</summary>
    public sealed class CssData { }
}

namespace TheArtOfDev.HtmlRenderer.Core.Entities
{
    public sealed class HtmlStylesheetLoadEventArgs : EventArgs
    {
        public string Src { get; set; }
    }

    public sealed class HtmlImageLoadEventArgs : EventArgs
    {
        internal HtmlImageLoadEventArgs(string src) => Src = src;

        public string Src { get; }
        public bool Handled { get; set; }
        internal object Image { get; private set; }

        /// <summary>No image for this source.</summary>
        public void Callback() => Image = null;

        /// <summary>The image to draw (an XImage).</summary>
        public void Callback(object image) => Image = image;
    }
}

namespace TheArtOfDev.HtmlRenderer.PdfSharp
{
    public static class PdfGenerator
    {
        /// <summary>
        /// Every run of text is set in 10-point Arial, with bold as the only variation, whereas
        /// HtmlRenderer by default sets headings larger than body text.
        /// </summary>
        private const double FontSize = 10;
        private static readonly Regex Tokens = new Regex(@"<[^>]+>|[^<]+", RegexOptions.Singleline);
        private static readonly Regex Skipped = new Regex(@"<(head|style|script|title)\b[^>]*>.*?</\1>|<!--.*?-->",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex TagName = new Regex(@"^</?\s*([a-zA-Z0-9]+)");
        private static readonly Regex ImgSrc = new Regex(@"\ssrc\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        private static readonly HashSet<string> BlockTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "br", "tr", "li", "ul", "ol", "table", "pre", "h1", "h2", "h3", "h4", "h5", "h6", "hr", "blockquote"
        };

        public static PdfDocument GeneratePdf(
            string html,
            PageSize pageSize,
            int margin = 20,
            CssData cssData = null,
            EventHandler<HtmlStylesheetLoadEventArgs> stylesheetLoad = null,
            EventHandler<HtmlImageLoadEventArgs> imageLoad = null)
        {
            var document = new PdfDocument();
            var layout = new Layout(document, PageSizeConverter.ToSize(pageSize), margin);
            int bold = 0, pre = 0;

            foreach (Match token in Tokens.Matches(Skipped.Replace(html ?? string.Empty, string.Empty)))
            {
                string text = token.Value;
                if (!text.StartsWith("<"))
                {
                    text = WebUtility.HtmlDecode(text);
                    if (pre > 0)
                    {
                        string[] lines = text.Replace("\r", string.Empty).Split('\n');
                        for (int i = 0; i < lines.Length; i++)
                        {
                            if (i > 0) layout.BreakLine();
                            layout.AddText(lines[i], bold > 0);
                        }
                    }
                    else
                    {
                        layout.AddText(Regex.Replace(text, @"\s+", " "), bold > 0);
                    }
                    continue;
                }

                var name = TagName.Match(text);
                if (!name.Success) continue;
                string tag = name.Groups[1].Value.ToLowerInvariant();
                bool closing = text.StartsWith("</");
                bool heading = tag.Length == 2 && tag[0] == 'h' && char.IsDigit(tag[1]);

                if (tag == "img" && !closing)
                {
                    var src = ImgSrc.Match(text);
                    // The stub never reads Handled and never loads anything from src by itself. An
                    // image is drawn only when the handler hands back an XImage, whereas
                    // HtmlRenderer loads the source itself when the event is left unhandled.
                    if (src.Success && imageLoad != null)
                    {
                        var args = new HtmlImageLoadEventArgs(src.Groups[2].Success ? src.Groups[2].Value
                            : src.Groups[3].Success ? src.Groups[3].Value : src.Groups[4].Value);
                        imageLoad(null, args);
                        if (args.Image is XImage image)
                            layout.AddImage(image);
                    }
                    continue;
                }

                if (tag == "b" || tag == "strong" || heading) bold += closing ? (bold > 0 ? -1 : 0) : 1;
                if (tag == "pre") pre += closing ? (pre > 0 ? -1 : 0) : 1;
                if (BlockTags.Contains(tag)) layout.BreakLine();
            }

            layout.Finish();
            return document;
        }

        /// <summary>Flows words and images down the pages.</summary>
        private sealed class Layout
        {
            private readonly PdfDocument _document;
            private readonly XSize _size;
            private readonly double _margin;
            private readonly XFont _regular = new XFont("Arial", FontSize, XFontStyleEx.Regular);
            private readonly XFont _bold = new XFont("Arial", FontSize, XFontStyleEx.Bold);
            private XGraphics _gfx;
            private double _x, _y;

            public Layout(PdfDocument document, XSize size, double margin)
            {
                _document = document;
                _size = size;
                _margin = margin;
                NewPage();
            }

            private double LineHeight => FontSize * 1.4;
            private double Right => _size.Width - _margin;

            public void AddText(string text, bool bold)
            {
                var font = bold ? _bold : _regular;
                foreach (string word in Regex.Split(text, @"(?<= )"))
                {
                    if (word.Length == 0) continue;
                    if (word == " " && _x == _margin) continue;
                    double width = _gfx.MeasureString(word, font).Width;
                    if (_x + width > Right && _x > _margin)
                        BreakLine();
                    EnsureRoom(LineHeight);
                    _gfx.DrawString(word.TrimStart(_x == _margin ? ' ' : '\0'), font, XBrushes.Black,
                        new XPoint(_x, _y + FontSize), XStringFormats.Default);
                    _x += width;
                }
            }

            public void AddImage(XImage image)
            {
                BreakLine();
                double width = Math.Min(image.PointWidth, Right - _margin);
                double height = image.PointWidth > 0 ? image.PointHeight * width / image.PointWidth : image.PointHeight;
                height = Math.Min(height, _size.Height - 2 * _margin);
                EnsureRoom(height);
                _gfx.DrawImage(image, _x, _y, width, height);
                _y += height;
                BreakLine();
            }

            public void BreakLine()
            {
                _x = _margin;
                _y += LineHeight;
            }

            private void EnsureRoom(double height)
            {
                if (_y + height > _size.Height - _margin)
                    NewPage();
            }

            private void NewPage()
            {
                _gfx?.Dispose();
                var page = _document.AddPage();
                page.Width = XUnit.FromPoint(_size.Width);
                page.Height = XUnit.FromPoint(_size.Height);
                _gfx = XGraphics.FromPdfPage(page);
                _x = _margin;
                _y = _margin;
            }

            public void Finish() => _gfx?.Dispose();
        }
    }
}
