using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NorvaNo.Bootstrap.Core.Install;

/// <summary>
/// Inspection of an RPM's header: pure .NET, no librpm, no shell-out. A clean install must
/// fail <i>before</i> anything is written (dry-run), which means the payload must be knowable
/// without installing it. The four <c>*inst</c>/<c>*un</c> scriptlet tag presences are what
/// make "RPM payload scripts: none" demonstrable.
/// </summary>
public static class RpmPackageInspector
{
    /// <summary>
    /// RPM header tag numbers, matched against the tag field of each index entry.
    /// </summary>
    private const int NAME = 1000;
    private const int VERSION = 1001;
    private const int RELEASE = 1002;
    private const int ARCH = 1022;
    private const int REQUIRENAME = 1049;
    private const int DIRINDEXES = 1116;
    private const int BASENAMES = 1117;
    private const int DIRNAMES = 1118;
    private const int PREIN = 1023;
    private const int POSTIN = 1024;
    private const int POSTUN = 1026;
    private const int PREUN = 1025;

    /// <summary>
    /// RPM index entry type codes; readers return nothing for a tag whose type does not match.
    /// </summary>
    private const int TYPE_STRING = 6;
    private const int TYPE_STRING_ARRAY = 8;
    private const int TYPE_I18NSTRING = 9;
    private const int TYPE_INT32 = 4;

    /// <summary>
    /// Read name/version/release/arch, dependencies, payload file list, and which
    /// pre/post install/uninstall scriptlets are present straight from the RPM header.
    /// </summary>
    public static RpmPackageInfo Inspect(string rpmPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rpmPath);
        // The whole package is read into memory, so memory use grows with the RPM size.
        var bytes = File.ReadAllBytes(rpmPath);

        // Lead: 96 bytes, magic ED AB EE DB.
        if (bytes.Length < 96
            || bytes[0] != 0xED || bytes[1] != 0xAB || bytes[2] != 0xEE || bytes[3] != 0xDB)
            throw new InvalidDataException($"'{rpmPath}' is not an RPM (bad lead magic).");

        // The 96-byte lead is followed by the signature header, which is skipped, and then the
        // main header.
        var pos = 96;
        pos = SkipHeader(bytes, pos);   // signature
        // Align8 rounds up to a multiple of 8, e.g. 1234 becomes 1240.
        pos = Align8(pos);              // signature is 8-byte aligned
        var header = ReadHeader(bytes, pos);

        string Str(int tag) => header.ReadString(bytes, tag);

        var requires = header.ReadStringArray(bytes, REQUIRENAME);
        var files = ReconstructFiles(bytes, header);
        // Only the presence of these tags is recorded, not the script bodies, so an empty
        // scriptlet still counts.
        var scriptletTags = new[] { PREIN, POSTIN, PREUN, POSTUN }
            .Where(header.Contains)
            .ToList();

