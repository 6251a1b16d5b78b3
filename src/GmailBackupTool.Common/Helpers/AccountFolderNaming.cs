/*
 * Maps an account email to its folder under a backup root and finds the raw EML cache inside it.
 * ResolveAccountRoot tries four candidate folders and prefers one that already holds .eml files,
 * and ResolveAccountFolderSegment reduces that result to its last path segment. ResolveEmailsRoot
 * returns .backup/Emails under an account root, first moving a top-level Emails folder there when
 * that is the only place holding mail, and then marks .backup hidden. The probing and migration
 * helpers catch filesystem errors instead of throwing them.
 */
using System;
using System.IO;

namespace GmailBackupTool.Common.Helpers
{
    public static class AccountFolderNaming
    {
        /// <summary>Hidden folder under each account's storage path for raw EML cache.</summary>
        public const string BackupCacheFolderName = ".backup";

        /// <summary>
        /// A null, empty or blank email maps to the fixed name Mailbox instead of a sanitised
        /// placeholder.
        /// </summary>
        public static string SanitiseEmailFolder(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return "Mailbox";
            return SanitisePathSegment(email.Trim());
        }

        /// <summary>Legacy on-disk folder name — email without a GmailBackup suffix.</summary>
        public static string LegacyEmailFolder(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return "Mailbox";
            return SanitisePathSegment(email.Trim());
        }

        /// <summary>
        /// Blank input yields "_". Otherwise each character the platform rejects in file names
        /// becomes '_', and both slash kinds are replaced explicitly so the result stays a single
        /// segment, e.g. "a/b:c" becomes "a_b_c" on Windows.
        /// </summary>
        public static string SanitisePathSegment(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "_";

            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Replace('/', '_').Replace('\\', '_');
        }

        /// <summary>
        /// Resolves the on-disk folder segment for an account: current email, then legacy email.
        /// </summary>
        public static string ResolveAccountFolderSegment(string parentRoot, string email)
        {
            string root = ResolveAccountRoot(parentRoot, email);
            if (string.IsNullOrWhiteSpace(root))
                return SanitiseEmailFolder(email);

            // Trailing separators are trimmed first because Path.GetFileName returns an empty
            // string for a path that ends in a separator.
            return Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// Resolves an existing account folder (email or legacy name), or a new email folder if none exists.
        /// </summary>
        public static string ResolveAccountRoot(string backupRoot, string accountId)
        {
            // A blank root becomes empty, so the candidates are relative paths resolved against
            // the current working directory.
            if (string.IsNullOrWhiteSpace(backupRoot))
                backupRoot = string.Empty;

            string emailSegment = SanitiseEmailFolder(accountId);
            string legacySegment = LegacyEmailFolder(accountId);

            // Order sets priority: directly under the root before under Accounts, and the current
            // segment before the legacy one at each level.
            string[] candidates =
            {
                Path.Combine(backupRoot, emailSegment),
                Path.Combine(backupRoot, legacySegment),
                Path.Combine(backupRoot, "Accounts", emailSegment),
                Path.Combine(backupRoot, "Accounts", legacySegment)
            };

            string firstExisting = null;
            // A candidate holding EML files wins at once, so mail under Accounts beats an empty
            // folder at the root. An existing folder without mail is only remembered if it is the
            // first one found.
            foreach (var candidate in candidates)
            {
                if (!Directory.Exists(candidate))
                    continue;

                if (HasBackedUpEmails(candidate))
                    return candidate;

                if (firstExisting == null)
                    firstExisting = candidate;
            }

            // If no candidate exists, the result is the current segment directly under the root,
            // and it is not created here.
            return firstExisting ?? Path.Combine(backupRoot, emailSegment);
        }

        public static string ResolveEmailsRoot(string accountRoot)
        {
            if (string.IsNullOrWhiteSpace(accountRoot))
                accountRoot = string.Empty;

            string cacheRoot = Path.Combine(accountRoot, BackupCacheFolderName);
            string emailsRoot = Path.Combine(cacheRoot, "Emails");

            // Migration runs before CreateDirectory so a legacy folder can be moved into place.
            // CreateDirectory then makes sure the folder exists when nothing was moved.
            TryMigrateLegacyEmailsRoot(Path.Combine(accountRoot, "Emails"), emailsRoot);

            Directory.CreateDirectory(emailsRoot);
            // Hiding must follow creation because TryHideDirectory skips paths that do not exist.
            TryHideDirectory(cacheRoot);
            return emailsRoot;
        }

        private static void TryMigrateLegacyEmailsRoot(string legacyRoot, string newRoot)
        {
            if (!Directory.Exists(legacyRoot))
                return;

            try
            {
                // "*.eml*" also matches names such as x.eml.gz. A legacy folder with no such file
                // is deleted, but only if it is completely empty.
                bool legacyHasEml = Directory.GetFiles(legacyRoot, "*.eml*", SearchOption.AllDirectories).Length > 0;
                if (!legacyHasEml)
                {
                    TryDeleteDirectoryIfEmpty(legacyRoot);
                    return;
                }

                if (Directory.Exists(newRoot))
                {
                    int newCount = Directory.GetFiles(newRoot, "*.eml*", SearchOption.AllDirectories).Length;
                    // If the new location already holds mail, the legacy folder is left alone so
                    // that neither set of files is overwritten.
                    if (newCount > 0)
                        return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(newRoot));
                // Any new folder left at this point holds no mail. It is removed because
                // Directory.Move fails when the destination already exists.
                if (Directory.Exists(newRoot))
                    Directory.Delete(newRoot, recursive: true);

                Directory.Move(legacyRoot, newRoot);
            }
            catch
            {
                // A failure leaves whatever layout exists, and the caller still creates the new
                // folder.
                AppLogger.Warning("Legacy EML folder migration to .backup failed; continuing with current layout.", null);
            }
        }

        /// <summary>
        /// Checks the .backup/Emails location and the legacy Emails location, so an account is
        /// recognised both before and after migration. A folder that cannot be read counts as
        /// empty.
        /// </summary>
        private static bool HasBackedUpEmails(string accountRoot)
        {
            string[] emailRoots =
            {
                Path.Combine(accountRoot, BackupCacheFolderName, "Emails"),
                Path.Combine(accountRoot, "Emails")
            };

            foreach (var emailsRoot in emailRoots)
            {
                if (!Directory.Exists(emailsRoot))
                    continue;

                try
                {
                    if (Directory.GetFiles(emailsRoot, "*.eml*", SearchOption.AllDirectories).Length > 0)
                        return true;
                }
                catch { }
            }

            return false;
        }

        private static void TryHideDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return;

            try
            {
                var attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.Hidden) == 0)
                    File.SetAttributes(path, attrs | FileAttributes.Hidden);
            }
            catch { }
        }

        private static void TryDeleteDirectoryIfEmpty(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return;

            try
            {
                if (Directory.GetFileSystemEntries(path).Length == 0)
                    Directory.Delete(path);
            }
            catch { }
        }
    }
}
