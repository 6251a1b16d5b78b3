/*
 * Encodes property values and lays them out as a PST's heap-on-node structures. PstValue turns
 * each value into the bytes the file stores. PstHeap packs items into heap blocks and builds BTHs
 * over sorted records. PstLtp uses both to build property contexts and table contexts. Each
 * context gets its own heap. Values too large for one heap item are split into data blocks and
 * appended to the caller's subnode list, under a NID taken from the caller's delegate. Each
 * builder returns the node's data blocks, and the first block records the HID of the BTH header or
 * TCINFO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GmailBackupTool.Core.Export.Pst
{
    /// <summary>MAPI property types used by the export ([MS-OXCDATA] 2.11.1).</summary>
    internal enum PstType : ushort
    {
        /// <summary>
        /// Values are the low 16 bits of a property tag; PropertyContext writes them as the
        /// record's type and TableContext picks cell widths from them.
        /// </summary>
        Int32 = 0x0003,
        Boolean = 0x000B,
        Time = 0x0040,
        String = 0x001F,
        Binary = 0x0102
    }

    /// <summary>A property value, encoded as the PST stores it.</summary>
    internal readonly struct PstValue
    {
        public PstValue(PstType type, byte[] bytes) { Type = type; Bytes = bytes; }
        public PstType Type { get; }
        public byte[] Bytes { get; }

        /// <summary>
        /// Int gives 4 bytes and Bool a single byte of 0 or 1; Str is UTF-16LE without a
        /// terminator, and a null string or array becomes empty.
        /// </summary>
        public static PstValue Int(int v) => new PstValue(PstType.Int32, BitConverter.GetBytes(v));
        public static PstValue Bool(bool v) => new PstValue(PstType.Boolean, new[] { (byte)(v ? 1 : 0) });
        /// <summary>
        /// A DateTime of Unspecified kind is taken as UTC without conversion, while Local values
        /// are converted by ToFileTimeUtc. The 8 bytes count 100 ns intervals since 1601, and
        /// earlier dates make ToFileTimeUtc throw.
        /// </summary>
        public static PstValue Time(DateTime utc) => new PstValue(PstType.Time, BitConverter.GetBytes(
            (utc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : utc).ToFileTimeUtc()));
        public static PstValue Str(string v) => new PstValue(PstType.String, Encoding.Unicode.GetBytes(v ?? string.Empty));
        public static PstValue Bin(byte[] v) => new PstValue(PstType.Binary, v ?? Array.Empty<byte>());

        /// <summary>
        /// Variable values are referenced by an HNID (heap item or subnode); fixed values sit
        /// inline or, when longer than 4 bytes, in a heap item.
        /// </summary>
        public bool IsVariable => Type == PstType.String || Type == PstType.Binary;
    }

    /// <summary>
    /// A heap-on-node ([MS-PST] 2.3.1) being built: items of at most 3580 bytes packed into
    /// blocks of at most 8176 bytes, addressed by HIDs; values too large for the heap become
    /// subnodes of the node.
    /// </summary>
    internal sealed class PstHeap
    {
        public const int MaxItem = 3580;
        /// <summary>
        /// Items of each heap block in allocation order; the list starts with one empty block, so
        /// Allocate can always read the last block.
        /// </summary>
        private readonly List<List<byte[]>> _blocks = new() { new List<byte[]>() };
        private readonly List<PstSubnode> _subnodes;
        private readonly Func<uint> _newSubnodeNid;

        public PstHeap(List<PstSubnode> subnodes, Func<uint> newSubnodeNid)
        {
            _subnodes = subnodes;
            _newSubnodeNid = newSubnodeNid;
        }

        /// <summary>
        /// Block 0 carries the 12-byte heap header, blocks 8, 136, 264 and so on carry a 66-byte
        /// header, and all other blocks carry a 2-byte header.
        /// </summary>
        private static int HeaderSize(int blockIndex) => blockIndex == 0 ? 12 : blockIndex % 128 == 8 ? 66 : 2;

        public uint Allocate(byte[] item)
        {
            if (item.Length > MaxItem)
                throw new ArgumentException("Heap items are at most 3580 bytes.");
            int index = _blocks.Count - 1;
            var block = _blocks[index];
            // This is the block's size after adding the item, not counting the item itself. It
            // covers the header, the existing items, the 4-byte page-map head with count+2 offsets
            // (one per item including the new one, plus the end offset) and 1 byte for rounding
            // ibHnpm up to even.
            int used = HeaderSize(index) + block.Sum(b => b.Length) + 4 + 2 * (block.Count + 2) + 1;
            // The 2047-item cap matches the 11-bit item index inside a HID.
            if (used + item.Length > PstNdbWriter.MaxBlockData || block.Count >= 2047)
            {
                block = new List<byte[]>();
                _blocks.Add(block);
                index++;
            }
            block.Add(item);
            // The block index sits in bits 16 and up, and the 1-based item index in bits 5–15. The
            // first item of block 0 is 0x20, and the second item of block 1 is 0x10040.
            return (uint)((index << 16) | (block.Count << 5));
        }

        /// <summary>A variable-size value: in the heap when it fits, else as a subnode (HNID).</summary>
        public uint Store(byte[] value)
        {
            if (value.Length <= MaxItem)
                return Allocate(value);
            // The new NID serves as the HNID. The value is cut into 8176-byte blocks, so 10000
            // bytes become blocks of 8176 and 1824.
            uint nid = _newSubnodeNid();
            _subnodes.Add(new PstSubnode { Nid = nid, DataBlocks = Split(value) });
            return nid;
        }

        public static List<byte[]> Split(byte[] value)
        {
            var blocks = new List<byte[]>();
            // An empty array yields an empty list; Store only reaches Split with values over 3580
            // bytes.
            for (int i = 0; i < value.Length; i += PstNdbWriter.MaxBlockData)
                blocks.Add(value.AsSpan(i, Math.Min(PstNdbWriter.MaxBlockData, value.Length - i)).ToArray());
            return blocks;
        }

        /// <summary>The heap's blocks: header, items, HNPAGEMAP.</summary>
        public List<byte[]> Build(byte clientSig, uint hidUserRoot)
        {
            var result = new List<byte[]>();
            for (int bi = 0; bi < _blocks.Count; bi++)
            {
                var items = _blocks[bi];
                int header = HeaderSize(bi);
                int itemsEnd = header + items.Sum(i => i.Length);
                // The page map starts at the first even offset after the last item.
                int ibHnpm = (itemsEnd + 1) & ~1;
                var b = new byte[ibHnpm + 4 + 2 * (items.Count + 1)];
                BitConverter.TryWriteBytes(b.AsSpan(0), (ushort)ibHnpm);
                // Only block 0 gets ibHnpm plus signature 0xEC, the client signature and the user
                // root HID; other header bytes stay zero.
                if (bi == 0)
                {
                    b[2] = 0xEC;
                    b[3] = clientSig;
                    BitConverter.TryWriteBytes(b.AsSpan(4), hidUserRoot);
                }
                int pos = header;
                // The page map holds cAlloc, a zero cFree and count+1 offsets, the last marking
                // the end of item data. With items of 8 and 6 bytes in block 0, the offsets are
                // 12, 20 and 26, ibHnpm is 26 and the block is 36 bytes.
                BitConverter.TryWriteBytes(b.AsSpan(ibHnpm), (ushort)items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    BitConverter.TryWriteBytes(b.AsSpan(ibHnpm + 4 + 2 * i), (ushort)pos);
                    Buffer.BlockCopy(items[i], 0, b, pos, items[i].Length);
                    pos += items[i].Length;
                }
                BitConverter.TryWriteBytes(b.AsSpan(ibHnpm + 4 + 2 * items.Count), (ushort)pos);
                result.Add(b);
            }
            return result;
        }

        /// <summary>A BTH ([MS-PST] 2.3.2) over sorted records; returns the HID of its header.</summary>
        public uint BuildBTree(List<byte[]> sortedRecords, byte cbKey, byte cbEnt)
        {
            // A root of 0 with 0 levels stands for an empty tree.
            uint root = 0;
            byte levels = 0;
            if (sortedRecords.Count > 0)
            {
                var level = sortedRecords;
                int recSize = cbKey + cbEnt;
                while (true)
                {
                    // This many records fit one heap item; 8-byte property records give 447.
                    int per = MaxItem / recSize;
                    var parents = new List<byte[]>();
                    for (int i = 0; i < level.Count; i += per)
                    {
                        var slice = level.Skip(i).Take(per).ToList();
                        // Records must arrive sorted, since each parent's key is copied from the
                        // first record of its slice.
                        uint hid = Allocate(slice.SelectMany(r => r).ToArray());
                        var index = new byte[cbKey + 4];
                        Buffer.BlockCopy(slice[0], 0, index, 0, cbKey);
                        BitConverter.TryWriteBytes(index.AsSpan(cbKey), hid);
                        parents.Add(index);
                        root = hid;
                    }
                    // The loop stops once a level fits one item, whose HID is the root. Take 500
                    // property records: the leaves are items of 447 and 53, their two 6-byte
                    // parents fit one item, and so levels is 1.
                    if (parents.Count == 1)
                        break;
                    level = parents;
                    recSize = cbKey + 4;
                    levels++;
                }
            }
            // The header (0xB5, key size, entry size, index levels, root HID) is allocated after
            // all records.
            var header = new byte[8];
            header[0] = 0xB5;
            header[1] = cbKey;
            header[2] = cbEnt;
            header[3] = levels;
            BitConverter.TryWriteBytes(header.AsSpan(4), root);
            return Allocate(header);
        }
    }

    /// <summary>Builds property contexts and table contexts as node data.</summary>
    internal static class PstLtp
    {
        /// <summary>A property context ([MS-PST] 2.3.3) holding the given properties.</summary>
        public static List<byte[]> PropertyContext(IDictionary<uint, PstValue> props, List<PstSubnode> subnodes, Func<uint> newSubnodeNid)
        {
            var heap = new PstHeap(subnodes, newSubnodeNid);
            var records = new List<byte[]>();
            // Records are ordered by property ID, the high half of the tag, which is the BTH key.
            foreach (var p in props.OrderBy(p => p.Key >> 16))
            {
                var v = p.Value;
                uint hnid;
                if (v.IsVariable)
                    hnid = heap.Store(v.Bytes);
                else if (v.Bytes.Length > 4)
                    hnid = heap.Allocate(v.Bytes);
                else
                {
                    // Values of up to 4 bytes are zero-padded into the HNID field itself, so Bool
                    // true stores 0x00000001.
                    var inline = new byte[4];
                    Buffer.BlockCopy(v.Bytes, 0, inline, 0, v.Bytes.Length);
                    hnid = BitConverter.ToUInt32(inline, 0);
                }
                var r = new byte[8];
                BitConverter.TryWriteBytes(r.AsSpan(0), (ushort)(p.Key >> 16));
                // The type written comes from the value, not from the tag's low half.
                BitConverter.TryWriteBytes(r.AsSpan(2), (ushort)v.Type);
                BitConverter.TryWriteBytes(r.AsSpan(4), hnid);
                records.Add(r);
            }
            // The BTH uses a 2-byte property ID key and 6 data bytes (type plus HNID), and its
            // header HID becomes the heap's user root under client signature 0xBC.
            uint bth = heap.BuildBTree(records, 2, 6);
            return heap.Build(0xBC, bth);
        }

        /// <summary>
        /// A table context ([MS-PST] 2.3.4) with the given columns (property tags, RowId and
        /// RowVer among them) and rows (RowId first). Rows go to a subnode when they do not fit
        /// one heap item, an integral number of rows per block.
        /// </summary>
        public static List<byte[]> TableContext(uint[] columns, IReadOnlyList<(uint RowId, IDictionary<uint, PstValue> Values)> rows,
            List<PstSubnode> subnodes, Func<uint> newSubnodeNid)
        {
            var heap = new PstHeap(subnodes, newSubnodeNid);
            // Columns are sorted by tag, which is the order of the column descriptors in TCINFO.
            var cols = columns.OrderBy(c => c).ToArray();
            // String and Binary cells hold a 4-byte HNID, and so do Int32 cells; Time takes 8
            // bytes and Boolean 1.
            int Size(uint tag) => (PstType)(tag & 0xFFFF) switch { PstType.Time => 8, PstType.Boolean => 1, _ => 4 };

            // PidTagLtpRowId at 0 and PidTagLtpRowVer at 4, then 8-, 4-, 2- and 1-byte cells.
            var ib = new Dictionary<uint, int>();
            int offset = 0;
            // RowId and RowVer are placed at 0 and 4 unconditionally and filtered out of the
            // 4-byte group, so each gets one offset.
            foreach (uint tag in new uint[] { 0x67F20003, 0x67F30003 }
                .Concat(cols.Where(c => Size(c) == 8))
                .Concat(cols.Where(c => Size(c) == 4 && c != 0x67F20003 && c != 0x67F30003))
                .Concat(cols.Where(c => Size(c) == 1)))
            {
                ib[tag] = offset;
                offset += Size(tag);
            }
            // end4 sums the widths of all columns of 4 or more bytes. It equals the end of the 8-
            // and 4-byte cells when RowId and RowVer are among the columns. For RowId, RowVer,
            // Time, String and Boolean: Time is at 8, String at 16, Boolean at 20, end4 is 20,
            // end1 is 21, and one bitmap byte gives rowSize 22.
            int end4 = cols.Where(c => Size(c) >= 4).Sum(Size);
            int end2 = end4;
            int end1 = end2 + cols.Where(c => Size(c) == 1).Sum(Size);
            int rowSize = end1 + (cols.Length + 7) / 8;
            // Cell-existence bits follow the row layout (RowId is bit 0).
            var bitIndex = ib.OrderBy(c => c.Value).Select((c, i) => (c.Key, i)).ToDictionary(x => x.Key, x => x.i);

            var rowBytes = new List<byte[]>();
            var rowIndex = new List<byte[]>();
            for (int r = 0; r < rows.Count; r++)
            {
                var row = new byte[rowSize];
                // A copy is taken so the caller's dictionary is untouched. RowId comes from the
                // tuple and RowVer is the 1-based row position, replacing any given values.
                var values = new Dictionary<uint, PstValue>(rows[r].Values)
                {
                    [0x67F20003] = PstValue.Int((int)rows[r].RowId),
                    [0x67F30003] = PstValue.Int(r + 1)
                };
                foreach (var v in values)
                {
                    // Values for tags outside the column layout are dropped.
                    if (!ib.TryGetValue(v.Key, out int at))
                        continue;
                    // Variable values are stored now, in row order and before the row matrix, and
                    // the cell keeps their HNID; fixed values are cut to the cell width.
                    byte[] cell = v.Value.IsVariable ? BitConverter.GetBytes(heap.Store(v.Value.Bytes)) : v.Value.Bytes;
                    Buffer.BlockCopy(cell, 0, row, at, Math.Min(cell.Length, Size(v.Key)));
                    int bit = bitIndex[v.Key];
                    // Bits fill each byte from the most significant end; bit 9 sets mask 0x40 in
                    // byte end1+1.
                    row[end1 + bit / 8] |= (byte)(0x80 >> (bit % 8));
                }
                rowBytes.Add(row);
                // The row index key is the RowId, followed by the row's 0-based position in the
                // matrix.
                var key = new byte[8];
                BitConverter.TryWriteBytes(key.AsSpan(0), rows[r].RowId);
                BitConverter.TryWriteBytes(key.AsSpan(4), r);
                rowIndex.Add(key);
            }

            uint hnidRows = 0;
            int total = rowSize * rowBytes.Count;
            // The matrix becomes one heap item when it fits 3580 bytes, otherwise a subnode; with
            // no rows, hnidRows stays 0.
            if (total > 0 && total <= PstHeap.MaxItem)
            {
                hnidRows = heap.Allocate(rowBytes.SelectMany(b => b).ToArray());
            }
            else if (total > 0)
            {
                // Only whole rows go in each block; with a rowSize of 22, each block holds 371
                // rows (8162 bytes).
                int perBlock = PstNdbWriter.MaxBlockData / rowSize;
                var blocks = new List<byte[]>();
                for (int i = 0; i < rowBytes.Count; i += perBlock)
                    blocks.Add(rowBytes.Skip(i).Take(perBlock).SelectMany(b => b).ToArray());
                hnidRows = newSubnodeNid();
                subnodes.Add(new PstSubnode { Nid = hnidRows, DataBlocks = blocks });
            }

            // The row index BTH is keyed by RowId, with 4-byte keys and 4-byte data.
            uint hidRowIndex = heap.BuildBTree(rowIndex.OrderBy(k => BitConverter.ToUInt32(k, 0)).ToList(), 4, 4);

            // TCINFO holds 0x7C, the column count, the four end offsets, the row index HID, the
            // row matrix HNID and then zeros up to 22. After that comes an 8-byte descriptor per
            // column: tag, offset, width and bit.
            var info = new byte[22 + 8 * cols.Length];
            info[0] = 0x7C;
            info[1] = (byte)cols.Length;
            BitConverter.TryWriteBytes(info.AsSpan(2), (ushort)end4);
            BitConverter.TryWriteBytes(info.AsSpan(4), (ushort)end2);
            BitConverter.TryWriteBytes(info.AsSpan(6), (ushort)end1);
            BitConverter.TryWriteBytes(info.AsSpan(8), (ushort)rowSize);
            BitConverter.TryWriteBytes(info.AsSpan(10), hidRowIndex);
            BitConverter.TryWriteBytes(info.AsSpan(14), hnidRows);
            for (int i = 0; i < cols.Length; i++)
            {
                int at = 22 + 8 * i;
                BitConverter.TryWriteBytes(info.AsSpan(at), cols[i]);
                BitConverter.TryWriteBytes(info.AsSpan(at + 4), (ushort)ib[cols[i]]);
                info[at + 6] = (byte)Size(cols[i]);
                info[at + 7] = (byte)bitIndex[cols[i]];
            }
            // TCINFO is allocated last, and its HID becomes the heap's user root.
            return heap.Build(0x7C, heap.Allocate(info));
        }
    }
}
