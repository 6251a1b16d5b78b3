/*
 * Builds a Unicode .pst in two stages. First, AddEml turns each email into a message node at once,
 * handing it to PstNdbWriter together with its subnodes (recipient table, attachment objects,
 * attachment table); only the message's contents-table row is kept on its folder. Folders live in
 * a tree of Folder objects under the root folder, with Top of Personal Folders, Search Root and
 * Deleted Items made up front. Second, Dispose writes each folder's property, hierarchy, contents
 * and associated-contents nodes, then the message store, the name-to-id map and the table
 * templates, and finishes the file. Node ids pack a type into the low five bits and an index above
 * it. PstMailboxExportService drives the writer folder by folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using MimeKit;

namespace GmailBackupTool.Core.Export.Pst
{
    /// <summary>
    /// Writes a Unicode Outlook .pst ([MS-PST] messaging layer 2.4): the message store, the
    /// name-to-id map, the root folder, Top of Personal Folders with Deleted Items and one folder
    /// per display name, and each email as a message with its recipients and attachments,
    /// mapped from MIME as PstMimeMessageMapper maps it for MSG. Messages are written as they
    /// come; folders, tables, B-trees and header on Dispose. One thread calls it.
    /// </summary>
    public sealed class PstExportWriter : IDisposable
    {
        /// <summary>
        /// Node types: the low five bits of every node id, as Nid builds them. A folder's
        /// hierarchy, contents and associated-contents nodes share the folder's index.
        /// </summary>
        private const int TypeFolder = 0x02, TypeMessage = 0x04, TypeAttachment = 0x05, TypeHierarchy = 0x0D,
            TypeContents = 0x0E, TypeAssocContents = 0x0F, TypeLtp = 0x1F;
        /// <summary>
        /// Fixed node ids. NidRootFolder is index 9 of type TypeFolder (9 &lt;&lt; 5 | 2), so
        /// WriteFolder gives its tables the ids 0x12D, 0x12E and 0x12F.
        /// </summary>
        private const uint NidMessageStore = 0x21, NidNameToIdMap = 0x61, NidRootFolder = 0x122,
            NidAttachmentTable = 0x671, NidRecipientTable = 0x692;

        // Property tags ([MS-OXPROPS]).
        private const uint TagImportance = 0x00170003, TagMessageClass = 0x001A001F, TagSensitivity = 0x00360003,
            TagSubject = 0x0037001F, TagClientSubmitTime = 0x00390040, TagSentRepresentingName = 0x0042001F,
            TagMessageToMe = 0x0057000B, TagMessageCcMe = 0x0058000B, TagSentRepresentingAddrType = 0x0064001F,
            TagSentRepresentingEmail = 0x0065001F, TagConversationTopic = 0x0070001F, TagTransportHeaders = 0x007D001F,
            TagRecipientType = 0x0C150003, TagSenderName = 0x0C1A001F, TagSenderAddrType = 0x0C1E001F,
            TagSenderEmail = 0x0C1F001F, TagDisplayCc = 0x0E03001F, TagDisplayTo = 0x0E04001F,
            TagDeliveryTime = 0x0E060040, TagMessageFlags = 0x0E070003, TagMessageSize = 0x0E080003,
            TagMessageStatus = 0x0E170003, TagHasAttachments = 0x0E1B000B, TagNormalizedSubject = 0x0E1D001F,
            TagAttachSize = 0x0E200003, TagResponsibility = 0x0E0F000B, TagRecordKey = 0x0FF90102,
            TagObjectType = 0x0FFE0003, TagEntryId = 0x0FFF0102, TagBody = 0x1000001F, TagHtml = 0x10130102,
            TagInternetMessageId = 0x1035001F, TagDisplayName = 0x3001001F, TagAddrType = 0x3002001F,
            TagEmailAddress = 0x3003001F, TagCreationTime = 0x30070040, TagLastModificationTime = 0x30080040,
            TagSearchKey = 0x300B0102, TagValidFolderMask = 0x35DF0003, TagIpmSubTree = 0x35E00102,
            TagWastebasket = 0x35E30102, TagFinder = 0x35E70102, TagContentCount = 0x36020003,
            TagContentUnread = 0x36030003, TagSubfolders = 0x360A000B, TagContainerClass = 0x3613001F,
            TagAttachDataBinary = 0x37010102, TagAttachExtension = 0x3703001F, TagAttachFilename = 0x3704001F,
            TagAttachMethod = 0x37050003, TagAttachLongFilename = 0x3707001F, TagRenderingPosition = 0x370B0003,
            TagAttachMimeTag = 0x370E001F, TagAttachContentId = 0x3712001F, TagDisplayType = 0x39000003,
            TagSmtpAddress = 0x39FE001F, TagTransmittableDisplayName = 0x3A20001F, TagSendRichInfo = 0x3A40000B,
            TagInternetCodepage = 0x3FDE0003, TagPstPassword = 0x67FF0003,
            TagNameidBucketCount = 0x00010003, TagNameidStreamGuid = 0x00020102,
            TagNameidStreamEntry = 0x00030102, TagNameidStreamString = 0x00040102;

        /// <summary>
        /// Column sets of the five table kinds. Every table written, and every template in Dispose,
        /// uses one of them, and a message's contents row keeps only the ContentsColumns tags.
        /// </summary>
        private static readonly uint[] HierarchyColumns =
            { 0x67F20003, 0x67F30003, TagDisplayName, TagContentCount, TagContentUnread, TagSubfolders, TagContainerClass };
        private static readonly uint[] ContentsColumns =
        {
            0x67F20003, 0x67F30003, TagImportance, TagMessageClass, TagSensitivity, TagSubject, TagClientSubmitTime,
            TagSentRepresentingName, TagMessageToMe, TagMessageCcMe, TagConversationTopic, TagDisplayCc, TagDisplayTo,
            TagDeliveryTime, TagMessageFlags, TagMessageSize, TagMessageStatus, TagHasAttachments, TagLastModificationTime
        };
        private static readonly uint[] AssocColumns = { 0x67F20003, 0x67F30003, TagMessageClass, TagMessageFlags, TagDisplayName };
        private static readonly uint[] RecipientColumns =
        {
            0x67F20003, 0x67F30003, TagRecipientType, TagResponsibility, TagObjectType, TagEntryId, TagDisplayName,
            TagAddrType, TagEmailAddress, TagDisplayType, TagSmtpAddress, TagTransmittableDisplayName, TagSendRichInfo
        };
        private static readonly uint[] AttachmentColumns =
            { 0x67F20003, 0x67F30003, TagAttachSize, TagAttachFilename, TagAttachMethod, TagRenderingPosition };

        /// <summary>
        /// One folder of the tree, kept until Dispose. Rows collects the contents-table row of each
        /// message added to the folder, keyed by the message's node id. Children are kept in
        /// creation order, which becomes the row order of the parent's hierarchy table.
        /// </summary>
        private sealed class Folder
        {
            public uint Nid;
            public uint ParentNid;
            public string Name;
            public string ContainerClass;
            public readonly List<Folder> Children = new();
            public readonly List<(uint RowId, IDictionary<uint, PstValue> Values)> Rows = new();
        }

        private readonly PstNdbWriter _ndb;
        private readonly string _storeName;
        /// <summary>
        /// Random per file; it becomes the store's record key and the middle of every folder entry
        /// ID built by EntryId.
        /// </summary>
        private readonly byte[] _storeUid = Guid.NewGuid().ToByteArray();
        private readonly Folder _root, _top, _searchRoot, _deleted;
        /// <summary>
        /// Holds only folders made by GetOrCreateFolder, keyed by trimmed name and ignoring case;
        /// _byNid holds every folder except the root.
        /// </summary>
        private readonly Dictionary<string, Folder> _byName = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<uint, Folder> _byNid = new();
        /// <summary>
        /// Next free indices. Folders start at 0x401, so Top of Personal Folders is node 0x8022
        /// (0x401 &lt;&lt; 5 | 2). Messages start at 0x10001, which gives node 0x200024.
        /// </summary>
        private uint _nextFolderIndex = 0x401;
        private uint _nextMessageIndex = 0x10001;
        private bool _disposed;

        private PstExportWriter(string path)
        {
            _ndb = new PstNdbWriter(path);
            _storeName = Path.GetFileNameWithoutExtension(path);
            // The root folder is its own parent and has an empty name.
            _root = new Folder { Nid = NidRootFolder, ParentNid = NidRootFolder, Name = string.Empty };
            // Creation order fixes the indices: Top 0x401, Search Root 0x402, Deleted Items 0x403.
            // Folders for emails start at 0x404.
            _top = AddFolder(_root, "Top of Personal Folders", null);
            _searchRoot = AddFolder(_root, "Search Root", null);
            _deleted = AddFolder(_top, "Deleted Items", "IPF.Note");
        }

        public static PstExportWriter Open(string path)
        {
            // Creates the target directory first; Path.GetFullPath gives a bare file name a
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return new PstExportWriter(path);
        }

        /// <summary>The folder of that name under Top of Personal Folders; returns its id.</summary>
        public string GetOrCreateFolder(string displayName)
        {
            // A null or blank name maps to Inbox. Names are trimmed and compared ignoring case, so
            // " inbox " and "Inbox" share one folder.
            string name = string.IsNullOrWhiteSpace(displayName) ? "Inbox" : displayName.Trim();
            if (!_byName.TryGetValue(name, out var folder))
            {
                folder = AddFolder(_top, name, "IPF.Note");
                _byName[name] = folder;
            }
            // The id is the folder's node id in decimal; AddEml parses it back and looks it up in
            // _byNid.
            return folder.Nid.ToString(CultureInfo.InvariantCulture);
        }

        private Folder AddFolder(Folder parent, string name, string containerClass)
        {
            // Each call consumes the next folder index.
            var folder = new Folder { Nid = Nid(TypeFolder, _nextFolderIndex++), ParentNid = parent.Nid, Name = name, ContainerClass = containerClass };
            parent.Children.Add(folder);
            _byNid[folder.Nid] = folder;
            return folder;
        }

        public void AddEml(string folderId, byte[] eml)
        {
            // Null or empty input adds no message.
            if (eml == null || eml.Length == 0)
                return;
            // A non-numeric id makes uint.Parse throw; a number that matches no folder gives the
            // ArgumentException.
            if (!_byNid.TryGetValue(uint.Parse(folderId, CultureInfo.InvariantCulture), out var folder))
                throw new ArgumentException("Unknown PST folder id: " + folderId);

            MimeMessage mime;
            using (var ms = new MemoryStream(eml))
                mime = MimeMessage.Load(ms);

            // The message takes the next message index. subIndex numbers the message's own
            // subnodes: the attachment objects take it first, then the property context's subnodes
            // through NewSubnode, so no two of them share an index.
            uint nid = Nid(TypeMessage, _nextMessageIndex++);
            uint subIndex = 0x100;
            uint NewSubnode() => Nid(TypeLtp, subIndex++);
            var subnodes = new List<PstSubnode>();

            var sender = mime.From?.Mailboxes?.FirstOrDefault();
            string senderEmail = sender?.Address ?? "unknown@unknown.com";
            string senderName = string.IsNullOrEmpty(sender?.Name) ? senderEmail : sender.Name;
            // Dates before 1980 are replaced by the current UTC time for the submit and delivery
            // times.
            DateTime sent = mime.Date.UtcDateTime.Year >= 1980 ? mime.Date.UtcDateTime : DateTime.UtcNow;
            DateTime now = DateTime.UtcNow;
            var to = mime.To?.Mailboxes?.ToList() ?? new List<MailboxAddress>();
            var cc = mime.Cc?.Mailboxes?.ToList() ?? new List<MailboxAddress>();
            var parts = EmailAttachmentHelper.CollectParts(mime);
            int flags = 0x01 | (parts.Count > 0 ? 0x10 : 0);   // MSGFLAG_READ, MSGFLAG_HASATTACH

            // All of these go into the message's property context. The subset that is in
            // ContentsColumns is also copied into the folder's contents row.
            var props = new Dictionary<uint, PstValue>
            {
                [TagMessageClass] = PstValue.Str("IPM.Note"),
                [TagSubject] = PstValue.Str(mime.Subject ?? string.Empty),
                [TagNormalizedSubject] = PstValue.Str(mime.Subject ?? string.Empty),
                [TagConversationTopic] = PstValue.Str(mime.Subject ?? string.Empty),
                [TagImportance] = PstValue.Int(1),
                [TagSensitivity] = PstValue.Int(0),
                [TagSenderName] = PstValue.Str(senderName),
                [TagSenderAddrType] = PstValue.Str("SMTP"),
                [TagSenderEmail] = PstValue.Str(senderEmail),
                [TagSentRepresentingName] = PstValue.Str(senderName),
                [TagSentRepresentingAddrType] = PstValue.Str("SMTP"),
                [TagSentRepresentingEmail] = PstValue.Str(senderEmail),
                [TagClientSubmitTime] = PstValue.Time(sent),
                [TagDeliveryTime] = PstValue.Time(sent),
                [TagCreationTime] = PstValue.Time(now),
                [TagLastModificationTime] = PstValue.Time(now),
                [TagDisplayTo] = PstValue.Str(string.Join("; ", to.Select(DisplayOf))),
                [TagDisplayCc] = PstValue.Str(string.Join("; ", cc.Select(DisplayOf))),
                [TagMessageFlags] = PstValue.Int(flags),
                [TagMessageSize] = PstValue.Int(eml.Length),
                [TagMessageStatus] = PstValue.Int(0),
                [TagHasAttachments] = PstValue.Bool(parts.Count > 0),
                [TagSearchKey] = PstValue.Bin(Guid.NewGuid().ToByteArray()),
                [TagInternetCodepage] = PstValue.Int(65001),
                [TagTransportHeaders] = PstValue.Str(HeadersOf(mime))
            };
            // MimeKit's id comes without angle brackets, so they are added here.
            if (!string.IsNullOrEmpty(mime.MessageId))
                props[TagInternetMessageId] = PstValue.Str("<" + mime.MessageId + ">");
            if (!string.IsNullOrEmpty(mime.TextBody))
                props[TagBody] = PstValue.Str(mime.TextBody);
            // The HTML body is stored as UTF-8 bytes in the binary HTML property.
            if (!string.IsNullOrEmpty(mime.HtmlBody))
                props[TagHtml] = PstValue.Bin(Encoding.UTF8.GetBytes(mime.HtmlBody));

            // Recipients (To, then Cc).
            var recipients = to.Select(m => (Type: 1, Mailbox: m)).Concat(cc.Select(m => (Type: 2, Mailbox: m)))
                .Select((r, i) => ((uint)i, (IDictionary<uint, PstValue>)new Dictionary<uint, PstValue>
                {
                    // To rows get recipient type 1 and Cc rows type 2. Row ids run across both
                    // lists, so two To recipients and one Cc recipient get rows 0 and 1 of type 1
                    // and row 2 of type 2.
                    [TagRecipientType] = PstValue.Int(r.Type),
                    [TagResponsibility] = PstValue.Bool(false),
                    [TagObjectType] = PstValue.Int(6),
                    [TagEntryId] = PstValue.Bin(OneOffEntryId(DisplayOf(r.Mailbox), r.Mailbox.Address)),
                    [TagDisplayName] = PstValue.Str(DisplayOf(r.Mailbox)),
                    [TagAddrType] = PstValue.Str("SMTP"),
                    [TagEmailAddress] = PstValue.Str(r.Mailbox.Address),
                    [TagDisplayType] = PstValue.Int(0),
                    [TagSmtpAddress] = PstValue.Str(r.Mailbox.Address),
                    [TagTransmittableDisplayName] = PstValue.Str(DisplayOf(r.Mailbox)),
                    [TagSendRichInfo] = PstValue.Bool(false)
                })).ToList();
            // A recipient table is written for every message, empty when there are no recipients,
            // with its own subnode counter.
            var recipientTable = new PstSubnode { Nid = NidRecipientTable };
            uint recipientSub = 0x100;
            recipientTable.DataBlocks = PstLtp.TableContext(RecipientColumns, recipients, recipientTable.Subnodes, () => Nid(TypeLtp, recipientSub++));
            subnodes.Add(recipientTable);

            // Attachments: one attachment object each, listed in the attachment table.
            if (parts.Count > 0)
            {
                var rows = new List<(uint, IDictionary<uint, PstValue>)>();
                foreach (var part in parts)
                {
                    using var mem = new MemoryStream();
                    part.Content?.DecodeTo(mem);
                    byte[] content = mem.ToArray();
                    string fileName = part.FileName ?? part.ContentType?.Name ?? "attachment";
                    // Each attachment object is a subnode of the message, numbered from the shared
                    // subIndex.
                    var attachment = new PstSubnode { Nid = Nid(TypeAttachment, subIndex++) };
                    uint attachSub = 0x100;
                    var attachProps = new Dictionary<uint, PstValue>
                    {
                        [TagAttachSize] = PstValue.Int(content.Length),
                        [TagAttachMethod] = PstValue.Int(1),
                        [TagAttachDataBinary] = PstValue.Bin(content),
                        [TagAttachFilename] = PstValue.Str(fileName),
                        [TagAttachLongFilename] = PstValue.Str(fileName),
                        [TagDisplayName] = PstValue.Str(fileName),
                        [TagAttachExtension] = PstValue.Str(Path.GetExtension(fileName)),
                        [TagAttachMimeTag] = PstValue.Str(part.ContentType?.MimeType ?? "application/octet-stream"),
                        [TagRenderingPosition] = PstValue.Int(-1)
                    };
                    if (!string.IsNullOrEmpty(part.ContentId))
                        attachProps[TagAttachContentId] = PstValue.Str(part.ContentId);
                    // Each attachment's own subnodes are numbered from 0x100 by attachSub.
                    attachment.DataBlocks = PstLtp.PropertyContext(attachProps, attachment.Subnodes, () => Nid(TypeLtp, attachSub++));
                    subnodes.Add(attachment);
                    // The same attachment also gets a row in the attachment table, keyed by its
                    // node id and holding just the AttachmentColumns values.
                    rows.Add((attachment.Nid, new Dictionary<uint, PstValue>
                    {
                        [TagAttachSize] = PstValue.Int(content.Length),
                        [TagAttachFilename] = PstValue.Str(fileName),
                        [TagAttachMethod] = PstValue.Int(1),
                        [TagRenderingPosition] = PstValue.Int(-1)
                    }));
                }
                var attachmentTable = new PstSubnode { Nid = NidAttachmentTable };
                uint tableSub = 0x100;
                attachmentTable.DataBlocks = PstLtp.TableContext(AttachmentColumns, rows, attachmentTable.Subnodes, () => Nid(TypeLtp, tableSub++));
                subnodes.Add(attachmentTable);
            }

            // The message's property context is built last, after the other subnodes, so
            // NewSubnode continues past the attachment indices.
            var data = PstLtp.PropertyContext(props, subnodes, NewSubnode);
            // The message node is added with its folder as the parent.
            _ndb.AddNode(nid, folder.Nid, data, subnodes);
            // Only this row is kept on the folder; Dispose writes the folder's tables from these
            // rows.
            folder.Rows.Add((nid, props.Where(p => ContentsColumns.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value)));
        }

        // ── Finish ──────────────────────────────────────────────────────────

        public void Dispose()
        {
            // _disposed is set before any writing starts, so a second call does nothing even when
            // the first one threw.
            if (_disposed)
                return;
            _disposed = true;
            try
            {
                // The whole folder tree is written first, starting at the root; the store and the
                // maps follow, and Finish comes last.
                WriteFolder(_root);
                // The store points at Top of Personal Folders, Deleted Items and Search Root
                // through entry IDs built from their node ids.
                _ndb.AddNode(NidMessageStore, 0, PC(new Dictionary<uint, PstValue>
                {
                    [TagRecordKey] = PstValue.Bin(_storeUid),
                    [TagDisplayName] = PstValue.Str(_storeName),
                    [TagIpmSubTree] = PstValue.Bin(EntryId(_top.Nid)),
                    [TagWastebasket] = PstValue.Bin(EntryId(_deleted.Nid)),
                    [TagFinder] = PstValue.Bin(EntryId(_searchRoot.Nid)),
                    [TagValidFolderMask] = PstValue.Int(0x89),
                    [TagPstPassword] = PstValue.Int(0)
                }, out var storeSub), storeSub);
                _ndb.AddNode(NidNameToIdMap, 0, PC(new Dictionary<uint, PstValue>
                {
                    // One mapping ([MS-PST] 2.4.7): PidLidInternetAccountName (0x8580 in PSETID_Common) as 0x8000.
                    [TagNameidBucketCount] = PstValue.Int(251),
                    [TagNameidStreamGuid] = PstValue.Bin(new Guid("00062008-0000-0000-C000-000000000046").ToByteArray()),
                    [TagNameidStreamEntry] = PstValue.Bin(new byte[] { 0x80, 0x85, 0, 0, 3 << 1, 0, 0, 0 }),
                    [TagNameidStreamString] = PstValue.Bin(null)
                }, out var mapSub), mapSub);

                // Table templates: empty tables with the columns of each kind.
                foreach (var (nid, columns) in new[] { (0x60Du, HierarchyColumns), (0x60Eu, ContentsColumns), (0x60Fu, AssocColumns),
                             (0x610u, ContentsColumns), (NidAttachmentTable, AttachmentColumns), (NidRecipientTable, RecipientColumns) })
                    _ndb.AddNode(nid, 0, TC(columns, new List<(uint, IDictionary<uint, PstValue>)>(), out var sub), sub);

                // Groups the ids in _ndb.NodeIds by type (the low five bits) and maps each type to
                // its highest index plus one. If the highest folder is 0x8082 (index 0x404), type
                // 2 maps to 0x405.
                var next = _ndb.NodeIds.GroupBy(n => (int)(n & 0x1F)).ToDictionary(g => g.Key, g => g.Max(n => n >> 5) + 1);
                _ndb.Finish(next);
            }
            finally
            {
                // The node writer is disposed even when writing the folders or the store fails.
                _ndb.Dispose();
            }
        }

        private void WriteFolder(Folder folder)
        {
            // The folder's index names its three tables. For folder node 0x8022 (index 0x401), the
            // hierarchy, contents and associated-contents tables are 0x802D, 0x802E and 0x802F.
            uint index = folder.Nid >> 5;
            _ndb.AddNode(folder.Nid, folder.ParentNid, PC(FolderProperties(folder), out var pcSub), pcSub);
            // Each child appears as a row keyed by its node id, with the same properties as the
            // child's own property context.
            var hierarchyRows = folder.Children.Select(c => (c.Nid, FolderProperties(c))).ToList();
            _ndb.AddNode(Nid(TypeHierarchy, index), 0, TC(HierarchyColumns, hierarchyRows, out var hSub), hSub);
            _ndb.AddNode(Nid(TypeContents, index), 0, TC(ContentsColumns, folder.Rows, out var cSub), cSub);
            _ndb.AddNode(Nid(TypeAssocContents, index), 0, TC(AssocColumns, new List<(uint, IDictionary<uint, PstValue>)>(), out var aSub), aSub);

            // Recursion visits the children in creation order, depth first.
            foreach (var child in folder.Children)
                WriteFolder(child);
        }

        // ── Helpers ─────────────────────────────────────────────────────────

        /// <summary>A folder's properties: its PC, and its row in the parent's hierarchy table.</summary>
        private static IDictionary<uint, PstValue> FolderProperties(Folder folder)
        {
            // ContentCount is the number of messages added to this folder. Nothing is marked
            // unread, and ContainerClass is left out when it is null.
            var props = new Dictionary<uint, PstValue>
            {
                [TagDisplayName] = PstValue.Str(folder.Name),
                [TagContentCount] = PstValue.Int(folder.Rows.Count),
                [TagContentUnread] = PstValue.Int(0),
                [TagSubfolders] = PstValue.Bool(folder.Children.Count > 0)
            };
            if (folder.ContainerClass != null)
                props[TagContainerClass] = PstValue.Str(folder.ContainerClass);
            return props;
        }

        /// <summary>
        /// PC and TC build a property or table context. Its subnodes, numbered from 0x100, are
        /// handed back through the out list so the owning node can be added with them.
        /// </summary>
        private static List<byte[]> PC(IDictionary<uint, PstValue> props, out List<PstSubnode> subnodes)
        {
            var list = subnodes = new List<PstSubnode>();
            uint sub = 0x100;
            return PstLtp.PropertyContext(props, list, () => Nid(TypeLtp, sub++));
        }

        private static List<byte[]> TC(uint[] columns, IReadOnlyList<(uint, IDictionary<uint, PstValue>)> rows, out List<PstSubnode> subnodes)
        {
            var list = subnodes = new List<PstSubnode>();
            uint sub = 0x100;
            return PstLtp.TableContext(columns, rows, list, () => Nid(TypeLtp, sub++));
        }

        /// <summary>
        /// Example: Nid(TypeHierarchy, 0x401) is 0x401 &lt;&lt; 5 | 0x0D, which is 0x802D.
        /// </summary>
        private static uint Nid(int type, uint index) => (index << 5) | (uint)type;

        /// <summary>A PST entry ID ([MS-PST] 2.4.3.2): flags, the store's UID, the NID.</summary>
        private byte[] EntryId(uint nid)
        {
            // The entry ID is 24 bytes: four zero flag bytes, the 16-byte store UID at offset 4,
            // and the node id at offset 20 in the machine's byte order.
            var id = new byte[24];
            Buffer.BlockCopy(_storeUid, 0, id, 4, 16);
            BitConverter.TryWriteBytes(id.AsSpan(20), nid);
            return id;
        }

        /// <summary>A one-off entry ID ([MS-OXCDATA] 2.2.5.1) for an SMTP recipient, Unicode strings.</summary>
        private static byte[] OneOffEntryId(string displayName, string address)
        {
            // Four zero flag bytes, then two fixed byte sequences, then the display name, "SMTP"
            // and the address. Each string is written as UTF-16LE with a terminating null, and a
            // null string becomes empty.
            var id = new List<byte>(new byte[4]);
            id.AddRange(new byte[] { 0x81, 0x2B, 0x1F, 0xA4, 0xBE, 0xA3, 0x10, 0x19, 0x9D, 0x6E, 0x00, 0xDD, 0x01, 0x0F, 0x54, 0x02 });
            id.AddRange(new byte[] { 0x00, 0x00, 0x01, 0x80 });
            foreach (string s in new[] { displayName, "SMTP", address })
                id.AddRange(Encoding.Unicode.GetBytes((s ?? string.Empty) + "\0"));
            return id.ToArray();
        }

        /// <summary>
        /// Falls back to the address when the mailbox has no name.
        /// </summary>
        private static string DisplayOf(MailboxAddress m) => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name;

        private static string HeadersOf(MimeMessage mime)
        {
            // The headers are serialised as MimeKit writes them and read back as UTF-8.
            using var ms = new MemoryStream();
            mime.Headers.WriteTo(ms);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    /// <summary>Exports a planned mailbox into one Mailbox.pst under the plan's export root.</summary>
    public static class PstMailboxExportService
    {
        /// <summary>
        /// Writes every planned email into one Mailbox.pst, folder by folder. readEml supplies the
        /// bytes. A null result skips the email, and an email that AddEml rejects is logged and
        /// skipped.
        /// </summary>
        public static void ExportMailbox(
            ExportMailboxPlan plan,
            ExportOptions options,
            Func<string, byte[]> readEml,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            Directory.CreateDirectory(plan.ExportRoot);
            int done = 0;
            // The using ends in Dispose, which writes the folders and finishes the file even when
            // cancellation or an exception ends the loop early.
            using (var writer = PstExportWriter.Open(Path.Combine(plan.ExportRoot, "Mailbox.pst")))
            {
                foreach (var folder in plan.Folders)
                {
                    string folderId = writer.GetOrCreateFolder(folder.DisplayName);
                    foreach (var email in folder.Emails)
                    {
                        // Cancellation is checked before each email and surfaces as an
                        // OperationCanceledException.
                        token.ThrowIfCancellationRequested();
                        var eml = readEml(email.EmlPath);
                        if (eml != null)
                        {
                            try { writer.AddEml(folderId, eml); }
                            catch (Exception ex) { AppLogger.Warning("PST export skipped " + Path.GetFileName(email.EmlPath) + ".", ex); }
                        }
                        // Skipped emails still count, so FilesDone reaches TotalEmails. The
                        // percent uses integer division, so 3 of 7 gives 42; an empty plan reports
                        // 100.
                        done++;
                        progress?.Report(new ExportProgressInfo
                        {
                            FilesDone = done,
                            TotalFiles = plan.TotalEmails,
                            PercentComplete = plan.TotalEmails > 0 ? done * 100 / plan.TotalEmails : 100,
                            StatusMessage = "PST: " + folder.DisplayName + " — " + email.FileBaseName
                        });
                    }
                }
            }
        }
    }
}
