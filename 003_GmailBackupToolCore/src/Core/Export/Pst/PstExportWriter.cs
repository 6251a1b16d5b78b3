using System;
using System.Collections.Generic;
using System.Threading;
using GmailBackupTool.Common.Models;
namespace GmailBackupTool.Core.Export.Pst
{
    public sealed class PstExportWriter : IDisposable
    {
        public static PstExportWriter Open(string path) => throw new NotImplementedException();
        public string GetOrCreateFolder(string displayName) => throw new NotImplementedException();
        public void AddEml(string folderId, byte[] eml) => throw new NotImplementedException();
        public void Dispose() { }
    }
    public static class PstMailboxExportService
    {
        public static void ExportMailbox(ExportMailboxPlan plan, ExportOptions options, Func<string, byte[]> readEml, IProgress<ExportProgressInfo> progress, CancellationToken token) => throw new NotImplementedException();
    }
}
