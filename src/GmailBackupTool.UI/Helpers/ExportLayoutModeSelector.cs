/*
 * Maps an export format name to an ExportLayoutMode, and asks the user only when the format is
 * PDF. Comparisons ignore case but do not trim, so " pdf" falls through to the default. The bool
 * result is false only when the PDF dialog is not confirmed; every other path returns true.
 */
using System;
using System.Windows;
using GmailBackupTool.Common.Models;
using GmailBackupTool.UI.Views;

namespace GmailBackupTool.UI.Helpers
{
    public static class ExportLayoutModeSelector
    {
        public static bool TrySelect(string format, Window owner, out ExportLayoutMode selectedLayoutMode)
        {
            // Null is treated as empty, which matches no format and reaches the final
            // OneFilePerEmail default.
            if (format == null)
                format = string.Empty;

            if (string.Equals(format, "PST", StringComparison.OrdinalIgnoreCase))
            {
                selectedLayoutMode = ExportLayoutMode.SingleMailboxFile;
                return true;
            }

            if (string.Equals(format, "MBOX", StringComparison.OrdinalIgnoreCase))
            {
                selectedLayoutMode = ExportLayoutMode.SingleMailboxFile;
                return true;
            }

            if (string.Equals(format, "EML", StringComparison.OrdinalIgnoreCase)
                || string.Equals(format, "MSG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(format, "HTML", StringComparison.OrdinalIgnoreCase))
            {
                selectedLayoutMode = ExportLayoutMode.OneFilePerEmail;
                return true;
            }

            if (string.Equals(format, "PDF", StringComparison.OrdinalIgnoreCase))
            {
                var dialog = new ExportLayoutDialog(format);
                dialog.Owner = owner;

                // ShowDialog blocks until the dialog closes and returns a nullable bool; both
                // false and null count as a cancel.
                var result = dialog.ShowDialog();
                if (result != true)
                {
                    // The out value must be assigned on every path, so a cancel still yields
                    // OneFilePerEmail alongside false.
                    selectedLayoutMode = ExportLayoutMode.OneFilePerEmail;
                    return false;
                }

                selectedLayoutMode = dialog.SelectedLayoutMode;
                return true;
            }

            selectedLayoutMode = ExportLayoutMode.OneFilePerEmail;
            return true;
        }
    }
}