        return new RpmPackageInfo(
            Name: Str(NAME),
            Version: Str(VERSION),
            Release: Str(RELEASE),
            Arch: Str(ARCH),
            Requires: requires,
            Files: files,
            ScriptletTags: scriptletTags);
    }

    private readonly record struct IndexEntry(int Type, int Offset, int Count);

    /// <summary>Parsed view over a header's tags. Index holds entries; StoreStart is the data store offset.</summary>
    private sealed class HeaderView
    {
        public required Dictionary<int, IndexEntry> Index { get; init; }
        public required int StoreStart { get; init; } // absolute file offset where data store begins

        public bool Contains(int tag) => Index.ContainsKey(tag);

        public string ReadString(byte[] bytes, int tag)
        {
            // A missing tag or one of the wrong type gives "" rather than an error, so absent
            // metadata never throws.
            if (!Index.TryGetValue(tag, out var ie)
                || ie.Type is not (TYPE_STRING or TYPE_I18NSTRING))
                return "";

            return ReadCString(bytes, StoreStart + ie.Offset);
        }

        /// <summary>Read a NUL-separated string array (TYPE_STRING_ARRAY) at the given tag.</summary>
        public List<string> ReadStringArray(byte[] bytes, int tag)
        {
            var arr = new List<string>();
            if (!Index.TryGetValue(tag, out var ie)
                || ie.Type is not (TYPE_STRING_ARRAY or TYPE_I18NSTRING))
                return arr;

            var pos = StoreStart + ie.Offset;
            for (var i = 0; i < ie.Count; i++)
            {
                if (pos >= bytes.Length)
                    throw new InvalidDataException($"RPM header tag {tag} string array extends past end of file.");
                var s = ReadCString(bytes, pos);
                arr.Add(s);
                // Advances by the UTF-8 byte length of the decoded text plus one for the NUL; this
                // stays on the byte boundary only for valid UTF-8.
                pos += Encoding.UTF8.GetByteCount(s) + 1; // advance past NUL
            }
            return arr;
        }

        /// <summary>Read fixed-width 32-bit integers (TYPE_INT32) at the given tag.</summary>
        public List<int> ReadInt32Array(byte[] bytes, int tag)
        {
            var arr = new List<int>();
            if (!Index.TryGetValue(tag, out var ie) || ie.Type != TYPE_INT32)
                return arr;

            var pos = StoreStart + ie.Offset;
            // The check is done in long so a large count cannot overflow into a negative value and
            // pass.
            if ((long)pos + (long)ie.Count * 4 > bytes.Length)
                throw new InvalidDataException($"RPM header tag {tag} int32 array extends past end of file.");
            for (var i = 0; i < ie.Count; i++)
            {
                arr.Add(BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(pos)));
                pos += 4;
            }
            return arr;
        }
    }

    /// <summary>Parse a header from the byte array at the given position.</summary>
    private static HeaderView ReadHeader(byte[] bytes, int pos)
    {
        VerifyHeaderMagic(bytes, pos);

        var (indexCount, dataSize) = ReadHeaderSizes(bytes, pos);
        var indexEntriesStart = pos + 16;
        // Each index entry is 16 bytes: tag, type, offset and count, all big-endian int32.
        var storeStart = indexEntriesStart + indexCount * 16; // data store follows index entries

        var index = new Dictionary<int, IndexEntry>(indexCount);
        for (var i = 0; i < indexCount; i++)
        {
            var ieOff = indexEntriesStart + i * 16;
            var tag = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(ieOff));
            var type = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(ieOff + 4));
            var off = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(ieOff + 8));
            var cnt = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(ieOff + 12));
            // The offset is checked against the data size, but the length of the data at that
            // offset is checked later by each reader.
            if (off < 0 || off > dataSize || cnt < 0)
                throw new InvalidDataException($"RPM header tag {tag} has an invalid offset or count.");
            // A repeated tag overwrites the earlier entry, so the last one wins.
            index[tag] = new IndexEntry(type, off, cnt);
        }

        return new HeaderView { Index = index, StoreStart = storeStart };
    }

    /// <summary>Advance past a header without parsing its tags (signature section only).</summary>
    private static int SkipHeader(byte[] bytes, int pos)
    {
        VerifyHeaderMagic(bytes, pos);

        var (indexCount, dataSize) = ReadHeaderSizes(bytes, pos);
        // The signature header's index and data are skipped as one block; its end may need 8-byte
        // alignment before the next header.
        return pos + 16 + indexCount * 16 + dataSize;
    }

    /// <summary>Read a header's index count and data size, ensuring both fit within the file.</summary>
    private static (int IndexCount, int DataSize) ReadHeaderSizes(byte[] bytes, int pos)
    {
        var indexCount = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(pos + 8));
        var dataSize = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(pos + 12));
        // The sum is computed in long so hostile sizes cannot wrap int and pass the bounds check.
        if (indexCount < 0 || dataSize < 0
            || (long)pos + 16 + (long)indexCount * 16 + dataSize > bytes.Length)
            throw new InvalidDataException($"RPM header at offset {pos} has invalid sizes.");
        return (indexCount, dataSize);
    }

    /// <summary>Verify header magic at the given position. Used by both ReadHeader and SkipHeader.</summary>
    private static void VerifyHeaderMagic(byte[] bytes, int pos)
    {
        // Requires the 16-byte preamble to fit before reading; only the first three magic bytes
        // are compared.
        if (pos + 16 > bytes.Length
            || bytes[pos] != 0x8E || bytes[pos + 1] != 0xAD || bytes[pos + 2] != 0xE8)
            throw new InvalidDataException($"RPM header magic not found at offset {pos}.");
    }

    /// <summary>Reconstruct absolute file paths from dirnames + dirindexes + basenames.</summary>
    private static List<string> ReconstructFiles(byte[] bytes, HeaderView header)
    {
        var basenames = header.ReadStringArray(bytes, BASENAMES);
        var dirnames = header.ReadStringArray(bytes, DIRNAMES);
        var dirindexes = header.ReadInt32Array(bytes, DIRINDEXES);

        var files = new List<string>(basenames.Count);
        for (var i = 0; i < basenames.Count; i++)
        {
            // A missing or short DIRINDEXES array maps the basename to directory 0; an
            // out-of-range index gives an empty directory.
            var dirIdx = i < dirindexes.Count ? dirindexes[i] : 0;
            var dir = dirIdx >= 0 && dirIdx < dirnames.Count ? dirnames[dirIdx] : "";
            // e.g. "/usr/bin/" plus "tool" gives "/usr/bin/tool".
            files.Add(dir + basenames[i]); // dirnames end with '/', basenames don't
        }
        return files;
    }

    /// <summary>Read a NUL-terminated C string starting at offset. Safe for UTF-8 multi-byte sequences.</summary>
    private static string ReadCString(byte[] bytes, int start)
    {
        // start equal to the length is allowed and returns an empty string; a missing NUL ends the
        // string at end of file.
        if (start < 0 || start > bytes.Length)
            throw new InvalidDataException($"RPM string offset {start} is outside the file.");
        var end = start;
        while (end < bytes.Length && bytes[end] != 0) end++;
        return Encoding.UTF8.GetString(bytes, start, end - start);
    }

    private static int Align8(int pos) => (pos + 7) & ~7;
}
