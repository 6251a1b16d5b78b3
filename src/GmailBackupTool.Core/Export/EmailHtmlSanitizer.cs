using System.Text.RegularExpressions;

namespace GmailBackupTool.Core.Export
{
    /// <summary>Prepares an email's HTML for the HTML-to-PDF renderer.</summary>
    public static class EmailHtmlSanitizer
    {
        /// <summary>
        /// The match is non-greedy and spans lines, and \1 requires the closing tag to have the
        /// same name. Each block therefore ends at its first matching close tag. Removing
        /// &lt;head&gt; also removes everything inside it.
        /// </summary>
        private static readonly Regex ActiveBlocks = new Regex(@"<(script|style|head|title|iframe|object|embed)\b[^>]*>.*?</\1>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Removes only the tags themselves, plus doctype and comments. The content between html
        /// and body tags stays.
        /// </summary>
        private static readonly Regex DocumentTags = new Regex(@"</?(html|body|meta|link|base)\b[^>]*>|<!DOCTYPE[^>]*>|<!--.*?-->",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>The body content of an email's HTML, without scripts, styles and document tags.</summary>
        public static string PrepareEmailHtmlForPdf(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;
            // Null or empty input gives "". The result is trimmed.
            return DocumentTags.Replace(ActiveBlocks.Replace(html, string.Empty), string.Empty).Trim();
        }

        /// <summary>The export page without its style sheet and inline styles, for a second render attempt.</summary>
        public static string SimplifyExportPageForPdfRender(string html)
        {
            if (string.IsNullOrEmpty(html))
                return html ?? string.Empty;
            // Only quoted style attributes are removed. Unquoted ones remain.
            html = Regex.Replace(html, @"<style\b[^>]*>.*?</style>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return Regex.Replace(html, @"\sstyle\s*=\s*(""[^""]*""|'[^']*')", string.Empty, RegexOptions.IgnoreCase);
        }
    }
}
