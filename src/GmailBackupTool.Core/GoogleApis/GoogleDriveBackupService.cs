/*
 * Backs up a Google Drive account to local disk through the Drive v3 REST API and builds a preview
 * tree for choosing what to back up. Both public entry points start from FetchAllFilesAsync, which
 * runs paged file-list queries for the enabled areas and merges the results by file id.
 * GetBackupItemsAsync turns that list into area nodes holding nested folder trees. RunAsync
 * filters the same kind of list by explicit selection or by type flags, then exports or downloads
 * each file into a new timestamped folder. Each file goes to a temporary file and is then moved
 * into place, and an optional manifest.json is written at the end. Every request goes through one
 * static HttpClient, with the bearer token set on each request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GmailBackupTool.Core.GoogleApis
{
    public class GoogleDriveBackupService
    {
        /// <summary>
        /// Shared by every request in the class. The token is set per HttpRequestMessage rather
        /// than in default headers, so calls made with different tokens don't mix. The ten-minute
        /// timeout bounds each SendAsync call.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        /// <summary>
        /// These are properties, so ServiceEndpoints.Google is called again each time an endpoint
        /// is read, not once at type load.
        /// </summary>
        private static string FilesEndpoint => ServiceEndpoints.Google("https://www.googleapis.com/drive/v3/files");
        private static string SharedDrivesEndpoint => ServiceEndpoints.Google("https://www.googleapis.com/drive/v3/drives");
        /// <summary>
        /// Compared against DriveFileInfo.MimeType. The Google-native types below have no stored
        /// bytes of their own, so ResolveExport sends them through the export endpoint instead of a
        /// plain download.
        /// </summary>
        private const string FolderMime = "application/vnd.google-apps.folder";
        private const string DocsMime = "application/vnd.google-apps.document";
        private const string SheetsMime = "application/vnd.google-apps.spreadsheet";
        private const string SlidesMime = "application/vnd.google-apps.presentation";
        private const string DrawingsMime = "application/vnd.google-apps.drawing";
        private const string FormsMime = "application/vnd.google-apps.form";
        private const string SitesMime = "application/vnd.google-apps.site";
        private const string ShortcutMime = "application/vnd.google-apps.shortcut";

        /// <summary>
        /// Returns the tree shown to the user before a backup: one node per area (My Drive, Shared
        /// with me, each shared drive, Starred, Trash), each with its folder and file children.
        /// Counts cover files only, and a file can be counted in more than one area.
        /// </summary>
        public async Task<Result<List<DriveBackupItemSummary>>> GetBackupItemsAsync(string accessToken, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return Result<List<DriveBackupItemSummary>>.Fail("Google access token is required.");
            }

            try
            {
                // FetchAllFilesAsync reads only the area flags (IncludeMyDrive,
                // IncludeSharedWithMe, IncludeStarred, IncludeTrash, IncludeSharedDrives). The
                // type flags set here don't change what is fetched for the preview.
                var includeAllTypeOptions = new DriveBackupOptions
                {
                    IncludeMyDrive = true,
                    IncludeSharedWithMe = true,
                    IncludeSharedDrives = true,
                    IncludeStarred = true,
                    IncludeTrash = true,
                    IncludeDocuments = true,
                    IncludeSpreadsheets = true,
                    IncludePresentations = true,
                    IncludeDrawings = true,
                    IncludePdfs = true,
                    IncludeImages = true,
                    IncludeVideos = true,
                    IncludeAudio = true,
                    IncludeArchives = true,
                    IncludeOtherFiles = true
                };

                // A fetch failure, such as a missing Drive scope, is passed back unchanged as this
                // method's error message.
                var filesResult = await FetchAllFilesAsync(accessToken, includeAllTypeOptions, token).ConfigureAwait(false);
                if (filesResult.IsFailure)
                {
                    return Result<List<DriveBackupItemSummary>>.Fail(filesResult.ErrorMessage);
                }

                var allFiles = filesResult.Value;
                // Folders are left out of the counts but kept in allFiles. BuildDrivePreviewTree
                // needs them to nest files under their folders.
                var significantFiles = allFiles.Where(f => !string.Equals(f.MimeType, FolderMime, StringComparison.OrdinalIgnoreCase)).ToList();
                var result = new List<DriveBackupItemSummary>();

                // IsShared is true only for items shared with the user that the user doesn't own.
                // A file the user owns and has shared with others therefore still counts as My
                // Drive. This node is added even when its count is zero, unlike the other areas.
                var myDriveCount = significantFiles.Count(f => string.IsNullOrWhiteSpace(f.SharedDriveId) && !f.IsShared && !f.IsTrashed);
                result.Add(new DriveBackupItemSummary
                {
                    Id = "my_drive",
                    DisplayName = "My Drive",
                    TypeLabel = "Drive area",
                    Count = myDriveCount,
                    IsChecked = false,
                    Children = BuildDrivePreviewTree(allFiles, f => string.IsNullOrWhiteSpace(f.SharedDriveId) && !f.IsShared && !f.IsTrashed)
                });

                // The same file can land in more than one area. For example, a starred file that
                // was shared with the user is counted both here and under Starred.
                var sharedCount = significantFiles.Count(f => string.IsNullOrWhiteSpace(f.SharedDriveId) && f.IsShared && !f.IsTrashed);
                if (sharedCount > 0)
                {
                    result.Add(new DriveBackupItemSummary
                    {
                        Id = "shared_with_me",
                        DisplayName = "Shared with me",
                        TypeLabel = "Drive area",
                        Count = sharedCount,
                        IsChecked = false,
                        Children = BuildDrivePreviewTree(allFiles, f => string.IsNullOrWhiteSpace(f.SharedDriveId) && f.IsShared && !f.IsTrashed)
                    });
                }

                // Grouping by both id and name gives one node per shared drive. Ordering is by
                // display name, ignoring case. Trashed shared-drive files are left out here and
                // appear only under Trash.
                foreach (var driveGroup in significantFiles
                    .Where(f => !string.IsNullOrWhiteSpace(f.SharedDriveId) && !f.IsTrashed)
                    .GroupBy(f => new { f.SharedDriveId, f.SharedDriveName })
                    .OrderBy(g => g.Key.SharedDriveName, StringComparer.OrdinalIgnoreCase))
                {
                    // Copied into a local so that each lambda below captures its own drive id
                    // rather than the loop variable.
                    var sharedDriveId = driveGroup.Key.SharedDriveId;
                    result.Add(new DriveBackupItemSummary
                    {
                        Id = "shared_drive:" + sharedDriveId,
                        DisplayName = driveGroup.Key.SharedDriveName ?? "Shared Drive",
                        TypeLabel = "Shared Drive",
                        Count = driveGroup.Count(),
                        IsChecked = false,
                        Children = BuildDrivePreviewTree(allFiles, f => string.Equals(f.SharedDriveId, sharedDriveId, StringComparison.OrdinalIgnoreCase) && !f.IsTrashed)
                    });
                }

                // Starred ignores where the file lives, so starred files from My Drive, shared
                // items and shared drives all appear here.
                var starredCount = significantFiles.Count(f => f.IsStarred && !f.IsTrashed);
                if (starredCount > 0)
                {
                    result.Add(new DriveBackupItemSummary
                    {
                        Id = "starred",
                        DisplayName = "Starred",
                        TypeLabel = "Drive area",
                        Count = starredCount,
                        IsChecked = false,
                        Children = BuildDrivePreviewTree(allFiles, f => f.IsStarred && !f.IsTrashed)
                    });
                }

                // Trash gathers trashed files from every area, shared drives included. It only has
                // content when the fetch ran the trash query or fetched shared drives with trash
                // included, which the all-areas options above do.
                var trashCount = significantFiles.Count(f => f.IsTrashed);
                if (trashCount > 0)
                {
                    result.Add(new DriveBackupItemSummary
                    {
                        Id = "trash",
                        DisplayName = "Trash",
                        TypeLabel = "Drive area",
                        Count = trashCount,
                        IsChecked = false,
                        Children = BuildDrivePreviewTree(allFiles, f => f.IsTrashed)
                    });
                }

                if (result.Count == 0)
                {
                    result.Add(new DriveBackupItemSummary
                    {
                        Id = "my_drive",
                        DisplayName = "My Drive (empty)",
                        TypeLabel = "Drive area",
                        Count = 0,
                        IsChecked = false
                    });
                }

                // The list order is the on-screen order: My Drive, Shared with me, shared drives
                // by name, Starred, Trash.
                return Result<List<DriveBackupItemSummary>>.Ok(result);
            }
            catch (Exception ex)
            {
                // Every exception becomes a failed Result carrying its message instead of
                // propagating, including an OperationCanceledException raised through the token.
                return Result<List<DriveBackupItemSummary>>.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Filters the whole file list with the area predicate, then buckets each item under its
        /// parent folder so the recursion can build nested nodes. An item whose parents are all
        /// outside the filtered set goes under the empty key and becomes a top-level node. For
        /// example, a file inside a trashed folder, shown under My Drive, appears at the top level
        /// there.
        /// </summary>
        private static List<DriveBackupItemSummary> BuildDrivePreviewTree(
            IEnumerable<DriveFileInfo> source,
            Func<DriveFileInfo, bool> include)
        {
            // Folder ids are gathered after filtering. A parent folder that failed the predicate
            // therefore can't hold children in this tree.
            var filtered = source.Where(include).ToList();
            var folderIds = new HashSet<string>(
                filtered.Where(IsFolder).Select(f => f.Id),
                StringComparer.OrdinalIgnoreCase);

            var byParent = new Dictionary<string, List<DriveFileInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in filtered)
            {
                // Only the first parent that is a kept folder is used, so an item with several
                // parents appears once in the tree.
                var parentKey = file.Parents.FirstOrDefault(p => folderIds.Contains(p)) ?? string.Empty;
                if (!byParent.TryGetValue(parentKey, out var list))
                {
                    list = new List<DriveFileInfo>();
                    byParent[parentKey] = list;
                }
                list.Add(file);
            }

            // The empty string is the root key used above. One visited set is shared across the
            // whole recursion.
            return BuildDrivePreviewChildren(string.Empty, byParent, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the child nodes of one folder key from the byParent buckets. The visited set
        /// makes sure each folder id is expanded only once, which keeps a parent cycle in the data
        /// from recursing forever.
        /// </summary>
        private static List<DriveBackupItemSummary> BuildDrivePreviewChildren(
            string parentId,
            Dictionary<string, List<DriveFileInfo>> byParent,
            HashSet<string> visited)
        {
            if (!byParent.TryGetValue(parentId ?? string.Empty, out var files))
            {
                return new List<DriveBackupItemSummary>();
            }

            // OrderByDescending on a bool puts folders (true) before files, and each group is then
            // sorted by name, ignoring case.
            return files
                .OrderByDescending(IsFolder)
                .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(file =>
                {
                    var isFolder = IsFolder(file);
                    // visited.Add returns false for a folder that was already expanded. A repeated
                    // folder then gets an empty child list instead of a second copy of its
                    // subtree.
                    var children = isFolder && visited.Add(file.Id)
                        ? BuildDrivePreviewChildren(file.Id, byParent, visited)
                        : new List<DriveBackupItemSummary>();

                    // The id prefixes "folder:" and "file:" keep folder and file ids apart in one
                    // tree. A folder's Count adds up its children, with each child counted as at
                    // least 1. For example, two files plus a subfolder holding three files gives 1
                    // + 1 + 3 = 5, and an empty subfolder adds 1.
                    return new DriveBackupItemSummary
                    {
                        Id = (isFolder ? "folder:" : "file:") + file.Id,
                        DisplayName = file.Name,
                        TypeLabel = isFolder ? "Folder" : GetPreviewTypeLabel(file),
                        Count = isFolder ? children.Sum(c => Math.Max(c.Count, 1)) : 0,
                        IsChecked = false,
                        Children = children
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Produces a flat, name-sorted list of the non-folder items that match the predicate. Each
        /// entry has Count 0 and no children, using the same "file:" id form as the tree.
        /// </summary>
        private static List<DriveBackupItemSummary> BuildFilePreviewList(IEnumerable<DriveFileInfo> source, Func<DriveFileInfo, bool> include)
        {
            return source
                .Where(include)
                .Where(f => !IsFolder(f))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(file => new DriveBackupItemSummary
                {
                    Id = "file:" + file.Id,
                    DisplayName = file.Name,
                    TypeLabel = GetPreviewTypeLabel(file),
                    Count = 0,
                    IsChecked = false
                })
                .ToList();
        }

        /// <summary>
        /// Uses the extension of the sanitized name when there is one: "report.final.pdf" gives
        /// ".pdf", which becomes "PDF file". Names without an extension, typical of Google Docs,
        /// fall back to the type folder name, such as "Documents".
        /// </summary>
        private static string GetPreviewTypeLabel(DriveFileInfo file)
        {
            var ext = Path.GetExtension(SanitizeFileName(file.Name));
            if (!string.IsNullOrWhiteSpace(ext))
            {
                return ext.TrimStart('.').ToUpperInvariant() + " file";
            }

            return GetTypeFolder(file);
        }

        /// <summary>
        /// Runs one backup pass and returns the number of files written, counting neither skipped
        /// nor failed ones. Per-file HTTP errors are recorded and the loop moves on. Exceptions
        /// from file IO, the network or cancellation are not caught here: they end the run, and
        /// manifest.json is not written.
        /// </summary>
        public async Task<Result<int>> RunAsync(
            string accessToken,
            DriveBackupOptions options,
            CancellationToken token = default,
            Func<CancellationToken, Task> pauseCallback = null,
            IProgress<DriveBackupProgressInfo> progress = null)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return Result<int>.Fail("Google access token is required.");
            }

            if (options == null)
            {
                return Result<int>.Fail("Drive backup options are required.");
            }

            if (string.IsNullOrWhiteSpace(options.DestinationPath))
            {
                return Result<int>.Fail("Destination path is required.");
            }

            // Each run writes to a new timestamped folder under the account's Drive folder.
            // Earlier runs are kept beside it and can be used to detect unchanged files.
            Directory.CreateDirectory(options.DestinationPath);
            var exportRoot = BuildExportRoot(options.DestinationPath, options.AccountEmail);
            Directory.CreateDirectory(exportRoot);
            // Sibling folders of this run's root, newest first. The yyyyMMdd-HHmmss names from
            // BuildExportRoot sort by time under ordinal comparison. Any other folder that sits
            // there is included in the list as well.
            var previousRoots = Directory.GetDirectories(Path.GetDirectoryName(exportRoot))
                .Where(d => !string.Equals(d, exportRoot, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d, StringComparer.Ordinal)
                .ToList();

            // The area flags in the caller's options decide which queries FetchAllFilesAsync runs,
            // so a folder outside those areas is absent from the folders map below.
            var filesResult = await FetchAllFilesAsync(accessToken, options, token).ConfigureAwait(false);
            if (filesResult.IsFailure)
            {
                return Result<int>.Fail(filesResult.ErrorMessage);
            }

            var allFiles = filesResult.Value;
            // File ids are already unique, because FetchAllFilesAsync merged its results into a
            // dictionary keyed by id. ToDictionary therefore can't hit a duplicate key here.
            var folders = allFiles
                .Where(f => string.Equals(f.MimeType, FolderMime, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(f => f.Id, f => f);

            // A null selection list is treated as empty.
            var selectedFileIds = options.SelectedDriveFileIds == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(options.SelectedDriveFileIds, StringComparer.OrdinalIgnoreCase);
            var selectedFolderIds = options.SelectedDriveFolderIds == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(options.SelectedDriveFolderIds, StringComparer.OrdinalIgnoreCase);
            var selectedSharedDriveIds = options.SelectedSharedDriveIds == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(options.SelectedSharedDriveIds, StringComparer.OrdinalIgnoreCase);
            // Any explicit selection replaces the type-flag filter entirely. For example, with
            // SelectedDriveFolderIds = {X} and IncludePdfs false, a PDF inside X is still
            // exported. With no selection at all, ShouldIncludeFile decides using the Include*
            // flags.
            var hasExplicitDriveItemSelection = selectedFileIds.Count > 0 || selectedFolderIds.Count > 0 || selectedSharedDriveIds.Count > 0;

            var fileItems = allFiles
                .Where(f => !string.Equals(f.MimeType, FolderMime, StringComparison.OrdinalIgnoreCase))
                .Where(f => hasExplicitDriveItemSelection
                    ? IsExplicitlySelectedDriveItem(f, selectedFileIds, selectedFolderIds, selectedSharedDriveIds, folders)
                    : ShouldIncludeFile(f, options))
                .ToList();

            // processed counts every file the loop visits, whether skipped, failed or exported,
            // and drives progress. exported counts only files actually written.
            var manifest = new JArray();
            var exported = 0;
            var processed = 0;
            var totalFiles = fileItems.Count;
            progress?.Report(new DriveBackupProgressInfo
            {
                TotalFiles = totalFiles,
                FilesProcessed = 0,
                FilesExported = 0,
                CurrentItem = totalFiles == 0 ? "No Drive files selected." : "Preparing Drive backup...",
                StatusMessage = totalFiles == 0 ? "No files to export." : "Starting Drive export..."
            });

            foreach (var file in fileItems)
            {
                // Cancellation is checked once per file. pauseCallback is awaited before each
                // file, so the loop doesn't move on until the task it returns completes.
                token.ThrowIfCancellationRequested();
                if (pauseCallback != null)
                {
                    await pauseCallback(token).ConfigureAwait(false);
                }

                // Reported before the work on a file starts, so FilesProcessed still excludes the
                // current file.
                progress?.Report(new DriveBackupProgressInfo
                {
                    TotalFiles = totalFiles,
                    FilesProcessed = processed,
                    FilesExported = exported,
                    CurrentItem = file.Name,
                    StatusMessage = $"Exporting {file.Name}"
                });

                // Shortcuts always pass ShouldIncludeFile. Whether anything is written is decided
                // here by ExportShortcutsAsText, and nothing is fetched from Drive for them.
                if (string.Equals(file.MimeType, ShortcutMime, StringComparison.OrdinalIgnoreCase))
                {
                    if (!options.ExportShortcutsAsText)
                    {
                        processed++;
                        ReportDriveProgress(progress, totalFiles, processed, exported, file.Name, "Skipped shortcut.");
                        continue;
                    }

                    var shortcutFolder = ResolveRelativeFolder(file, folders, options);
                    var shortcutPath = Path.Combine(exportRoot, shortcutFolder);
                    Directory.CreateDirectory(shortcutPath);
                    // The ".shortcut.txt" suffix keeps the text file from colliding with a real
                    // file of the same name in that folder. Shortcut files are not checked by
                    // SkipUnchangedFiles.
                    var shortcutTarget = GetAvailablePath(Path.Combine(shortcutPath, SanitizeFileName(file.Name) + ".shortcut.txt"), options.KeepDuplicateNames);
                    File.WriteAllText(shortcutTarget,
                        "Shortcut: " + file.Name + "\r\n" +
                        "Target ID: " + file.ShortcutTargetId + "\r\n" +
                        "Target MIME: " + file.ShortcutTargetMime + "\r\n",
                        Encoding.UTF8);
                    exported++;
                    AddManifestEntry(manifest, file, shortcutTarget, exportRoot, "shortcut", file.MimeType);
                    processed++;
                    ReportDriveProgress(progress, totalFiles, processed, exported, file.Name, "Exported shortcut.");
                    continue;
                }

                // Returns null only for Forms, which have no export format here.
                var exportInfo = ResolveExport(file, options);
                if (exportInfo == null)
                {
                    processed++;
                    ReportDriveProgress(progress, totalFiles, processed, exported, file.Name, "Skipped unsupported file.");
                    continue;
                }

                // The folder depends on options.FolderLayout: Type, Flat, or the Drive folder
                // hierarchy.
                var relativeFolder = ResolveRelativeFolder(file, folders, options);
                var targetFolder = Path.Combine(exportRoot, relativeFolder);
                Directory.CreateDirectory(targetFolder);

                // Google-native files get the export extension appended, so a Doc named "Budget"
                // exported as DOCX becomes "Budget.docx". Uploaded files keep their own name as it
                // is, such as "photo.jpg".
                var targetName = SanitizeFileName(file.Name) + (exportInfo.IsGoogleNative ? exportInfo.Extension : string.Empty);
                // Only this run's folder is checked for an existing file. If two Drive items in
                // one folder share a sanitized name and KeepDuplicateNames is false, the later one
                // replaces the earlier.
                var targetPath = GetAvailablePath(Path.Combine(targetFolder, targetName), options.KeepDuplicateNames);

                // The target's path relative to this run's root, including any " (2)" suffix, is
                // looked up in each earlier run, newest first. The first copy that exists is the
                // one compared.
                var previousPath = options.SkipUnchangedFiles
                    ? previousRoots.Select(r => Path.Combine(r, MakeRelativePath(exportRoot, targetPath))).FirstOrDefault(File.Exists)
                    : null;
                if (previousPath != null)
                {
                    var existingWrite = new FileInfo(previousPath).LastWriteTimeUtc;
                    var remoteWrite = ParseModifiedTime(file.ModifiedTime);
                    // The earlier copy's local write time is compared with Drive's modifiedTime,
                    // and an equal or newer local copy counts as unchanged. If modifiedTime can't
                    // be parsed it becomes DateTime.MinValue, so any existing copy is treated as
                    // unchanged. Skipped files are neither copied into this run's folder nor
                    // listed in the manifest.
                    if (existingWrite >= remoteWrite)
                    {
                        processed++;
                        ReportDriveProgress(progress, totalFiles, processed, exported, file.Name, "Skipped unchanged file.");
                        continue;
                    }
                }

                Result result;
                if (exportInfo.IsGoogleNative)
                {
                    // ExportLinks is null when Drive returned no exportLinks. A missing entry for
                    // this MIME type yields a null link, and ExportGoogleNativeAsync then falls
                    // back to its alt=media URL.
                    result = await ExportGoogleNativeAsync(accessToken, file.Id, exportInfo.MimeType, targetPath, token, file.ExportLinks?[exportInfo.MimeType]?.Value<string>()).ConfigureAwait(false);
                }
                else
                {
                    result = await DownloadFileAsync(accessToken, file.Id, targetPath, token).ConfigureAwait(false);
                }

                // A failure is recorded in the manifest under the path the file would have had. It
                // counts as processed but not exported, and the loop continues with the next file.
                if (result.IsFailure)
                {
                    AddManifestEntry(manifest, file, targetPath, exportRoot, "failed: " + result.ErrorMessage, exportInfo.MimeType);
                    processed++;
                    ReportDriveProgress(progress, totalFiles, processed, exported, file.Name, "Failed: " + result.ErrorMessage);
                    continue;
                }

                exported++;
                AddManifestEntry(manifest, file, targetPath, exportRoot, exportInfo.IsGoogleNative ? "export" : "download", exportInfo.MimeType);
                processed++;
                ReportDriveProgress(progress, totalFiles, processed, exported, file.Name, "Exported " + file.Name);
            }

            // The manifest holds shortcut, export, download and failed entries, but not skipped
            // files. It is written only after the loop finishes without an exception.
            if (options.CreateManifest)
            {
                File.WriteAllText(Path.Combine(exportRoot, "manifest.json"), manifest.ToString(Formatting.Indented), Encoding.UTF8);
            }

            // FilesProcessed is set to the total so the progress display ends at 100 percent.
            progress?.Report(new DriveBackupProgressInfo
            {
                TotalFiles = totalFiles,
                FilesProcessed = totalFiles,
                FilesExported = exported,
                CurrentItem = "Drive backup finished.",
                StatusMessage = $"Completed. {exported:N0} files exported."
            });

            return Result<int>.Ok(exported);
        }

        /// <summary>
        /// Sends one progress snapshot. It does nothing when no progress sink was given.
        /// </summary>
        private static void ReportDriveProgress(IProgress<DriveBackupProgressInfo> progress, int totalFiles, int filesProcessed, int filesExported, string currentItem, string statusMessage)
        {
            progress?.Report(new DriveBackupProgressInfo
            {
                TotalFiles = totalFiles,
                FilesProcessed = filesProcessed,
                FilesExported = filesExported,
                CurrentItem = currentItem,
                StatusMessage = statusMessage
            });
        }

        /// <summary>
        /// Runs each area query and then every shared drive's file list, storing results by file id
        /// so that duplicates collapse and later results replace earlier ones. For example, a
        /// starred file in a shared drive first comes back untagged from the starred query. When
        /// IncludeSharedDrives is on, it is replaced by the tagged copy from its drive. The first
        /// failing request ends the whole fetch with its error.
        /// </summary>
        private static async Task<Result<List<DriveFileInfo>>> FetchAllFilesAsync(string accessToken, DriveBackupOptions options, CancellationToken token)
        {
            var seen = new Dictionary<string, DriveFileInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (var query in BuildMyDriveQueries(options))
            {
                var result = await FetchFilesPagedAsync(accessToken, query, null, token).ConfigureAwait(false);
                if (result.IsFailure)
                {
                    return Result<List<DriveFileInfo>>.Fail(result.ErrorMessage);
                }

                foreach (var file in result.Value)
                {
                    seen[file.Id] = file;
                }
            }

            if (options.IncludeSharedDrives)
            {
                var drivesResult = await FetchSharedDrivesAsync(accessToken, token).ConfigureAwait(false);
                if (drivesResult.IsSuccess)
                {
                    foreach (var drive in drivesResult.Value)
                    {
                        // A null query lists everything in the drive, trashed items included.
                        // Otherwise "trashed=false" leaves out that drive's trash.
                        var driveResult = await FetchFilesPagedAsync(accessToken, options.IncludeTrash ? null : "trashed=false", drive.Id, token).ConfigureAwait(false);
                        if (driveResult.IsSuccess)
                        {
                            foreach (var file in driveResult.Value)
                            {
                                // SharedDriveId and SharedDriveName come from the drive list, not
                                // from the file JSON. They are set only on copies fetched through
                                // this loop.
                                file.SharedDriveId = drive.Id;
                                file.SharedDriveName = drive.Name;
                                seen[file.Id] = file;
                            }
                        }
                        else
                        {
                            return Result<List<DriveFileInfo>>.Fail(driveResult.ErrorMessage);
                        }
                    }
                }
                else
                {
                    return Result<List<DriveFileInfo>>.Fail(drivesResult.ErrorMessage);
                }
            }

            return Result<List<DriveFileInfo>>.Ok(seen.Values.ToList());
        }

        /// <summary>
        /// Lists files page by page until Google stops returning a nextPageToken, gathering every
        /// page into one list. The fields mask limits each item to the properties
        /// DriveFileInfo.FromJson reads. supportsAllDrives and includeItemsFromAllDrives let
        /// shared-drive items appear in results. No request is retried.
        /// </summary>
        private static async Task<Result<List<DriveFileInfo>>> FetchFilesPagedAsync(string accessToken, string query, string driveId, CancellationToken token)
        {
            var all = new List<DriveFileInfo>();
            string pageToken = null;

            do
            {
                var url = FilesEndpoint +
                          "?pageSize=1000" +
                          "&supportsAllDrives=true" +
                          "&includeItemsFromAllDrives=true" +
                          "&fields=nextPageToken,files(id,name,mimeType,parents,modifiedTime,size,trashed,starred,shared,ownedByMe,shortcutDetails,exportLinks)";

                if (!string.IsNullOrEmpty(query))
                {
                    // The query contains quotes, spaces and '=', so it is escaped before going
                    // into the URL.
                    url += "&q=" + Uri.EscapeDataString(query);
                }

                if (!string.IsNullOrEmpty(driveId))
                {
                    // corpora=drive together with driveId limits the listing to that one shared
                    // drive.
                    url += "&driveId=" + Uri.EscapeDataString(driveId) + "&corpora=drive";
                }

                if (!string.IsNullOrEmpty(pageToken))
                {
                    url += "&pageToken=" + Uri.EscapeDataString(pageToken);
                }

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    var response = await Http.SendAsync(request, token).ConfigureAwait(false);
                    // The body is read before the status check, so an error response can still
                    // supply Google's message.
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        var googleMessage = TryGetGoogleError(body);
                        // Uses Google's error.message when the body has one, otherwise the status
                        // code alone, such as "HTTP 403". Scope errors are rewritten as a sign-in
                        // hint.
                        return Result<List<DriveFileInfo>>.Fail(NormalizeScopeError(googleMessage ?? $"HTTP {(int)response.StatusCode}", "Could not fetch Google Drive files"));
                    }

                    JObject json;
                    try
                    {
                        json = JObject.Parse(body);
                    }
                    catch (JsonException)
                    {
                        return Result<List<DriveFileInfo>>.Fail("Could not fetch Google Drive files: Google returned invalid JSON.");
                    }

                    var filesToken = json["files"] as JArray;
                    if (filesToken != null)
                    {
                        foreach (var item in filesToken.OfType<JObject>())
                        {
                            all.Add(DriveFileInfo.FromJson(item));
                        }
                    }

                    // A missing nextPageToken marks the last page and ends the loop.
                    pageToken = json["nextPageToken"]?.Value<string>();
                }
            }
            while (!string.IsNullOrEmpty(pageToken));

            return Result<List<DriveFileInfo>>.Ok(all);
        }

        /// <summary>
        /// Lists the shared drives the user can see, 100 per page, following nextPageToken until it
        /// is absent. A drive without a name is labelled "Shared Drive".
        /// </summary>
        private static async Task<Result<List<SharedDriveInfo>>> FetchSharedDrivesAsync(string accessToken, CancellationToken token)
        {
            var all = new List<SharedDriveInfo>();
            string pageToken = null;

            do
            {
                var url = SharedDrivesEndpoint + "?pageSize=100";
                if (!string.IsNullOrEmpty(pageToken))
                {
                    url += "&pageToken=" + Uri.EscapeDataString(pageToken);
                }

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    var response = await Http.SendAsync(request, token).ConfigureAwait(false);
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        var googleMessage = TryGetGoogleError(body);
                        return Result<List<SharedDriveInfo>>.Fail(NormalizeScopeError(googleMessage ?? $"HTTP {(int)response.StatusCode}", "Could not fetch shared drives"));
                    }

                    JObject json;
                    try
                    {
                        json = JObject.Parse(body);
                    }
                    catch (JsonException)
                    {
                        return Result<List<SharedDriveInfo>>.Fail("Could not fetch shared drives: Google returned invalid JSON.");
                    }

                    var drivesToken = json["drives"] as JArray;
                    if (drivesToken != null)
                    {
                        foreach (var item in drivesToken.OfType<JObject>())
                        {
                            all.Add(new SharedDriveInfo
                            {
                                Id = item["id"]?.Value<string>(),
                                Name = item["name"]?.Value<string>() ?? "Shared Drive"
                            });
                        }
                    }

                    pageToken = json["nextPageToken"]?.Value<string>();
                }
            }
            while (!string.IsNullOrEmpty(pageToken));

            return Result<List<SharedDriveInfo>>.Ok(all);
        }

        /// <summary>
        /// Yields the Drive search queries for the enabled areas. It is an iterator, so nothing
        /// runs until FetchAllFilesAsync enumerates it. Each non-trash query adds trashed=false,
        /// and the single trashed=true query covers trashed items from all areas. With every flag
        /// off it yields nothing, and only shared drives, if enabled, are fetched.
        /// </summary>
        private static IEnumerable<string> BuildMyDriveQueries(DriveBackupOptions options)
        {
            const string noTrash = "trashed=false";
            const string yesTrash = "trashed=true";

            if (options.IncludeMyDrive)
                yield return "'me' in owners and " + noTrash;

            if (options.IncludeSharedWithMe)
                yield return "sharedWithMe=true and " + noTrash;

            if (options.IncludeStarred)
                yield return "starred=true and " + noTrash;

            if (options.IncludeTrash)
                yield return yesTrash;
        }

        /// <summary>
        /// The first matching rule decides, so order matters. For example, a PDF is judged by
        /// IncludePdfs before the image or archive checks, and "image/svg+xml" by IncludeImages.
        /// Google-native types are matched exactly, with a case-sensitive ==, while the prefix
        /// checks ignore case. Any type that matches no rule falls back to IncludeOtherFiles.
        /// </summary>
        private static bool ShouldIncludeFile(DriveFileInfo file, DriveBackupOptions options)
        {
            var mime = file.MimeType;

            if (mime == ShortcutMime)
            {
                return true;
            }

            if (mime == DocsMime)
                return options.IncludeDocuments;
            if (mime == SheetsMime)
                return options.IncludeSpreadsheets;
            if (mime == SlidesMime)
                return options.IncludePresentations;
            if (mime == DrawingsMime)
                return options.IncludeDrawings;
            if (mime == FormsMime || mime == SitesMime)
                return options.IncludeOtherFiles;
            // Matches any MIME type that contains "pdf", not only "application/pdf".
            if (mime.Contains("pdf"))
                return options.IncludePdfs;
            if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                return options.IncludeImages;
            if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
                return options.IncludeVideos;
            if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
                return options.IncludeAudio;
            if (IsArchiveMime(mime))
                return options.IncludeArchives;

            return options.IncludeOtherFiles;
        }

        /// <summary>
        /// A file counts as selected when its own id is selected, when its whole shared drive is
        /// selected, or when any ancestor on its first-parent chain is a selected folder. For
        /// example, with F inside B inside A and A selected, B is checked, its parent A is found,
        /// and the method returns true.
        /// </summary>
        private static bool IsExplicitlySelectedDriveItem(
            DriveFileInfo file,
            HashSet<string> selectedFileIds,
            HashSet<string> selectedFolderIds,
            HashSet<string> selectedSharedDriveIds,
            Dictionary<string, DriveFileInfo> folders)
        {
            if (selectedFileIds.Contains(file.Id))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(file.SharedDriveId) && selectedSharedDriveIds.Contains(file.SharedDriveId))
            {
                return true;
            }

            var parentId = file.Parents.FirstOrDefault();
            var guard = 0;
            // The walk stops after 80 steps, at an empty parent id, or at a parent that is not in
            // the folders map. The guard also ends the loop if parent links form a cycle.
            while (!string.IsNullOrWhiteSpace(parentId) && guard++ < 80)
            {
                // The selected check comes before the folders lookup, so a selected folder id
                // matches even when that folder itself wasn't fetched.
                if (selectedFolderIds.Contains(parentId))
                {
                    return true;
                }

                if (!folders.TryGetValue(parentId, out var parentFolder))
                {
                    break;
                }

                parentId = parentFolder.Parents.FirstOrDefault();
            }

            return false;
        }

        /// <summary>
        /// Null-safe, because it is passed as a method group into LINQ ordering and filtering.
        /// </summary>
        private static bool IsFolder(DriveFileInfo file)
        {
            return file != null && string.Equals(file.MimeType, FolderMime, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An exact list, so other archive MIME types fall through to IncludeOtherFiles and the
        /// "Files" folder.
        /// </summary>
        private static bool IsArchiveMime(string mime)
        {
            return mime == "application/zip" || mime == "application/x-rar-compressed" ||
                   mime == "application/x-7z-compressed" || mime == "application/x-tar" || mime == "application/gzip";
        }

        /// <summary>
        /// Decides how each file is saved. Native Docs, Sheets, Slides and Drawings are exported in
        /// the format chosen in the options. Forms return null and are skipped, and Sites are
        /// exported as PDF. Every other type is downloaded as it is: its Extension is taken from
        /// the name, but RunAsync doesn't append it, and its MimeType goes into the manifest.
        /// </summary>
        private static DriveExportInfo ResolveExport(DriveFileInfo file, DriveBackupOptions options)
        {
            switch (file.MimeType)
            {
                case DocsMime:
                    return MapExport(options.DocsExport, new Dictionary<string, (string Extension, string MimeType)>
                    {
                        ["DOCX"] = (".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
                        ["PDF"] = (".pdf", "application/pdf"),
                        ["ODT"] = (".odt", "application/vnd.oasis.opendocument.text"),
                        ["TXT"] = (".txt", "text/plain")
                    });

                case SheetsMime:
                    return MapExport(options.SheetsExport, new Dictionary<string, (string Extension, string MimeType)>
                    {
                        ["XLSX"] = (".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
                        ["PDF"] = (".pdf", "application/pdf"),
                        ["CSV"] = (".csv", "text/csv"),
                        ["ODS"] = (".ods", "application/vnd.oasis.opendocument.spreadsheet")
                    });

                case SlidesMime:
                    return MapExport(options.SlidesExport, new Dictionary<string, (string Extension, string MimeType)>
                    {
                        ["PPTX"] = (".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation"),
                        ["PDF"] = (".pdf", "application/pdf"),
                        ["ODP"] = (".odp", "application/vnd.oasis.opendocument.presentation")
                    });

                case DrawingsMime:
                    return MapExport(options.DrawingsExport, new Dictionary<string, (string Extension, string MimeType)>
                    {
                        ["PNG"] = (".png", "image/png"),
                        ["PDF"] = (".pdf", "application/pdf"),
                        ["SVG"] = (".svg", "image/svg+xml")
                    });

                case FormsMime:
                    return null;

                case SitesMime:
                    return new DriveExportInfo { IsGoogleNative = true, Extension = ".pdf", MimeType = "application/pdf" };

                default:
                    return new DriveExportInfo
                    {
                        IsGoogleNative = false,
                        Extension = GetExtensionFromName(file.Name),
                        MimeType = file.MimeType
                    };
            }
        }

        /// <summary>
        /// Upper-cases the chosen format and looks it up, so "pdf" finds the PDF entry. A null or
        /// unknown choice, such as SheetsExport = "html", gets the entry this dictionary enumerates
        /// first.
        /// </summary>
        private static DriveExportInfo MapExport(string selectedFormat, Dictionary<string, (string Extension, string MimeType)> map)
        {
            var key = (selectedFormat ?? string.Empty).ToUpperInvariant();
            if (map.TryGetValue(key, out var selected))
            {
                return new DriveExportInfo { IsGoogleNative = true, Extension = selected.Extension, MimeType = selected.MimeType };
            }

            var first = map.First();
            return new DriveExportInfo { IsGoogleNative = true, Extension = first.Value.Extension, MimeType = first.Value.MimeType };
        }

        /// <summary>
        /// Builds the folder path below the export root from FolderLayout. "Type" gives [shared
        /// drive]\type folder, and "Flat" gives only the shared drive name or an empty string. Any
        /// other value, null included, mirrors the Drive hierarchy by following first parents
        /// through the folders map. A shared-drive file always starts with the sanitized drive
        /// name.
        /// </summary>
        private static string ResolveRelativeFolder(DriveFileInfo file, Dictionary<string, DriveFileInfo> folders, DriveBackupOptions options)
        {
            var sharedDrivePrefix = string.IsNullOrEmpty(file.SharedDriveName)
                ? string.Empty
                : SanitizeFileName(file.SharedDriveName);

            if (string.Equals(options.FolderLayout, "Type", StringComparison.OrdinalIgnoreCase))
            {
                var typeFolder = GetTypeFolder(file);
                return string.IsNullOrEmpty(sharedDrivePrefix) ? typeFolder : Path.Combine(sharedDrivePrefix, typeFolder);
            }

            if (string.Equals(options.FolderLayout, "Flat", StringComparison.OrdinalIgnoreCase))
            {
                return sharedDrivePrefix;
            }

            var parts = new Stack<string>();
            var parentId = file.Parents.FirstOrDefault();
            var guard = 0;
            // The walk stops at the first parent id missing from folders. A parent that wasn't
            // fetched under the current area flags ends the path early, and the file lands higher
            // in the tree.
            while (!string.IsNullOrEmpty(parentId) && folders.TryGetValue(parentId, out var parentFolder))
            {
                // Caps the hierarchy at 60 levels, which also ends the loop if parent links form a
                // cycle.
                if (guard++ >= 60)
                {
                    break;
                }

                parts.Push(SanitizeFileName(parentFolder.Name));
                parentId = parentFolder.Parents.FirstOrDefault();
            }

            // A Stack enumerates from the top down, and the outermost folder was pushed last. For
            // a file in A\B, B is pushed and then A, ToArray gives [A, B], and the result is
            // "A\B".
            var relative = parts.Count > 0 ? Path.Combine(parts.ToArray()) : string.Empty;
            return string.IsNullOrEmpty(sharedDrivePrefix)
                ? relative
                : (string.IsNullOrEmpty(relative) ? sharedDrivePrefix : Path.Combine(sharedDrivePrefix, relative));
        }

        /// <summary>
        /// Uses the same order as ShouldIncludeFile, so in the Type layout a file goes to the
        /// folder that matches the flag that admitted it. Shortcuts and unmatched types go to
        /// "Files".
        /// </summary>
        private static string GetTypeFolder(DriveFileInfo file)
        {
            var mime = file.MimeType;
            if (mime == DocsMime) return "Documents";
            if (mime == SheetsMime) return "Spreadsheets";
            if (mime == SlidesMime) return "Presentations";
            if (mime == DrawingsMime) return "Drawings";
            if (mime == FormsMime) return "Forms";
            if (mime == SitesMime) return "Sites";
            if (mime.Contains("pdf")) return "PDF";
            if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return "Images";
            if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) return "Videos";
            if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)) return "Audio";
            if (IsArchiveMime(mime)) return "Archives";
            return "Files";
        }

        private static async Task<Result> DownloadFileAsync(string accessToken, string fileId, string targetPath, CancellationToken token)
        {
            // alt=media returns the file's stored bytes. supportsAllDrives is needed for files
            // that live in shared drives.
            var url = FilesEndpoint + "/" + Uri.EscapeDataString(fileId) + "?alt=media&supportsAllDrives=true";
            return await SaveHttpResponseAsync(accessToken, url, targetPath, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Exports a Google-native file through the export endpoint. It retries once only when the
        /// error text contains "exportSizeExceeded", using the file's own export link if Drive
        /// listed one, otherwise an alt=media download. The retry writes to the same targetPath.
        /// </summary>
        private static async Task<Result> ExportGoogleNativeAsync(string accessToken, string fileId, string mimeType, string targetPath, CancellationToken token, string exportLink = null)
        {
            var url = FilesEndpoint + "/" + Uri.EscapeDataString(fileId) + "/export?mimeType=" + Uri.EscapeDataString(mimeType);
            var result = await SaveHttpResponseAsync(accessToken, url, targetPath, token).ConfigureAwait(false);
            if (result.IsFailure && result.ErrorMessage != null && result.ErrorMessage.IndexOf("exportSizeExceeded", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var fallbackUrl = exportLink ?? FilesEndpoint + "/" + Uri.EscapeDataString(fileId) + "?alt=media&supportsAllDrives=true";
                return await SaveHttpResponseAsync(accessToken, fallbackUrl, targetPath, token).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Streams one GET response into targetPath + ".tmp" and then moves it over targetPath, so
        /// an interrupted transfer never leaves a partial file under the final name. An HTTP error
        /// status comes back as a failed Result. Network, IO and cancellation exceptions delete the
        /// temp file where possible and are rethrown to the caller.
        /// </summary>
        private static async Task<Result> SaveHttpResponseAsync(string accessToken, string url, string targetPath, CancellationToken token)
        {
            var tempPath = targetPath + ".tmp";
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    // ResponseHeadersRead returns once headers arrive, so the body is streamed to
                    // disk instead of being buffered in memory first.
                    var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var googleMessage = TryGetGoogleError(body);
                        return Result.Fail(NormalizeScopeError(googleMessage ?? $"HTTP {(int)response.StatusCode}", "Could not download Drive file"));
                    }

                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = File.Create(tempPath))
                    {
                        await input.CopyToAsync(output, 81920, token).ConfigureAwait(false);
                    }
                }

                // The existing file is deleted first because File.Move won't overwrite an existing
                // destination on the framework versions that have only the two-argument overload.
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }

                File.Move(tempPath, targetPath);
                return Result.Ok();
            }
            catch
            {
                // Cleanup is best effort: a failure while deleting the temp file is ignored so
                // that the original exception is the one rethrown.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Adds one manifest record. source is "shortcut", "export", "download" or "failed: " plus
        /// the error. size is the string Drive returned, or null. relativePath is taken from this
        /// run's root, and sharedDrive is empty for files outside shared drives.
        /// </summary>
        private static void AddManifestEntry(JArray manifest, DriveFileInfo file, string targetPath, string exportRoot, string source, string exportMimeType)
        {
            manifest.Add(new JObject
            {
                ["id"] = file.Id,
                ["name"] = file.Name,
                ["mimeType"] = file.MimeType,
                ["modifiedTime"] = file.ModifiedTime,
                ["size"] = file.Size,
                ["source"] = source,
                ["exportMimeType"] = exportMimeType,
                ["path"] = targetPath,
                ["relativePath"] = MakeRelativePath(exportRoot, targetPath),
                ["sharedDrive"] = file.SharedDriveName ?? string.Empty
            });
        }

        /// <summary>
        /// When keepDuplicateNames is set and the path is taken, numbered names are tried until a
        /// free one is found: "report.pdf" becomes "report (2).pdf", then "report (3).pdf". When it
        /// isn't set, the original path comes back even if it exists, and the caller overwrites
        /// that file.
        /// </summary>
        internal static string GetAvailablePath(string path, bool keepDuplicateNames)
        {
            if (!keepDuplicateNames || !File.Exists(path))
            {
                return path;
            }

            var directory = Path.GetDirectoryName(path);
            var filename = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);

            var index = 2;
            string candidate;
            do
            {
                candidate = Path.Combine(directory, $"{filename} ({index++}){extension}");
            }
            while (File.Exists(candidate));

            return candidate;
        }

        /// <summary>
        /// Turns Drive's modifiedTime text into UTC for the unchanged-file check. TryParse uses the
        /// current culture and returns a local time for text that carries an offset, which
        /// ToUniversalTime converts back. Null or unparseable text gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseModifiedTime(string modifiedTime)
        {
            if (!DateTime.TryParse(modifiedTime, out var parsed))
            {
                return DateTime.MinValue;
            }

            return parsed.ToUniversalTime();
        }

        /// <summary>
        /// Returns the extension with its dot, such as ".jpg", or an empty string when the name has
        /// none.
        /// </summary>
        private static string GetExtensionFromName(string name)
        {
            var ext = Path.GetExtension(SanitizeFileName(name));
            return string.IsNullOrWhiteSpace(ext) ? string.Empty : ext;
        }

        /// <summary>
        /// Makes a Drive name usable as one path segment by replacing each invalid file-name or
        /// path character with '_' and then trimming whitespace. For example, on Windows "Q1/Q2:
        /// plan" becomes "Q1_Q2_ plan". Names that are empty, whitespace only or made only of dots,
        /// such as "..", become "_", so no segment can point to a parent or current directory.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "_";
            }

            foreach (var c in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(c, '_');
            }

            foreach (var c in Path.GetInvalidPathChars())
            {
                value = value.Replace(c, '_');
            }

            value = value.Trim();
            if (value.Length == 0 || value.Trim('.').Length == 0)
            {
                return "_";
            }

            return value;
        }

        /// <summary>
        /// Holds one file's metadata from a files.list response. Parents is never null.
        /// </summary>
        private class DriveFileInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string MimeType { get; set; }
            public string ModifiedTime { get; set; }
            public string Size { get; set; }
            public List<string> Parents { get; set; } = new List<string>();
            public string SharedDriveId { get; set; }
            public string SharedDriveName { get; set; }
            public string ShortcutTargetId { get; set; }
            public string ShortcutTargetMime { get; set; }
            public JObject ExportLinks { get; set; }
            public bool IsShared { get; set; }
            public bool IsStarred { get; set; }
            public bool IsTrashed { get; set; }

            /// <summary>
            /// Fills in defaults so later code can call string methods directly: Name falls back to
            /// "Untitled" and MimeType to "application/octet-stream". IsShared requires shared to
            /// be true and ownedByMe not to be true. For example, shared true with ownedByMe true
            /// gives false, and the file stays in My Drive.
            /// </summary>
            public static DriveFileInfo FromJson(JObject obj)
            {
                return new DriveFileInfo
                {
                    Id = obj["id"]?.Value<string>(),
                    Name = obj["name"]?.Value<string>() ?? "Untitled",
                    MimeType = obj["mimeType"]?.Value<string>() ?? "application/octet-stream",
                    ModifiedTime = obj["modifiedTime"]?.Value<string>(),
                    Size = obj["size"]?.Value<string>(),
                    Parents = (obj["parents"] as JArray)?.Select(p => p.Value<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList() ?? new List<string>(),
                    ShortcutTargetId = (obj["shortcutDetails"] as JObject)?["targetId"]?.Value<string>(),
                    ShortcutTargetMime = (obj["shortcutDetails"] as JObject)?["targetMimeType"]?.Value<string>(),
                    ExportLinks = obj["exportLinks"] as JObject,
                    IsShared = (obj["shared"]?.Value<bool>() ?? false) && !(obj["ownedByMe"]?.Value<bool>() ?? false),
                    IsStarred = obj["starred"]?.Value<bool>() ?? false,
                    IsTrashed = obj["trashed"]?.Value<bool>() ?? false
                };
            }
        }

        /// <summary>
        /// IsGoogleNative chooses the export endpoint over a plain download, and also whether
        /// Extension is appended to the saved file's name.
        /// </summary>
        private class DriveExportInfo
        {
            public bool IsGoogleNative { get; set; }
            public string Extension { get; set; }
            public string MimeType { get; set; }
        }

        private class SharedDriveInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Reads error.message from Google's JSON error body. It returns null for an empty or
        /// non-JSON body or a missing field, and callers then fall back to "HTTP &lt;status&gt;".
        /// </summary>
        private static string TryGetGoogleError(string body)
        {
            try
            {
                var json = JObject.Parse(body);
                return json["error"]?["message"]?.Value<string>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses local time to the second. Two runs started within the same second share one folder.
        /// The yyyyMMdd-HHmmss form sorts by time under ordinal comparison, which RunAsync relies
        /// on to order earlier runs.
        /// </summary>
        private static string BuildExportRoot(string destinationPath, string accountEmail)
        {
            var accountRoot = AccountFolderNaming.ResolveAccountRoot(destinationPath, accountEmail);
            return Path.Combine(accountRoot, "Drive", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        }

        /// <summary>
        /// Strips root and a trailing separator from the front of path, ignoring case. For example,
        /// root "D:\b\Drive\X" and path "D:\b\Drive\X\Docs\a.pdf" give "Docs\a.pdf". A path outside
        /// root comes back unchanged, and a null path becomes an empty string.
        /// </summary>
        private static string MakeRelativePath(string root, string path)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path))
            {
                return path ?? string.Empty;
            }

            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            return path.Substring(root.Length);
        }

        /// <summary>
        /// A message about insufficient authentication scopes is replaced by a sign-in hint,
        /// because repeating the request with the same token can't succeed. Any other message gets
        /// the caller's prefix, for example "Could not fetch shared drives: HTTP 500".
        /// </summary>
        private static string NormalizeScopeError(string message, string prefix)
        {
            if (!string.IsNullOrWhiteSpace(message) &&
                message.IndexOf("insufficient authentication scopes", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Your saved Google sign-in does not include Drive permission. Sign in with Google again so the new backup permissions are granted.";
            }

            return prefix + ": " + message;
        }
    }
}
