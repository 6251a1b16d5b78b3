/*
 * Writes a Unicode PST's node database in one forward pass. AddNode writes a node's data blocks
 * and subnode tree at once and records their BIDs. Finish then builds the node and block B-tree
 * pages from those records, writes the allocation map pages and writes the header at offset 0
 * last. All space comes from Allocate, which advances one cursor and sets bits in in-memory AMaps,
 * so maps written after the B-tree pages also cover those pages. Block BIDs and page BIDs come
 * from separate counters. Call AddNode for each node, then Finish once, then Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GmailBackupTool.Core.Export.Pst
{
    /// <summary>
    /// The node database layer of a Unicode PST ([MS-PST] 2.2): blocks with their trailers and
    /// CRCs, data trees (XBLOCK/XXBLOCK), subnode trees (SLBLOCK/SIBLOCK), the node and block
    /// B-trees, the allocation maps and the header. Space is allocated front to back.
    /// </summary>
    internal sealed class PstNdbWriter : IDisposable
    {
        /// <summary>
        /// This is an 8192-byte block less its 16-byte trailer.
        /// </summary>
        public const int MaxBlockData = 8176;
        private const int BlockTrailerSize = 16;
        private const int PageSize = 512;
        /// <summary>
        /// Allocation begins here; below it only the header at offset 0 is written.
        /// </summary>
        private const long FirstAMap = 0x4400;
        /// <summary>
        /// Each AMap covers 496 bytes × 8 bits × 64 bytes = 253952 bytes, starting at its own
        /// offset.
        /// </summary>
        private const long AMapRange = 496 * 8 * 64;
        private const byte PtypeBbt = 0x80, PtypeNbt = 0x81, PtypeFMap = 0x82, PtypePMap = 0x83, PtypeAMap = 0x84, PtypeFPMap = 0x85;

        private readonly FileStream _file;
        /// <summary>
        /// One entry per written block, with Cb as the unpadded data length; Finish turns these
        /// into BBT entries.
        /// </summary>
        private readonly List<(ulong Bid, long Ib, ushort Cb)> _blocks = new();
        /// <summary>
        /// One entry per AddNode call; Finish turns these into NBT entries.
        /// </summary>
        private readonly List<(uint Nid, ulong BidData, ulong BidSub, uint NidParent)> _nodes = new();
        /// <summary>
        /// One 496-byte bitmap per AMap range; a set bit marks a 64-byte unit in use, most
        /// significant bit first.
        /// </summary>
        private readonly List<byte[]> _amaps = new();
        /// <summary>
        /// The cursor only moves forward, so space is never reused.
        /// </summary>
        private long _cursor = FirstAMap;
        /// <summary>
        /// A block BID is this counter shifted left by 2, with bit 1 set for internal blocks; page
        /// BIDs count 1, 2, 3 and so on.
        /// </summary>
        private ulong _nextBlock = 1;
        private ulong _nextPage = 1;

        public PstNdbWriter(string path)
        {
            // FileMode.Create replaces any existing file.
            _file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>Top-level NIDs in use, by type (for the header's rgnid counters).</summary>
        public IEnumerable<uint> NodeIds => _nodes.Select(n => n.Nid);

        // ── Nodes ────────────────────────────────────────────────────────────

        public void AddNode(uint nid, uint nidParent, IReadOnlyList<byte[]> dataBlocks, IReadOnlyList<PstSubnode> subnodes)
        {
            // Blocks are written immediately; only the NBT entry waits for Finish.
            ulong bidData = WriteData(dataBlocks);
            ulong bidSub = WriteSubnodes(subnodes);
            _nodes.Add((nid, bidData, bidSub, nidParent));
        }

        /// <summary>Writes a node's data (one block, or a tree of them) and returns its BID.</summary>
        private ulong WriteData(IReadOnlyList<byte[]> blocks)
        {
            if (blocks == null || blocks.Count == 0)
                return 0;
            // Leaf data blocks keep bit 1 clear, while XBLOCKs, XXBLOCKs and subnode blocks set
            // it.
            var bids = blocks.Select(b => WriteBlock(b, internalBlock: false)).ToList();
            if (bids.Count == 1)
                return bids[0];

            uint total = (uint)blocks.Sum(b => b.Length);
            // An XBLOCK holds 8168 / 8 = 1021 BIDs. For 1500 blocks, that gives XBLOCKs of 1021
            // and 479 under one XXBLOCK; more than 1021 XBLOCKs throws.
            const int perX = (MaxBlockData - 8) / 8;
            var xbids = new List<ulong>();
            for (int i = 0; i < bids.Count; i += perX)
            {
                var slice = bids.Skip(i).Take(perX).ToList();
                // Each XBLOCK's total counts only its slice, while the XXBLOCK gets the full size.
                uint sliceBytes = (uint)blocks.Skip(i).Take(perX).Sum(b => b.Length);
                xbids.Add(WriteBlock(TreeBlock(0x01, 1, slice, sliceBytes), internalBlock: true));
            }
            if (xbids.Count == 1)
                return xbids[0];
            if (xbids.Count > perX)
                throw new InvalidOperationException("Value too large for a PST data tree.");
            return WriteBlock(TreeBlock(0x01, 2, xbids, total), internalBlock: true);
        }

        private static byte[] TreeBlock(byte type, byte level, List<ulong> bids, uint total)
        {
            // The 8-byte header holds the type, level, entry count and total byte count, followed
            // by the BIDs.
            var b = new byte[8 + 8 * bids.Count];
            b[0] = type;
            b[1] = level;
            BitConverter.TryWriteBytes(b.AsSpan(2), (ushort)bids.Count);
            BitConverter.TryWriteBytes(b.AsSpan(4), total);
            for (int i = 0; i < bids.Count; i++)
                BitConverter.TryWriteBytes(b.AsSpan(8 + 8 * i), bids[i]);
            return b;
        }

        /// <summary>Writes a subnode tree (SLBLOCK, or SIBLOCK over SLBLOCKs) and returns its BID.</summary>
        private ulong WriteSubnodes(IReadOnlyList<PstSubnode> subnodes)
        {
            if (subnodes == null || subnodes.Count == 0)
                return 0;
            // Entries are sorted by NID. Each subnode's data and nested subnodes are written
            // first, depth first, so their BIDs exist for its entry.
            var entries = subnodes.OrderBy(s => s.Nid)
                .Select(s => (s.Nid, Data: WriteData(s.DataBlocks), Sub: WriteSubnodes(s.Subnodes)))
                .ToList();

            // An SLBLOCK holds 8168 / 24 = 340 entries.
            const int perSl = (MaxBlockData - 8) / 24;
            var leaves = new List<(uint FirstNid, ulong Bid)>();
            for (int i = 0; i < entries.Count; i += perSl)
            {
                var slice = entries.Skip(i).Take(perSl).ToList();
                // Byte 1 (level) stays 0. Each entry holds the NID widened to 8 bytes, the data
                // BID and the nested subnode BID, which is 0 when none.
                var b = new byte[8 + 24 * slice.Count];
                b[0] = 0x02;
                BitConverter.TryWriteBytes(b.AsSpan(2), (ushort)slice.Count);
                for (int j = 0; j < slice.Count; j++)
                {
                    BitConverter.TryWriteBytes(b.AsSpan(8 + 24 * j), (ulong)slice[j].Nid);
                    BitConverter.TryWriteBytes(b.AsSpan(16 + 24 * j), slice[j].Data);
                    BitConverter.TryWriteBytes(b.AsSpan(24 + 24 * j), slice[j].Sub);
                }
                leaves.Add((slice[0].Nid, WriteBlock(b, internalBlock: true)));
            }
            if (leaves.Count == 1)
                return leaves[0].Bid;

            // A level-1 SIBLOCK holds each leaf's first NID and BID in 16 bytes and fits 510
            // leaves; more makes it exceed 8176 bytes, and WriteBlock throws.
            var si = new byte[8 + 16 * leaves.Count];
            si[0] = 0x02;
            si[1] = 1;
            BitConverter.TryWriteBytes(si.AsSpan(2), (ushort)leaves.Count);
            for (int j = 0; j < leaves.Count; j++)
            {
                BitConverter.TryWriteBytes(si.AsSpan(8 + 16 * j), (ulong)leaves[j].FirstNid);
                BitConverter.TryWriteBytes(si.AsSpan(16 + 16 * j), leaves[j].Bid);
            }
            return WriteBlock(si, internalBlock: true);
        }

        /// <summary>Writes one block: data, padding, BLOCKTRAILER (cb, wSig, CRC, BID).</summary>
        private ulong WriteBlock(byte[] data, bool internalBlock)
        {
            if (data.Length > MaxBlockData)
                throw new ArgumentException("Block data exceeds 8176 bytes.");
            // The third block, if internal, gets (3 << 2) | 2 = 14.
            ulong bid = (_nextBlock++ << 2) | (internalBlock ? 2UL : 0UL);
            // Data plus trailer is rounded up to 64 bytes: 100 data bytes take 128, with the
            // trailer at 112.
            int size = (data.Length + BlockTrailerSize + 63) / 64 * 64;
            long ib = Allocate(size, 64);

            var block = new byte[size];
            Buffer.BlockCopy(data, 0, block, 0, data.Length);
            int t = size - BlockTrailerSize;
            BitConverter.TryWriteBytes(block.AsSpan(t), (ushort)data.Length);
            BitConverter.TryWriteBytes(block.AsSpan(t + 2), ComputeSig(ib, bid));
            // The CRC covers only the data, not the zero padding.
            BitConverter.TryWriteBytes(block.AsSpan(t + 4), Crc(data, 0, data.Length));
            BitConverter.TryWriteBytes(block.AsSpan(t + 8), bid);
            WriteAt(ib, block);
            _blocks.Add((bid, ib, (ushort)data.Length));
            return bid;
        }

        // ── Finish: B-trees, maps, header ──────────────────────────────────────

        public void Finish(IReadOnlyDictionary<int, uint> nextNidIndexByType)
        {
            // Each NBT entry holds the NID widened to 8 bytes, the data BID, the subnode BID, the
            // parent NID and 4 zero bytes, sorted by NID.
            var nbtEntries = _nodes.OrderBy(n => n.Nid).Select(n =>
            {
                var e = new byte[32];
                BitConverter.TryWriteBytes(e.AsSpan(0), (ulong)n.Nid);
                BitConverter.TryWriteBytes(e.AsSpan(8), n.BidData);
                BitConverter.TryWriteBytes(e.AsSpan(16), n.BidSub);
                BitConverter.TryWriteBytes(e.AsSpan(24), n.NidParent);
                return ((ulong)n.Nid, e);
            }).ToList();

            // The BBT's own pages are not blocks, so the block list is complete here.
            var bbtEntries = _blocks.OrderBy(b => b.Bid).Select(b =>
            {
                var e = new byte[24];
                BitConverter.TryWriteBytes(e.AsSpan(0), b.Bid);
                BitConverter.TryWriteBytes(e.AsSpan(8), b.Ib);
                BitConverter.TryWriteBytes(e.AsSpan(16), b.Cb);
                // The data length goes at 16 and a reference count of 2 at 18, with the last 4
                // bytes left zero.
                BitConverter.TryWriteBytes(e.AsSpan(18), (ushort)2);
                return (b.Bid, e);
            }).ToList();

            // Both trees allocate pages here, before the AMaps are written, so the maps include
            // them.
            var nbtRoot = WriteBTree(nbtEntries, 32, PtypeNbt);
            var bbtRoot = WriteBTree(bbtEntries, 24, PtypeBbt);

            // The file ends where the last AMap range ends, even if part of it is unused;
            // SetLength pads it.
            long eof = FirstAMap + _amaps.Count * AMapRange;
            long freeBytes = 0;
            for (int r = 0; r < _amaps.Count; r++)
            {
                long start = FirstAMap + r * AMapRange;
                // Each zero bit counts as 64 free bytes.
                freeBytes += _amaps[r].Sum(b => 8 - System.Numerics.BitOperations.PopCount(b)) * 64L;
                // Map pages use their offset as BID and carry no signature. They fill exactly the
                // slots EnsureAMap reserved at the range start: AMap first, then PMap, then FMap,
                // with FPMap in the last reserved slot.
                WritePage(start, _amaps[r], PtypeAMap, (ulong)start, sig: false);
                if (r % 8 == 0)
                    WritePage(start + PageSize, Enumerable.Repeat((byte)0xFF, 496).ToArray(), PtypePMap, (ulong)(start + PageSize), sig: false);
                if (r >= 128 && (r - 128) % 496 == 0)
                    WritePage(start + 2 * PageSize, new byte[496], PtypeFMap, (ulong)(start + 2 * PageSize), sig: false);
                if (r >= 8192 && (r - 8192) % 31744 == 0)
                    WritePage(start + (MapPagesIn(r) - 1) * PageSize, new byte[496], PtypeFPMap, (ulong)(start + (MapPagesIn(r) - 1) * PageSize), sig: false);
            }
            _file.SetLength(eof);

            var h = new byte[564];
            "!BDN"u8.CopyTo(h);
            BitConverter.TryWriteBytes(h.AsSpan(8), (ushort)0x4D53);   // wMagicClient "SM"
            BitConverter.TryWriteBytes(h.AsSpan(10), (ushort)23);      // wVer: Unicode
            BitConverter.TryWriteBytes(h.AsSpan(12), (ushort)19);      // wVerClient
            h[14] = 1;                                                 // bPlatformCreate
            h[15] = 1;                                                 // bPlatformAccess
            BitConverter.TryWriteBytes(h.AsSpan(32), _nextPage);       // bidNextP
            BitConverter.TryWriteBytes(h.AsSpan(40), 1u);              // dwUnique
            // Each of the 32 NID types gets the caller's next index, raised to at least 0x400;
            // absent types get 0x400.
            for (int type = 0; type < 32; type++)
                BitConverter.TryWriteBytes(h.AsSpan(44 + 4 * type),
                    nextNidIndexByType.TryGetValue(type, out uint next) ? Math.Max(next, 0x400u) : 0x400u);
            BitConverter.TryWriteBytes(h.AsSpan(184), eof);            // ROOT.ibFileEof
            // At least one AMap exists, because WriteBTree always writes a page.
            BitConverter.TryWriteBytes(h.AsSpan(192), FirstAMap + (_amaps.Count - 1) * AMapRange); // ibAMapLast
            BitConverter.TryWriteBytes(h.AsSpan(200), freeBytes);      // cbAMapFree
            BitConverter.TryWriteBytes(h.AsSpan(216), nbtRoot.Bid);    // BREFNBT
            BitConverter.TryWriteBytes(h.AsSpan(224), nbtRoot.Ib);
            BitConverter.TryWriteBytes(h.AsSpan(232), bbtRoot.Bid);    // BREFBBT
            BitConverter.TryWriteBytes(h.AsSpan(240), bbtRoot.Ib);
            h[248] = 0x02;                                             // fAMapValid: VALID_AMAP2
            h.AsSpan(256, 256).Fill(0xFF);                             // rgbFM, rgbFP (deprecated)
            h[512] = 0x80;                                             // bSentinel
            h[513] = 0x00;                                             // bCryptMethod: none
            BitConverter.TryWriteBytes(h.AsSpan(516), _nextBlock << 2); // bidNextB
            // Both CRCs start at offset 8 and are computed after every other field is set.
            BitConverter.TryWriteBytes(h.AsSpan(4), Crc(h, 8, 471));   // dwCRCPartial
            BitConverter.TryWriteBytes(h.AsSpan(524), Crc(h, 8, 516)); // dwCRCFull
            WriteAt(0, h);
            _file.Flush();
        }

        /// <summary>Writes the leaf pages and the index pages above them; returns the root's BREF.</summary>
        private (ulong Bid, long Ib) WriteBTree(List<(ulong Key, byte[] Entry)> entries, int cbEnt, byte ptype)
        {
            var level = new List<(ulong Key, ulong Bid, long Ib)>();
            // Leaf pages hold 488 / cbEnt entries: 15 for the NBT and 20 for the BBT.
            int perLeaf = 488 / cbEnt;
            // The i == 0 test writes one empty leaf page, with key 0, when there are no entries.
            for (int i = 0; i == 0 || i < entries.Count; i += perLeaf)
            {
                var slice = entries.Skip(i).Take(perLeaf).ToList();
                var page = WriteBTreePage(slice.Select(e => e.Entry).ToList(), cbEnt, (byte)perLeaf, 0, ptype);
                level.Add((slice.Count > 0 ? slice[0].Key : 0, page.Bid, page.Ib));
            }

            for (byte depth = 1; level.Count > 1; depth++)
            {
                var upper = new List<(ulong Key, ulong Bid, long Ib)>();
                // Index pages hold 20 entries of key, BID and offset, and levels are added until
                // one page remains. For 50 NBT entries, four leaves (15, 15, 15, 5) sit under one
                // level-1 root.
                for (int i = 0; i < level.Count; i += 20)
                {
                    var slice = level.Skip(i).Take(20).ToList();
                    var rows = slice.Select(c =>
                    {
                        var e = new byte[24];
                        BitConverter.TryWriteBytes(e.AsSpan(0), c.Key);
                        BitConverter.TryWriteBytes(e.AsSpan(8), c.Bid);
                        BitConverter.TryWriteBytes(e.AsSpan(16), c.Ib);
                        return e;
                    }).ToList();
                    var page = WriteBTreePage(rows, 24, 20, depth, ptype);
                    upper.Add((slice[0].Key, page.Bid, page.Ib));
                }
                level = upper;
            }
            return (level[0].Bid, level[0].Ib);
        }

        private (ulong Bid, long Ib) WriteBTreePage(List<byte[]> rows, int cbEnt, byte cEntMax, byte cLevel, byte ptype)
        {
            // Entries start at 0; bytes 488–491 hold the count, maximum count, entry size and
            // level.
            var data = new byte[496];
            for (int i = 0; i < rows.Count; i++)
                Buffer.BlockCopy(rows[i], 0, data, i * cbEnt, cbEnt);
            data[488] = (byte)rows.Count;
            data[489] = cEntMax;
            data[490] = (byte)cbEnt;
            data[491] = cLevel;
            // Pages are 512-aligned and take BIDs from the page counter, separate from block BIDs.
            long ib = Allocate(PageSize, PageSize);
            ulong bid = _nextPage++;
            WritePage(ib, data, ptype, bid, sig: true);
            return (bid, ib);
        }

        private void WritePage(long ib, byte[] data, byte ptype, ulong bid, bool sig)
        {
            var page = new byte[PageSize];
            Buffer.BlockCopy(data, 0, page, 0, data.Length);
            // The trailer holds the page type twice, the signature, the CRC of the first 496 bytes
            // and the BID.
            page[496] = ptype;
            page[497] = ptype;
            BitConverter.TryWriteBytes(page.AsSpan(498), sig ? ComputeSig(ib, bid) : (ushort)0);
            BitConverter.TryWriteBytes(page.AsSpan(500), Crc(page, 0, 496));
            BitConverter.TryWriteBytes(page.AsSpan(504), bid);
            WriteAt(ib, page);
        }

        // ── Space ────────────────────────────────────────────────────────────

        /// <summary>Reserves space that keeps clear of the map pages and does not cross an AMap's range.</summary>
        private long Allocate(int size, int alignment)
        {
            // The position is moved past the map pages at a range's start and on to the next range
            // when the request would cross the range's end. The first 128-byte block lands at
            // 0x4800, after the AMap and PMap, and marks units 16 and 17 (byte 2, masks 0x80 and
            // 0x40).
            long pos = (_cursor + alignment - 1) / alignment * alignment;
            while (true)
            {
                long range = (pos - FirstAMap) / AMapRange;
                long start = FirstAMap + range * AMapRange;
                EnsureAMap((int)range);
                long firstFree = start + MapPagesIn(range) * PageSize;
                if (pos < firstFree)
                    pos = firstFree;
                if (pos + size <= start + AMapRange)
                    break;
                pos = start + AMapRange;
            }

            long r0 = (pos - FirstAMap) / AMapRange;
            long offset = pos - (FirstAMap + r0 * AMapRange);
            // A partial final unit is marked whole.
            for (long unit = offset / 64; unit < (offset + size + 63) / 64; unit++)
                _amaps[(int)r0][unit / 8] |= (byte)(0x80 >> (int)(unit % 8));
            _cursor = pos + size;
            return pos;
        }

        /// <summary>
        /// Range 0 reserves 2 pages (AMap, PMap), range 1 reserves 1 and range 128 reserves 3
        /// (AMap, PMap, FMap).
        /// </summary>
        private static int MapPagesIn(long range) =>
            1 + (range % 8 == 0 ? 1 : 0) +
            (range >= 128 && (range - 128) % 496 == 0 ? 1 : 0) +
            (range >= 8192 && (range - 8192) % 31744 == 0 ? 1 : 0);

        /// <summary>
        /// Maps are added for every range up to the given one. Each new map has its map pages'
        /// units (8 per 512-byte page) pre-set, so those pages count as used.
        /// </summary>
        private void EnsureAMap(int range)
        {
            while (_amaps.Count <= range)
            {
                var bits = new byte[496];
                int pages = MapPagesIn(_amaps.Count);
                for (int unit = 0; unit < pages * 8; unit++)
                    bits[unit / 8] |= (byte)(0x80 >> (unit % 8));
                _amaps.Add(bits);
            }
        }

        private void WriteAt(long ib, byte[] data)
        {
            _file.Seek(ib, SeekOrigin.Begin);
            _file.Write(data, 0, data.Length);
        }

        // ── Checksums ────────────────────────────────────────────────────────

        private static ushort ComputeSig(long ib, ulong bid)
        {
            // The XOR is folded to 16 bits; ib 0x4800 with bid 4 gives 0x4804.
            ulong v = (ulong)ib ^ bid;
            return (ushort)((ushort)(v >> 16) ^ (ushort)v);
        }

        /// <summary>
        /// The table has one entry per byte value for the reflected polynomial 0xEDB88320, and Crc
        /// consumes one byte per lookup.
        /// </summary>
        private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        /// <summary>[MS-PST] 5.3: CRC-32 (reflected 0x04C11DB7) starting from 0, without final inversion.</summary>
        private static uint Crc(byte[] data, int offset, int count)
        {
            uint crc = 0;
            for (int i = offset; i < offset + count; i++)
                crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        /// <summary>
        /// Dispose only closes the file and does not call Finish.
        /// </summary>
        public void Dispose() => _file.Dispose();
    }

    /// <summary>A subnode: its data blocks and its own subnodes.</summary>
    internal sealed class PstSubnode
    {
        /// <summary>
        /// The NID keys this subnode's entry in its parent's SLBLOCK; DataBlocks of up to 8176
        /// bytes each go through WriteData, and Subnodes nest recursively.
        /// </summary>
        public uint Nid { get; set; }
        public List<byte[]> DataBlocks { get; set; } = new();
        public List<PstSubnode> Subnodes { get; set; } = new();
    }
}
