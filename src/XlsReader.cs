/*
 * Reads a legacy binary Excel workbook into a list of SheetModel objects, one per sheet declared
 * in the workbook globals. CompoundFile parses the OLE2 container and extracts the Workbook (or
 * Book) stream as one byte array. ParseWorkbook walks that stream's BIFF records once to collect
 * the code page, the sheet directory and the shared string table. It then calls ParseSheet at each
 * sheet's recorded offset. Only cell values are kept: numbers, RK values, strings, booleans, error
 * texts and cached formula results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GmExcelIO
{
  /// <summary>
  /// Reader for Excel 5.0/95/97-2003 .xls files (BIFF5/BIFF8): OLE2 compound document + Workbook stream.
  /// Reads the basic data of all sheets, but not the formatting of cells, graphics or comments.
  /// </summary>
  internal static class XlsReader
  {
    /// <summary>
    /// BIFF record identifiers, matched against the 16-bit id at the start of each record header.
    /// </summary>
    private const int RecFormula = 0x0006;
    private const int RecFormula4 = 0x0406;
    private const int RecEof = 0x000A;
    private const int RecFilePass = 0x002F;
    private const int RecContinue = 0x003C;
    private const int RecCodePage = 0x0042;
    private const int RecBoundSheet = 0x0085;
    private const int RecMulRk = 0x00BD;
    private const int RecRString = 0x00D6;
    private const int RecSst = 0x00FC;
    private const int RecLabelSst = 0x00FD;
    private const int RecNumber = 0x0203;
    private const int RecLabel = 0x0204;
    private const int RecBoolErr = 0x0205;
    private const int RecString = 0x0207;
    private const int RecRk = 0x027E;
    private const int RecBof = 0x0809;

    /// <summary>
    /// Loads the whole file into memory and opens it as a compound document. The first directory
    /// stream named Workbook wins, and Book is tried only if there is none; any structural problem
    /// surfaces as InvalidDataException.
    /// </summary>
    public static List<SheetModel> Read(string path)
    {
      CompoundFile cf = new CompoundFile(File.ReadAllBytes(path));
      CompoundFile.DirEntry wb = cf.Find("Workbook") ?? cf.Find("Book");
      if (wb == null)
      {
        throw new InvalidDataException("No Workbook/Book stream in .xls file.");
      }
      return ParseWorkbook(cf.ReadStream(wb));
    }

    // ------------------------------------------------------------------ OLE2 compound file

    private sealed class CompoundFile
    {
      /// <summary>
      /// Special FAT entries: EndOfChain ends a sector chain, and FreeSect marks an unused slot,
      /// which is also treated as a chain end.
      /// </summary>
      private const uint EndOfChain = 0xFFFFFFFE;
      private const uint FreeSect = 0xFFFFFFFF;

      private readonly byte[] _data;
      private readonly int _sectorSize;
      private readonly int _miniSectorSize;
      private readonly uint _miniCutoff;
      /// <summary>
      /// Flattened FAT, where entry i is the next sector after sector i; it is built in the
      /// constructor and used by ReadChain.
      /// </summary>
      private readonly List<uint> _fat = new List<uint>();
      private readonly List<uint> _miniFat = new List<uint>();
      /// <summary>
      /// Contents of the root entry's chain, holding every stream smaller than _miniCutoff;
      /// ReadMiniChain slices it via _miniFat.
      /// </summary>
      private byte[] _miniStream;

      public readonly List<DirEntry> Entries = new List<DirEntry>();

      /// <summary>
      /// The constructor does all parsing up front in a fixed order: header, FAT, directory, mini
      /// FAT, mini stream. Each step needs the one before it, because ReadChain relies on _fat, and
      /// the mini stream's location comes from the directory's root entry.
      /// </summary>
      public CompoundFile(byte[] data)
      {
        _data = data;
        // The first 8 bytes must match the OLE2 signature, and 512 is the smallest possible
        // header.
        if (data.Length < 512 || BitConverter.ToUInt64(data, 0) != 0xE11AB1A1E011CFD0UL)
        {
          throw new InvalidDataException("Not an OLE2 compound file (.xls).");
        }
        // Sector sizes are stored as powers of two. For example, shift 9 gives 512-byte sectors
        // and mini shift 6 gives 64-byte mini sectors; the range check keeps the shifts sane and
        // mini sectors smaller than sectors.
        int sectorShift = BitConverter.ToUInt16(data, 0x1E);
        int miniShift = BitConverter.ToUInt16(data, 0x20);
        if (sectorShift < 7 || sectorShift > 16 || miniShift < 2 || miniShift >= sectorShift)
        {
          throw new InvalidDataException("Corrupt compound file header.");
        }
        _sectorSize = 1 << sectorShift;
        _miniSectorSize = 1 << miniShift;
        uint numFatSectors = BitConverter.ToUInt32(data, 0x2C);
        uint dirStart = BitConverter.ToUInt32(data, 0x30);
        _miniCutoff = BitConverter.ToUInt32(data, 0x38);
        uint miniFatStart = BitConverter.ToUInt32(data, 0x3C);
        uint difatStart = BitConverter.ToUInt32(data, 0x44);
        uint numDifatSectors = BitConverter.ToUInt32(data, 0x48);

        // FAT sector list: 109 entries in the header, then a DIFAT chain if needed
        List<uint> fatSectors = new List<uint>();
        // The header holds the first 109 FAT sector numbers; unused slots are free or end-of-chain
        // markers and are skipped.
        for (int i = 0; i < 109; i++)
        {
          uint s = BitConverter.ToUInt32(data, 0x4C + i * 4);
          if (s != FreeSect && s != EndOfChain)
          {
            fatSectors.Add(s);
          }
        }
        uint difat = difatStart;
        int safety = 0;
        // Each DIFAT sector lists further FAT sectors, and its last 4-byte slot links to the next
        // DIFAT sector. The loop stops on the declared count, a chain terminator, or the iteration
        // cap.
        while (numDifatSectors > 0 && difat != EndOfChain && difat != FreeSect && safety++ < 100000)
        {
          int off = SectorOffset(difat);
          // With 512-byte sectors there are 128 slots: 127 FAT sector numbers plus the trailing
          // link read below.
          int n = _sectorSize / 4 - 1;
          for (int i = 0; i < n; i++)
          {
            uint s = BitConverter.ToUInt32(data, off + i * 4);
            if (s != FreeSect && s != EndOfChain)
            {
              fatSectors.Add(s);
            }
          }
          difat = BitConverter.ToUInt32(data, off + n * 4);
          numDifatSectors--;
        }
        // Extra entries past the header's declared FAT sector count are dropped; a zero count
        // keeps everything found.
        if (fatSectors.Count > numFatSectors && numFatSectors > 0)
        {
          fatSectors.RemoveRange((int)numFatSectors, fatSectors.Count - (int)numFatSectors);
        }
        // Each FAT sector contributes sectorSize/4 entries, so the list index equals the sector
        // number across all FAT sectors in order.
        foreach (uint fs in fatSectors)
        {
          int off = SectorOffset(fs);
          for (int i = 0; i < _sectorSize / 4; i++)
          {
            _fat.Add(BitConverter.ToUInt32(data, off + i * 4));
          }
        }

        // Directory stream
        byte[] dir = ReadChain(dirStart, -1);
        // Directory entries are fixed 128-byte records, read until the directory chain runs out.
        for (int off = 0; off + 128 <= dir.Length; off += 128)
        {
          int nameLen = BitConverter.ToUInt16(dir, off + 64);
          DirEntry e = new DirEntry();
          // The name length field counts bytes including the UTF-16 terminator, hence the minus 2.
          // It is capped at the 64-byte name field; a length below 2 yields an empty name.
          e.Name = nameLen >= 2 ? Encoding.Unicode.GetString(dir, off, Math.Min(64, nameLen) - 2) : "";
          e.Type = dir[off + 66];
          e.Start = BitConverter.ToUInt32(dir, off + 116);
          // With 512-byte sectors only the low 32 bits of the size field are read; otherwise the
          // full 64-bit value is used.
          e.Size = sectorShift == 9 ? BitConverter.ToUInt32(dir, off + 120) : (long)BitConverter.ToUInt64(dir, off + 120);
          Entries.Add(e);
        }
        // Entry 0 must be the root storage (type 5), since its chain is the mini stream.
        if (Entries.Count == 0 || Entries[0].Type != 5)
        {
          throw new InvalidDataException("Compound file has no root entry.");
        }

        // Mini FAT + mini stream
        if (miniFatStart != EndOfChain && miniFatStart != FreeSect)
        {
          // The mini FAT is a regular FAT chain of 4-byte next-pointers for mini sectors.
          byte[] mf = ReadChain(miniFatStart, -1);
          for (int off = 0; off + 4 <= mf.Length; off += 4)
          {
            _miniFat.Add(BitConverter.ToUInt32(mf, off));
          }
        }
        DirEntry root = Entries[0];
        // The mini stream is read through the regular FAT and truncated to the root's size.
        _miniStream = root.Start == EndOfChain ? new byte[0] : ReadChain(root.Start, root.Size);
      }

      /// <summary>
      /// Sector n starts at (n + 1) * sectorSize because the header occupies the first sector slot.
      /// For example, sector 0 with 512-byte sectors is at offset 512. Only a start offset at or
      /// past the end of the data is rejected.
      /// </summary>
      private int SectorOffset(uint sector)
      {
        long offset = (long)(sector + 1) * _sectorSize;
        if (offset + _sectorSize > _data.Length && offset >= _data.Length)
        {
          throw new InvalidDataException("Compound file sector out of range.");
        }
        return (int)offset;
      }

      /// <summary>
      /// Follows the FAT chain from start and appends each sector. A non-negative size stops
      /// reading once enough bytes are collected and trims the excess; -1 reads until the chain
      /// ends.
      /// </summary>
      private byte[] ReadChain(uint start, long size)
      {
        MemoryStream ms = new MemoryStream();
        uint sector = start;
        int safety = 0;
        // The iteration cap ends the loop even if a chain loops back on itself.
        while (sector != EndOfChain && sector != FreeSect && safety++ < 10000000)
        {
          if (sector >= _fat.Count)
          {
            throw new InvalidDataException("Compound file FAT chain broken.");
          }
          int off = SectorOffset(sector);
          // The last sector of a truncated file may be shorter than a full sector, so only the
          // remaining bytes are copied.
          int len = Math.Min(_sectorSize, _data.Length - off);
          ms.Write(_data, off, len);
          if (size >= 0 && ms.Length >= size)
          {
            break;
          }
          sector = _fat[(int)sector];
        }
        byte[] result = ms.ToArray();
        if (size >= 0 && result.Length > size)
        {
          Array.Resize(ref result, (int)size);
        }
        return result;
      }

      /// <summary>
      /// Like ReadChain, but for streams below the cutoff: chains run through _miniFat and index
      /// into _miniStream. The result has exactly size bytes, and any part the chain does not reach
      /// stays zero.
      /// </summary>
      private byte[] ReadMiniChain(uint start, long size)
      {
        if (size < 0 || size > _miniStream.Length)
        {
          throw new InvalidDataException("Mini stream out of range.");
        }
        byte[] result = new byte[size];
        long pos = 0;
        uint sector = start;
        int safety = 0;
        while (pos < size && sector != EndOfChain && sector != FreeSect && safety++ < 10000000)
        {
          if (sector >= _miniFat.Count)
          {
            throw new InvalidDataException("Compound file mini FAT chain broken.");
          }
          // A mini sector's position is its index times the mini sector size; for example, sector
          // 3 with 64-byte mini sectors starts at byte 192.
          long mini = (long)sector * _miniSectorSize;
          int count = (int)Math.Min(_miniSectorSize, size - pos);
          if (mini + count > _miniStream.Length)
          {
            throw new InvalidDataException("Mini stream out of range.");
          }
          Buffer.BlockCopy(_miniStream, (int)mini, result, (int)pos, count);
          pos += count;
          sector = _miniFat[(int)sector];
        }
        return result;
      }

      /// <summary>
      /// Picks the storage by size: streams at or above the header's mini cutoff live in regular
      /// sectors, and smaller ones in the mini stream.
      /// </summary>
      public byte[] ReadStream(DirEntry e)
      {
        if (e.Size == 0)
        {
          return new byte[0];
        }
        return e.Size >= _miniCutoff ? ReadChain(e.Start, e.Size) : ReadMiniChain(e.Start, e.Size);
      }

      /// <summary>
      /// Returns the first stream entry (type 2) whose name matches case-insensitively, or null;
      /// storages with the same name are ignored.
      /// </summary>
      public DirEntry Find(string name)
      {
        foreach (DirEntry e in Entries)
        {
          if (e.Type == 2 && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
          {
            return e;
          }
        }
        return null;
      }

      /// <summary>
      /// Only the directory fields needed to locate and read a stream are kept.
      /// </summary>
      public sealed class DirEntry
      {
        public string Name;
        public byte Type;
        public uint Start;
        public long Size;
      }
    }

    // ------------------------------------------------------------------ BIFF record stream

    private sealed class Record
    {
      public int Id;
      public byte[] Data;

      /// <summary>Data of any CONTINUE records following; null unless explicitly requested.</summary>
      public List<byte[]> Continues;

      /// <summary>Start position of the record in the workbook stream.</summary>
      public int Offset;
    }

    /// <summary>
    /// Reads one record at pos: a 2-byte id, a 2-byte length, then the payload, advancing pos past
    /// it. A length that runs past the end is clamped to the bytes left. When collectContinues is
    /// set, all directly following CONTINUE records are consumed as well and their payloads are
    /// stored in order.
    /// </summary>
    private static Record ReadRecord(byte[] s, ref int pos, bool collectContinues)
    {
      Record r = new Record();
      r.Offset = pos;
      r.Id = BitConverter.ToUInt16(s, pos);
      int len = BitConverter.ToUInt16(s, pos + 2);
      pos += 4;
      if (pos + len > s.Length)
      {
        len = Math.Max(0, s.Length - pos);
      }
      r.Data = new byte[len];
      Buffer.BlockCopy(s, pos, r.Data, 0, len);
      pos += len;
      if (collectContinues)
      {
        r.Continues = new List<byte[]>();
        // The loop requires a full 4-byte header before peeking at the next id.
        while (pos + 4 <= s.Length && BitConverter.ToUInt16(s, pos) == RecContinue)
        {
          int clen = BitConverter.ToUInt16(s, pos + 2);
          pos += 4;
          if (pos + clen > s.Length)
          {
            clen = Math.Max(0, s.Length - pos);
          }
          byte[] part = new byte[clen];
          Buffer.BlockCopy(s, pos, part, 0, clen);
          pos += clen;
          r.Continues.Add(part);
        }
      }
      return r;
    }

    // ------------------------------------------------------------------ Workbook / worksheet

    private sealed class BoundSheet
    {
      public string Name;
      public int Pos;
      public int Type;
    }

    /// <summary>
    /// One pass over the workbook globals, which end at the first EOF. The very first record was
    /// already validated as BOF and is skipped. Sheets are then parsed in declaration order, and
    /// each BoundSheet yields one SheetModel even if its contents are not parsed.
    /// </summary>
    private static List<SheetModel> ParseWorkbook(byte[] s)
    {
      if (s.Length < 8 || BitConverter.ToUInt16(s, 0) != RecBof)
      {
        throw new InvalidDataException("Unsupported .xls version (only Excel 5.0 / 95 / 97-2003 are supported).");
      }
      // The BOF version word at offset 4 (after the 4-byte header) distinguishes BIFF8 (0x0600)
      // from BIFF5 (0x0500); only those two are accepted.
      int biffVersion = BitConverter.ToUInt16(s, 4);
      bool biff8 = biffVersion == 0x0600;
      if (!biff8 && biffVersion != 0x0500)
      {
        throw new InvalidDataException("Unsupported BIFF version 0x" + biffVersion.ToString("X4") + ".");
      }

      // Code page 1252 is the default until a CODEPAGE record says otherwise. The encoding only
      // affects 8-bit byte strings, since BIFF8 strings carry their own compressed or UTF-16 flag.
      Encoding enc = GetEncoding(1252);
      List<BoundSheet> bounds = new List<BoundSheet>();
      List<string> sst = new List<string>();

      int pos = 0;
      bool first = true;
      while (pos + 4 <= s.Length)
      {
        Record r = ReadRecord(s, ref pos, false);
        if (first)
        {
          first = false;
          continue;
        }
        if (r.Id == RecEof)
        {
          break;
        }
        switch (r.Id)
        {
          case RecFilePass:
            throw new InvalidDataException("The .xls file is password protected / encrypted.");
          case RecCodePage:
            if (r.Data.Length >= 2)
            {
              // Values that Encoding.GetEncoding would not map usefully are remapped before
              // lookup. UTF-16 falls back to 1252, because the byte-string readers need a
              // single-byte encoding.
              int cp = BitConverter.ToUInt16(r.Data, 0);
              if (cp == 32768)
              {
                cp = 10000; // Mac Roman
              }
              else if (cp == 0x04B0 || cp == 1200) // UTF-16
              {
                cp = 1252;
              }
              enc = GetEncoding(cp);
            }
            break;
          case RecBoundSheet:
            if (r.Data.Length >= 7)
            {
              BoundSheet bs = new BoundSheet();
              // Pos is the absolute stream offset of the sheet's BOF record, and byte 5 holds the
              // sheet type. The name starts at byte 6 in the version's short string format.
              bs.Pos = BitConverter.ToInt32(r.Data, 0);
              bs.Type = r.Data[5];
              int p = 6;
              bs.Name = biff8 ? ReadShortUnicode(r.Data, ref p) : ReadByteString8(r.Data, ref p, enc);
              bounds.Add(bs);
            }
            break;
          case RecSst:
            // The SST was already read without its CONTINUE records, so pos is rewound to its
            // header and it is read again collecting them. Without this, the string table would be
            // cut at the first record boundary.
            pos = r.Offset;
            sst = ParseSst(ReadRecord(s, ref pos, true));
            break;
        }
      }

      List<SheetModel> result = new List<SheetModel>();
      foreach (BoundSheet bs in bounds)
      {
        SheetModel sheet = new SheetModel();
        sheet.AppName = bs.Name;
        sheet.ExcelName = bs.Name;
        // Only type 0 sheets with an in-range offset are parsed; other sheet types are still
        // returned, but empty.
        if (bs.Type == 0 && bs.Pos >= 0 && bs.Pos + 4 <= s.Length)
        {
          ParseSheet(s, bs.Pos, biff8, enc, sst, sheet);
        }
        result.Add(sheet);
      }
      return result;
    }

    /// <summary>
    /// Falls back to code page 1252, then to 28591 (ISO-8859-1), so an unknown code page never
    /// aborts reading.
    /// </summary>
    private static Encoding GetEncoding(int cp)
    {
      try
      {
        return Encoding.GetEncoding(cp);
      }
      catch
      {
        try
        {
          return Encoding.GetEncoding(1252);
        }
        catch
        {
          return Encoding.GetEncoding(28591);
        }
      }
    }

    /// <summary>
    /// Parses one sheet substream from its BOF to its EOF and writes each recognised cell value
    /// into sh. Unrecognised records are ignored.
    /// </summary>
    private static void ParseSheet(byte[] s, int pos, bool biff8, Encoding enc, List<string> sst, SheetModel sh)
    {
      // First record of the substream must be a BOF record
      Record first = ReadRecord(s, ref pos, false);
      if (first.Id != RecBof)
      {
        return;
      }
      // A FORMULA with a string result stores its cell here. The text arrives in the next STRING
      // record, and any other formula clears the pending cell.
      int fmlRow = -1, fmlCol = -1; // cell of a FORMULA whose string result follows in a STRING record
      while (pos + 4 <= s.Length)
      {
        Record r = ReadRecord(s, ref pos, false);
        byte[] d = r.Data;
        switch (r.Id)
        {
          case RecEof:
            return;
          // A nested BOF (for example a chart) is skipped wholesale so its records are not taken
          // as cells.
          case RecBof: // embedded substream
            SkipSubstream(s, ref pos);
            break;
          case RecNumber:
            if (d.Length >= 14)
            {
              Set(sh, d, BitConverter.ToDouble(d, 6));
            }
            break;
          case RecRk:
            if (d.Length >= 10)
            {
              Set(sh, d, DecodeRk(BitConverter.ToUInt32(d, 6)));
            }
            break;
          case RecMulRk:
            if (d.Length >= 6)
            {
              int row = BitConverter.ToUInt16(d, 0);
              int col = BitConverter.ToUInt16(d, 2);
              // After row and first column come 6-byte entries (2-byte format index plus 4-byte
              // RK), and the record ends with a 2-byte last column. For a 30-byte record, (30 - 6)
              // / 6 gives 4 cells.
              int n = (d.Length - 6) / 6;
              int p = 4;
              for (int i = 0; i < n; i++)
              {
                // Columns are consecutive from the first column; the +1 makes row and column
                // 1-based, as in Set.
                sh.SetCell(row + 1, col + 1 + i, DecodeRk(BitConverter.ToUInt32(d, p + 2)));
                p += 6;
              }
            }
            break;
          case RecLabelSst:
            if (d.Length >= 10)
            {
              int idx = BitConverter.ToInt32(d, 6);
              if (idx >= 0 && idx < sst.Count)
              {
                Set(sh, d, ValueNormalizer.Normalize(sst[idx]));
              }
            }
            break;
          case RecLabel:
          case RecRString:
            if (d.Length >= 8)
            {
              int p = 6;
              string txt = biff8 ? ReadUnicode16(d, ref p) : ReadByteString16(d, ref p, enc);
              Set(sh, d, ValueNormalizer.Normalize(txt));
            }
            break;
          case RecBoolErr:
            if (d.Length >= 8)
            {
              if (d[7] == 0) // bool
              {
                Set(sh, d, d[6] != 0);
              }
              else
              {
                Set(sh, d, ErrorText(d[6]));
              }
            }
            break;
          case RecFormula:
          case RecFormula4:
            if (d.Length >= 14)
            {
              fmlRow = -1;
              // A result whose top two bytes are 0xFF is not a double; byte 6 then gives its kind.
              // Kinds other than 0, 1 and 2 write nothing.
              if (d[12] == 0xFF && d[13] == 0xFF)
              {
                // special (non-numeric) result
                switch (d[6])
                {
                  case 0: // string follows in STRING record
                    fmlRow = BitConverter.ToUInt16(d, 0);
                    fmlCol = BitConverter.ToUInt16(d, 2);
                    break;
                  case 1:
                    Set(sh, d, d[8] != 0);
                    break;
                  case 2:
                    Set(sh, d, ErrorText(d[8]));
                    break;
                }
              }
              else
              {
                Set(sh, d, ValueNormalizer.Normalize(BitConverter.ToDouble(d, 6)));
              }
            }
            break;
          case RecString:
            // A STRING record counts only right after a string-result formula; otherwise it is
            // ignored. The pending cell is cleared either way.
            if (fmlRow >= 0 && d.Length >= 2)
            {
              int p = 0;
              string txt = biff8 ? ReadUnicode16(d, ref p) : ReadByteString16(d, ref p, enc);
              sh.SetCell(fmlRow + 1, fmlCol + 1, ValueNormalizer.Normalize(txt));
            }
            fmlRow = -1;
            break;
        }
      }
    }

    /// <summary>Skips an embedded BIFF substream (e.g. the chart attached to a sheet).</summary>
    private static void SkipSubstream(byte[] s, ref int pos)
    {
      // Counts nested BOF/EOF pairs, and stops after the EOF that balances the BOF already read or
      // at the end of the stream.
      int depth = 1;
      while (pos + 4 <= s.Length && depth > 0)
      {
        Record r = ReadRecord(s, ref pos, false);
        if (r.Id == RecBof)
        {
          depth++;
        }
        else if (r.Id == RecEof)
        {
          depth--;
        }
      }
    }

    /// <summary>
    /// Every cell record starts with a 2-byte row and a 2-byte column, both 0-based; they are
    /// passed on as 1-based.
    /// </summary>
    private static void Set(SheetModel sh, byte[] d, object v)
    {
      int row = BitConverter.ToUInt16(d, 0);
      int col = BitConverter.ToUInt16(d, 2);
      sh.SetCell(row + 1, col + 1, v);
    }

    /// <summary>
    /// Decodes an RK value. Bit 1 selects a 30-bit signed integer (arithmetic shift right by 2);
    /// otherwise the top 30 bits form the high bits of a double. For example, 407 has both low bits
    /// set, so 407 &gt;&gt; 2 = 101, and dividing by 100 gives 1.01. 0x3FF00000 becomes
    /// 0x3FF0000000000000, which is 1.0.
    /// </summary>
    private static double DecodeRk(uint rk)
    {
      double v;
      if ((rk & 2) != 0)
      {
        v = (int)rk >> 2; // signed integer
      }
      else
      {
        // double with the lowest 32 bits cleared
        v = BitConverter.Int64BitsToDouble((long)((ulong)(rk & 0xFFFFFFFC) << 32));
      }
      // Bit 0 means the stored number was multiplied by 100.
      if ((rk & 1) != 0)
      {
        v /= 100.0;
      }
      return v;
    }

    /// <summary>
    /// Maps Excel's error codes to their display texts; unknown codes become "#ERR".
    /// </summary>
    private static string ErrorText(byte code)
    {
      switch (code)
      {
        case 0x00: return "#NULL!";
        case 0x07: return "#DIV/0!";
        case 0x0F: return "#VALUE!";
        case 0x17: return "#REF!";
        case 0x1D: return "#NAME?";
        case 0x24: return "#NUM!";
        case 0x2A: return "#N/A";
        default: return "#ERR";
      }
    }

    /// <summary>Byte string: 1-byte length + 8-bit characters in code page encoding.</summary>
    private static string ReadByteString8(byte[] d, ref int p, Encoding enc)
    {
      // Returns empty without moving p if no length byte is left; a length past the end is
      // clamped.
      if (p >= d.Length)
      {
        return "";
      }
      int len = d[p++];
      len = Math.Min(len, d.Length - p);
      string v = enc.GetString(d, p, len);
      p += len;
      return v;
    }

    /// <summary>Byte string: 2-byte length + 8-bit characters in code page encoding.</summary>
    private static string ReadByteString16(byte[] d, ref int p, Encoding enc)
    {
      if (p + 2 > d.Length)
      {
        return "";
      }
      int len = BitConverter.ToUInt16(d, p);
      p += 2;
      len = Math.Min(len, d.Length - p);
      string v = enc.GetString(d, p, len);
      p += len;
      return v;
    }

    /// <summary>Unicode string with 1-byte length (BIFF8 short string).</summary>
    private static string ReadShortUnicode(byte[] d, ref int p)
    {
      if (p + 2 > d.Length)
      {
        return "";
      }
      // The flags byte follows the length, and its bit 0 selects 16-bit characters over compressed
      // 8-bit ones.
      int len = d[p++];
      byte flags = d[p++];
      return ReadChars(d, ref p, len, (flags & 0x01) != 0);
    }

    /// <summary>Unicode string with 2-byte length (BIFF8 XLUnicodeString) and rich/ext data.</summary>
    private static string ReadUnicode16(byte[] d, ref int p)
    {
      if (p + 3 > d.Length)
      {
        return "";
      }
      int len = BitConverter.ToUInt16(d, p);
      p += 2;
      byte flags = d[p++];
      // Rich-text and phonetic headers are skipped here; their trailing data comes after the
      // characters and is not read in these single records.
      if ((flags & 0x08) != 0)
      {
        p += 2; // rich text run count
      }
      if ((flags & 0x04) != 0)
      {
        p += 4; // phonetic size
      }
      return ReadChars(d, ref p, len, (flags & 0x01) != 0);
    }

    /// <summary>
    /// Reads n characters from p, clamped to the bytes left. Wide characters are UTF-16LE.
    /// Compressed characters are the low bytes of UTF-16 code units, so each byte maps directly to
    /// a char.
    /// </summary>
    private static string ReadChars(byte[] d, ref int p, int n, bool wide)
    {
      if (wide)
      {
        int cb = Math.Min(n * 2, d.Length - p);
        // Clearing the low bit drops a dangling half character when the data is cut mid-character.
        cb &= ~1;
        string v = Encoding.Unicode.GetString(d, p, cb);
        p += cb;
        return v;
      }
      int n2 = Math.Min(n, d.Length - p);
      StringBuilder sb = new StringBuilder(n2);
      for (int i = 0; i < n2; i++)
      {
        sb.Append((char)d[p + i]);
      }
      p += n2;
      return sb.ToString();
    }

    // ------------------------------------------------------------------ SST (+ CONTINUE records)

    private sealed class SstReader
    {
      /// <summary>
      /// The SST payload followed by each CONTINUE payload, read as one logical byte sequence. _b
      /// is the current block and _p is the position in it.
      /// </summary>
      private readonly List<byte[]> _blocks;
      private int _b;
      private int _p;

      public SstReader(List<byte[]> blocks)
      {
        _blocks = blocks;
      }

      private byte[] Cur
      {
        get { return _b < _blocks.Count ? _blocks[_b] : null; }
      }

      private void SkipExhaustedBlocks()
      {
        while (_b < _blocks.Count && _p >= _blocks[_b].Length)
        {
          _b++;
          _p = 0;
        }
      }

      /// <summary>
      /// Reports whether need more bytes exist from the current position across the remaining
      /// blocks, without moving the position.
      /// </summary>
      public bool Has(int need)
      {
        int b = _b, p = _p;
        while (b < _blocks.Count)
        {
          int avail = _blocks[b].Length - p;
          if (avail >= need)
          {
            return true;
          }
          need -= Math.Max(0, avail);
          b++;
          p = 0;
        }
        return false;
      }

      /// <summary>
      /// Moves into the next non-empty block when the current one is used up; running past the last
      /// block throws EndOfStreamException.
      /// </summary>
      public byte ReadByte()
      {
        SkipExhaustedBlocks();
        if (Cur == null)
        {
          throw new EndOfStreamException();
        }
        return Cur[_p++];
      }

      public int ReadUInt16()
      {
        // Little-endian, built from two byte reads so a value split across blocks is still
        // assembled correctly.
        return ReadByte() | (ReadByte() << 8);
      }

      public int ReadInt32()
      {
        return ReadUInt16() | (ReadUInt16() << 16);
      }

      /// <summary>
      /// Advances n bytes across block boundaries and stops silently at the end of the data.
      /// </summary>
      public void Skip(int n)
      {
        while (n > 0)
        {
          SkipExhaustedBlocks();
          if (Cur == null)
          {
            return;
          }
          int take = Math.Min(n, Cur.Length - _p);
          _p += take;
          n -= take;
        }
      }

      /// <summary>
      /// Reads one SST string: a character count, flags, optional rich-run count and phonetic size,
      /// the characters, then the skipped rich and phonetic data. Characters may span blocks.
      /// </summary>
      public string ReadXlString()
      {
        int cch = ReadUInt16();
        byte flags = ReadByte();
        bool wide = (flags & 0x01) != 0;
        int rich = (flags & 0x08) != 0 ? ReadUInt16() : 0;
        int ext = (flags & 0x04) != 0 ? ReadInt32() : 0;

        StringBuilder sb = new StringBuilder(cch);
        int remaining = cch;
        while (remaining > 0)
        {
          // When a string's characters cross into a CONTINUE block, that block begins with a fresh
          // option byte whose bit 0 sets the width for the rest of the string. Empty blocks are
          // passed over.
          if (_p >= (Cur == null ? 0 : Cur.Length))
          {
            // continuation: a fresh block and a fresh string-option byte
            _b++;
            _p = 0;
            if (Cur == null)
            {
              break;
            }
            if (Cur.Length == 0)
            {
              continue;
            }
            wide = (Cur[_p++] & 1) != 0;
          }
          byte[] blk = Cur;
          if (wide)
          {
            // Only whole UTF-16 characters are taken from this block; a leftover odd byte is
            // skipped by moving to the block end.
            int take = Math.Min(remaining, (blk.Length - _p) / 2);
            if (take == 0)
            {
              _p = blk.Length;
              continue;
            }
            sb.Append(Encoding.Unicode.GetString(blk, _p, take * 2));
            _p += take * 2;
            remaining -= take;
          }
          else
          {
            int take = Math.Min(remaining, blk.Length - _p);
            for (int i = 0; i < take; i++)
            {
              sb.Append((char)blk[_p + i]);
            }
            _p += take;
            remaining -= take;
          }
        }
        // Each rich-text run takes 4 bytes; the phonetic block size is in bytes. Both may cross
        // block boundaries without an option byte.
        Skip(rich * 4 + ext);
        return sb.ToString();
      }
    }

    /// <summary>
    /// Builds the shared string list that LABELSST records index into, with entries in file order.
    /// It returns an empty list if the header is incomplete and stops early if the data ends before
    /// the declared count.
    /// </summary>
    private static List<string> ParseSst(Record r)
    {
      List<byte[]> blocks = new List<byte[]>();
      blocks.Add(r.Data);
      blocks.AddRange(r.Continues);
      SstReader rd = new SstReader(blocks);
      List<string> list = new List<string>();
      if (!rd.Has(8))
      {
        return list;
      }
      // The header holds the total reference count, which is unused, then the number of unique
      // strings, which drives the loop.
      rd.Skip(4); // total SST reference count
      int count = rd.ReadInt32();
      for (int i = 0; i < count; i++)
      {
        // 3 bytes is the minimum string header: a 2-byte count plus the flags byte.
        if (!rd.Has(3))
        {
          break;
        }
        list.Add(rd.ReadXlString());
      }
      return list;
    }
  }
}
