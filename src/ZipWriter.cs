/*
 * Writes and reads the ZIP container of .xlsx parts. ZipWriter hands out one in-memory entry at a
 * time. Disposing that entry commits it as a local header, with CRC and sizes already known,
 * followed by the data. Disposing the writer appends the central directory and end record built
 * from the committed entries. ZipReader finds the end record in the file's tail and parses the
 * central directory into Entries. Its Open reads one entry whole, inflates it and checks its size
 * and CRC. Both sides share Crc32 and 32-bit sizes and offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GmExcelIO
{
    /// <summary>
    /// Minimal streaming ZIP (PKZIP) writer for the .xlsx container: one
    /// open entry at a time, each entry's uncompressed bytes buffered in a
    /// MemoryStream and deflated on commit, so compressed data streams
    /// straight to the output while sizes and CRCs are recorded for the
    /// central directory.
    ///
    /// Entries are written as raw deflate, or stored when deflate does not
    /// shrink them. No ZIP64: workbooks must stay under 4 GB.
    /// </summary>
    internal sealed class ZipWriter : IDisposable
    {
        /// <summary>
        /// Must report Position, because each entry's offset and the directory start are read from
        /// it. The writer never closes it.
        /// </summary>
        private readonly Stream _out;
        private readonly List<Written> _entries = new List<Written>();
        /// <summary>
        /// The one entry still being filled, or null. CreateEntry commits a previous entry before
        /// opening the next.
        /// </summary>
        private EntryStream _open;
        /// <summary>
        /// Set once the directory is written. After that, CreateEntry throws and Dispose does
        /// nothing.
        /// </summary>
        private bool _done;

        // Fixed DOS timestamp: reproducible builds (no wall-clock stamps).
        private const ushort DosTime = 0;     // 00:00:00
        private const ushort DosDate = 33;    // 1980-01-01 (earliest defined)

        public ZipWriter(Stream output)
        {
            _out = output;
        }

        /// <summary>
        /// Nothing written to the returned stream reaches the output until it is disposed, or
        /// committed by the next CreateEntry or by Dispose. Duplicate names are not checked.
        /// </summary>
        public Stream CreateEntry(string name)
        {
            if (_done) throw new ObjectDisposedException("ZipWriter");
            if (_open != null) _open.Dispose(); // commit a forgotten entry
            _open = new EntryStream(this, name);
            return _open;
        }

        private void Commit(string name, MemoryStream content)
        {
            // GetBuffer returns the internal array, which can be longer than the content, so only
            // the first Length bytes are hashed and compressed.
            byte[] data = content.GetBuffer();
            int len = (int)content.Length;
            uint crc = Crc32.Compute(data, 0, len);

            // Compress (raw deflate); fall back to stored if it grows.
            byte[] comp;
            using (MemoryStream packed = new MemoryStream())
            {
                // The final deflate block is written when the DeflateStream is disposed. leaveOpen
                // keeps packed open so ToArray sees complete output.
                using (DeflateStream ds = new DeflateStream(
                    packed, CompressionMode.Compress, true))
                {
                    ds.Write(data, 0, len);
                }
                comp = packed.ToArray();
            }
            ushort method = 8; // deflate
            // Data that deflate can't shrink is stored verbatim with method 0 and equal sizes. An
            // empty entry always takes this branch, because any deflate output is at least 0 bytes
            // long.
            if (comp.Length >= len)
            {
                method = 0; // stored
                comp = new byte[len];
                Buffer.BlockCopy(data, 0, comp, 0, len);
            }
            // Keeps the entry and a 1024-byte margin below the 32-bit limit, so offsets and the
            // directory still fit. For example, at Position 0xFFFFF000 a 4096-byte entry is
            // refused.
            if (_out.Position > 0xFFFFFFFFL - comp.Length - 1024)
                throw new IOException(
                    "Workbook too large for ZIP without ZIP64 (over 4 GB).");

            Written w = new Written();
            w.Name = Encoding.UTF8.GetBytes(name); // 0x0800 flag: UTF-8 names
            w.Crc = crc;
            w.CompSize = (uint)comp.Length;
            w.Size = (uint)len;
            w.Method = method;
            w.Offset = (uint)_out.Position;

            // A new, undisposed BinaryWriter per call leaves _out open. It writes little-endian,
            // as ZIP requires.
            BinaryWriter bw = new BinaryWriter(_out);
            bw.Write(0x04034B50u);   // local file header
            bw.Write((ushort)20);    // version needed: 2.0 (deflate)
            bw.Write((ushort)0x0800);// UTF-8 names, sizes in header
            bw.Write(w.Method);
            bw.Write(DosTime);
            bw.Write(DosDate);
            bw.Write(w.Crc);
            bw.Write(w.CompSize);
            bw.Write(w.Size);
            bw.Write((ushort)w.Name.Length);
            bw.Write((ushort)0);     // extra field length
            bw.Write(w.Name);
            bw.Write(comp);
            bw.Flush();

            _entries.Add(w);
        }

        /// <summary>
        /// Commits a pending entry first so it is listed, then writes one central record per entry
        /// and the end record.
        /// </summary>
        public void Dispose()
        {
            if (_done) return;
            if (_open != null) { _open.Dispose(); _open = null; }
            _done = true;

            // The end record holds entry counts in 16 bits.
            if (_entries.Count > 0xFFFF)
                throw new IOException("Too many ZIP entries.");

            uint cdStart = (uint)_out.Position;
            BinaryWriter bw = new BinaryWriter(_out);
            foreach (Written w in _entries)
            {
                bw.Write(0x02014B50u);  // central directory record
                bw.Write((ushort)20);   // version made by
                bw.Write((ushort)20);   // version needed
                bw.Write((ushort)0x0800);
                bw.Write(w.Method);
                bw.Write(DosTime);
                bw.Write(DosDate);
                bw.Write(w.Crc);
                bw.Write(w.CompSize);
                bw.Write(w.Size);
                bw.Write((ushort)w.Name.Length);
                bw.Write((ushort)0); // extra
                bw.Write((ushort)0); // comment
                bw.Write((ushort)0); // disk number start
                bw.Write((ushort)0); // internal attrs
                bw.Write((uint)0);   // external attrs
                bw.Write(w.Offset);
                bw.Write(w.Name);
            }
            uint cdSize = (uint)_out.Position - cdStart;

            bw.Write(0x06054B50u);  // end of central directory
            bw.Write((ushort)0);    // disk numbers
            bw.Write((ushort)0);
            bw.Write((ushort)_entries.Count);
            bw.Write((ushort)_entries.Count);
            bw.Write(cdSize);
            bw.Write(cdStart);
            bw.Write((ushort)0);    // comment length
            bw.Flush();
        }

        /// <summary>
        /// Per-entry values kept from Commit, because the central directory repeats the local
        /// header's fields and adds the offset.
        /// </summary>
        private sealed class Written
        {
            public byte[] Name;
            public uint Crc;
            public uint CompSize;
            public uint Size;
            public ushort Method;
            public uint Offset;
        }

        /// <summary>
        /// A MemoryStream that commits itself when disposed. _committed stops a second commit when
        /// both the caller's using block and the writer dispose it.
        /// </summary>
        private sealed class EntryStream : MemoryStream
        {
            private readonly ZipWriter _owner;
            private readonly string _name;
            private bool _committed;

            public EntryStream(ZipWriter owner, string name)
            {
                _owner = owner;
                _name = name;
            }

            protected override void Dispose(bool disposing)
            {
                if (!_committed)
                {
                    _committed = true;
                    _owner.Commit(_name, this);
                    // Clears the owner's slot only while it still refers to this stream.
                    if (object.ReferenceEquals(_owner._open, this))
                        _owner._open = null;
                }
                base.Dispose(disposing);
            }
        }
    }

    /// <summary>One central-directory entry found by ZipReader.</summary>
    internal sealed class ZipEntryInfo
    {
        public string FullName;
        public ushort Method;   // 0 stored, 8 deflate
        public ushort Flags;
        public uint Crc;
        public uint CompSize;
        public uint Size;
        /// <summary>
        /// Offset of the local header, not of the data. Open skips the header's variable fields to
        /// reach the data.
        /// </summary>
        public uint LocalOffset;
    }

    /// <summary>
    /// Minimal ZIP reader for OOXML packages: locates the central directory
    /// via the End Of Central Directory marker, and decompresses stored /
    /// raw deflate entries, checking size and CRC.
    /// </summary>
    internal sealed class ZipReader : IDisposable
    {
        private readonly Stream _in;
        public readonly List<ZipEntryInfo> Entries = new List<ZipEntryInfo>();

        /// <summary>
        /// Seeking is needed because the directory sits at the end of the file. Parsing runs here,
        /// so a corrupt package throws before any entry is opened.
        /// </summary>
        public ZipReader(Stream input)
        {
            if (!input.CanSeek)
                throw new ArgumentException("ZIP input must be seekable.");
            _in = input;
            ReadCentralDirectory();
        }

        private void ReadCentralDirectory()
        {
            long len = _in.Length;
            if (len < 22)
                throw new InvalidDataException("Not a ZIP file (too short).");

            // EOCD record: search the tail (max comment length 65535).
            int tail = (int)Math.Min(len, 22 + 65535);
            byte[] buf = new byte[tail];
            _in.Position = len - tail;
            ReadFully(_in, buf, 0, tail);

            int eocd = -1;
            // Scans backward from the last offset where a 22-byte record fits, so the match
            // nearest the file's end wins.
            for (int i = tail - 22; i >= 0; i--)
            {
                if (buf[i] == 0x50 && buf[i + 1] == 0x4B
                    && buf[i + 2] == 0x05 && buf[i + 3] == 0x06)
                {
                    eocd = i;
                    break;
                }
            }
            if (eocd < 0)
                throw new InvalidDataException(
                    "Not a ZIP file (end of central directory not found).");

            ushort count = BitConverter.ToUInt16(buf, eocd + 10);
            uint cdSize = BitConverter.ToUInt32(buf, eocd + 12);
            uint cdOffset = BitConverter.ToUInt32(buf, eocd + 16);
            // All-ones values are the ZIP64 placeholders, so such files are refused instead of
            // misread.
            if (count == 0xFFFF || cdSize == 0xFFFFFFFF || cdOffset == 0xFFFFFFFF)
                throw new InvalidDataException("ZIP64 workbooks are not supported.");
            if ((long)cdOffset + cdSize > len)
                throw new InvalidDataException(
                    "Corrupt ZIP central directory.");

            byte[] cd = new byte[(int)cdSize];
            _in.Position = cdOffset;
            ReadFully(_in, cd, 0, (int)cdSize);

            int p = 0;
            for (int i = 0; i < count; i++)
            {
                // Each central record is 46 fixed bytes plus its name, extra field and comment.
                // The bounds and signature are checked before any field is read.
                if (p + 46 > cd.Length
                    || BitConverter.ToUInt32(cd, p) != 0x02014B50)
                    throw new InvalidDataException(
                        "Corrupt ZIP central directory entry.");

                ZipEntryInfo e = new ZipEntryInfo();
                e.Flags = BitConverter.ToUInt16(cd, p + 8);
                e.Method = BitConverter.ToUInt16(cd, p + 10);
                e.Crc = BitConverter.ToUInt32(cd, p + 16);
                e.CompSize = BitConverter.ToUInt32(cd, p + 20);
                e.Size = BitConverter.ToUInt32(cd, p + 24);
                int nameLen = BitConverter.ToUInt16(cd, p + 28);
                int extraLen = BitConverter.ToUInt16(cd, p + 30);
                int commentLen = BitConverter.ToUInt16(cd, p + 32);
                e.LocalOffset = BitConverter.ToUInt32(cd, p + 42);
                if (p + 46 + nameLen > cd.Length)
                    throw new InvalidDataException("Corrupt ZIP entry name.");

                // Names without the UTF-8 flag decode as code page 437, or as UTF-8 where that
                // encoding is unavailable. Backslashes become slashes so lookups match part names.
                Encoding enc = (e.Flags & 0x0800) != 0 ? Encoding.UTF8
                                                       : GetCp437();
                e.FullName = enc.GetString(cd, p + 46, nameLen)
                                .Replace('\\', '/');
                Entries.Add(e);
                p += 46 + nameLen + extraLen + commentLen;
            }
        }

        private static Encoding GetCp437()
        {
            try { return Encoding.GetEncoding(437); }
            catch { return Encoding.UTF8; }
        }

        public ZipEntryInfo GetEntry(string name)
        {
            // A leading slash is ignored. An exact match is preferred over a case-insensitive one,
            // and null means absent.
            name = name.TrimStart('/');
            foreach (ZipEntryInfo e in Entries)
                if (e.FullName == name) return e;
            foreach (ZipEntryInfo e in Entries)
                if (String.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase))
                    return e;
            return null;
        }

        /// <summary>
        /// CRC and sizes come from the central directory. The local header is read for its
        /// signature and for the name and extra lengths at offsets 26 and 28, which locate the
        /// data.
        /// </summary>
        public Stream Open(ZipEntryInfo e)
        {
            if ((e.Flags & 0x0001) != 0)
                throw new InvalidDataException(
                    "Encrypted ZIP entries are not supported: " + e.FullName);

            byte[] lh = new byte[30];
            _in.Position = e.LocalOffset;
            ReadFully(_in, lh, 0, 30);
            if (BitConverter.ToUInt32(lh, 0) != 0x04034B50)
                throw new InvalidDataException(
                    "Corrupt ZIP local header: " + e.FullName);
            int skip = BitConverter.ToUInt16(lh, 26) + BitConverter.ToUInt16(lh, 28);
            _in.Position = e.LocalOffset + 30 + skip;

            byte[] comp = new byte[e.CompSize];
            ReadFully(_in, comp, 0, comp.Length);

            byte[] data;
            if (e.Method == 0)
                data = comp;
            else if (e.Method == 8)
            {
                data = new byte[e.Size];
                using (DeflateStream ds = new DeflateStream(
                    new MemoryStream(comp), CompressionMode.Decompress))
                {
                    int got = 0;
                    // Inflates until the declared size is filled. Early end of output throws, and
                    // bytes beyond Size are never read.
                    while (got < data.Length)
                    {
                        int r = ds.Read(data, got, data.Length - got);
                        if (r <= 0) break;
                        got += r;
                    }
                    if (got != data.Length)
                        throw new InvalidDataException(
                            "ZIP entry shorter than declared: " + e.FullName);
                }
            }
            else
                throw new InvalidDataException(
                    "Unsupported ZIP compression method " + e.Method +
                    ": " + e.FullName);

            // A stored entry arrives here with CompSize bytes, so one whose two sizes differ is
            // refused.
            if (data.Length != e.Size)
                throw new InvalidDataException(
                    "ZIP entry size mismatch: " + e.FullName);
            // The CRC covers the uncompressed bytes, the same bytes ZipWriter.Commit hashes.
            if (Crc32.Compute(data, 0, data.Length) != e.Crc)
                throw new InvalidDataException(
                    "ZIP entry CRC error: " + e.FullName);

            // The read-only stream wraps its own array, so it stays usable after the ZIP input
            // moves or closes.
            return new MemoryStream(data, false);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. A zero read means the input
        /// ended early.
        /// </summary>
        private static void ReadFully(Stream s, byte[] buf, int off, int count)
        {
            while (count > 0)
            {
                int r = s.Read(buf, off, count);
                if (r <= 0)
                    throw new EndOfStreamException(
                        "Unexpected end of ZIP file.");
                off += r;
                count -= r;
            }
        }

        /// <summary>
        /// Leaves the input open; whoever supplied the stream closes it.
        /// </summary>
        public void Dispose() { }
    }
}
