/*
 * Inspects an uploaded Office file before it is opened. It first reads only the central directory
 * of the ZIP container, bounding entry count and total declared size and rejecting unsafe names
 * and features. Then it rechecks every local header against its central entry. It inflates each
 * entry, requires the declared size and CRC-32 to match, and parses XML parts with DTDs disabled.
 * Any problem is thrown as a ContextImportException that carries its reason, and the cancellation
 * token is checked in each loop.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace TelsaVik.Context;

internal static partial class OfficePreflight
{
    /// <summary>
    /// Limit of 16 MiB, used both for the sum of declared uncompressed sizes and as the character
    /// cap for each parsed XML part.
    /// </summary>
    const int ExpandedCap = 16 * 1024 * 1024;

    public static void Validate(byte[] bytes, CancellationToken ct)
    {
        var span = bytes.AsSpan();
        // Files with the compound-file signature, as used by legacy binary and encrypted Office
        // documents, get their own error instead of Malformed.
        if (span.StartsWith((ReadOnlySpan<byte>)[0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]))
            throw Error(ContextImportError.OfficeProtectedOrLegacy);
        if (!span.StartsWith((ReadOnlySpan<byte>)[0x50, 0x4B, 0x03, 0x04]))
            throw Error(ContextImportError.Malformed);
        int eocd = -1;
        // The end-of-central-directory record is 22 bytes plus a comment of up to 65535 bytes, so
        // it can start no earlier than Length-65557. The scan runs backwards and accepts a match
        // only if its comment length reaches exactly to the end of the file. For input shorter
        // than 22 bytes the loop never runs and the result is Malformed.
        for (int i = bytes.Length - 22; i >= Math.Max(0, bytes.Length - 65557); i--)
            if (U32(span, i) == 0x06054B50 && i + 22 + U16(span, i + 20) == bytes.Length)
            {
                eocd = i;
                break;
            }
        if (eocd < 0)
            throw Error(ContextImportError.Malformed);
        var count = U16(span, eocd + 10);
        // Caps the number of entries at 2048 before any per-entry work is done.
        if (count > 2048)
            throw Error(ContextImportError.ArchiveTooLarge);
        // Nonzero disk numbers mean a split archive, and the entries on this disk must equal the
        // total.
        if (U16(span, eocd + 4) != 0 || U16(span, eocd + 6) != 0 || U16(span, eocd + 8) != count)
            throw Error(ContextImportError.UnsafeContent);
        // The checked cast throws rather than wrapping to a negative offset when the stored value
        // exceeds the int range.
        var offset = checked((int)U32(span, eocd + 16));
        var cdSize = U32(span, eocd + 12);
        // The central directory must end exactly where the end record begins, with no gap or
        // overlap.
        if (offset < 0 || offset + cdSize != eocd)
            throw Error(ContextImportError.Malformed);
        var entries = new List<Entry>(count);
        var names = new HashSet<string>(StringComparer.Ordinal);
        long expanded = 0;
        for (int index = 0; index < count; index++)
        {
            ct.ThrowIfCancellationRequested();
            if (offset + 46 > eocd || U32(span, offset) != 0x02014B50)
                throw Error(ContextImportError.Malformed);
            int flags = U16(span, offset + 8), method = U16(span, offset + 10);
            uint expectedCrc = U32(span, offset + 16), compressed = U32(span, offset + 20), uncompressed = U32(span, offset + 24);
            int nameLength = U16(span, offset + 28), extraLength = U16(span, offset + 30), commentLength = U16(span, offset + 32);
            uint externalAttributes = U32(span, offset + 38), localOffset = U32(span, offset + 42);
            // Rejects encryption flag bits, any method other than stored (0) or deflate (8), a
            // nonzero start disk, Zip64 size markers, local headers that do not lie before the
            // central directory, empty names, and records that would run past the end record.
            if ((flags & 0x41) != 0 || (method != 0 && method != 8) || U16(span, offset + 34) != 0 || compressed == uint.MaxValue || uncompressed == uint.MaxValue || localOffset >= U32(span, eocd + 16) || nameLength == 0 || offset + 46 + nameLength + extraLength + commentLength > eocd)
                throw Error(ContextImportError.UnsafeContent);
            string name;
            // The strict decoder throws on invalid UTF-8, which is turned into UnsafeContent.
            try { name = new UTF8Encoding(false, true).GetString(span.Slice(offset + 46, nameLength)); }
            catch (DecoderFallbackException) { throw Error(ContextImportError.UnsafeContent); }
            // Absolute paths, backslashes, drive colons, NULs, dot segments and duplicate names
            // are refused. The ordinal set compares names exactly.
            if (name.StartsWith('/') || name.IndexOfAny(['\\', ':', '\0']) >= 0 || name.Split('/').Any(p => p == "." || p == "..") || !names.Add(name))
                throw Error(ContextImportError.UnsafeContent);
            // The upper 16 bits hold Unix mode bits. Only "none", directory (0x4000) and regular
            // file (0x8000) pass, which excludes links and devices.
            uint fileType = externalAttributes >> 16 & 0xF000;
            if (fileType != 0 && fileType != 0x4000 && fileType != 0x8000 || name.Contains("vbaProject", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw Error(ContextImportError.UnsafeContent);
            // The declared sizes are summed here. Because each entry is later forced to inflate to
            // exactly its declared size, this cap also bounds the real output.
            expanded += uncompressed;
            if (expanded > ExpandedCap)
                throw Error(ContextImportError.ArchiveTooLarge);
            entries.Add(new(name, flags, method, expectedCrc, compressed, uncompressed, (int)localOffset));
            offset += 46 + nameLength + extraLength + commentLength;
        }
        if (offset != eocd)
            throw Error(ContextImportError.Malformed);
        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            int lo = entry.Offset;
            // The local header must exist inside the data area and agree with the central entry on
            // flags and method.
            if (lo < 0 || lo + 30 > eocd || U32(span, lo) != 0x04034B50 || U16(span, lo + 6) != entry.Flags || U16(span, lo + 8) != entry.Method)
                throw Error(ContextImportError.Malformed);
            // Local name and extra lengths are read again here because they may differ from the
            // central record.
            int nameLength = U16(span, lo + 26), dataOffset = lo + 30 + nameLength + U16(span, lo + 28);
            // The entry's data must end before the central directory, and the local name must
            // equal the central name.
            if (dataOffset + entry.Compressed > U32(span, eocd + 16) || lo + 30 + nameLength > bytes.Length || Encoding.UTF8.GetString(span.Slice(lo + 30, nameLength)) != entry.Name)
                throw Error(ContextImportError.Malformed);
            using var compressedStream = new MemoryStream(bytes, dataOffset, (int)entry.Compressed, false);
            using var output = new MemoryStream();
            if (entry.Method == 0)
            {
                if (entry.Compressed != entry.Uncompressed)
                    throw Error(ContextImportError.Malformed);
                output.Write(span.Slice(dataOffset, (int)entry.Compressed));
            }
            else using (var stream = new System.IO.Compression.DeflateStream(compressedStream, System.IO.Compression.CompressionMode.Decompress, true))
            {
                var buffer = new byte[8192];
                int read;
                while ((read = stream.Read(buffer)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    // Stops as soon as output would pass the declared size, so a small entry
                    // cannot inflate without limit.
                    if (output.Length + read > entry.Uncompressed)
                        throw Error(ContextImportError.Malformed);
                    output.Write(buffer, 0, read);
                }
            }
            if (output.Length != entry.Uncompressed)
                throw Error(ContextImportError.Malformed);
            var decompressed = output.ToArray();
            if (Crc(decompressed) != entry.Crc)
                throw Error(ContextImportError.Malformed);
            // Only .xml and .rels parts are parsed; other parts get just the size and CRC checks.
            if (entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || entry.Name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                ValidateXml(decompressed, ct);
        }
    }

    static void ValidateXml(byte[] bytes, CancellationToken ct)
    {
        // A UTF-16 byte order mark selects little- or big-endian decoding; anything else is
        // decoded as UTF-8.
        string? text = bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]) ? Encoding.Unicode.GetString(bytes) : bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF]) ? Encoding.BigEndianUnicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);
        // A textual scan for DOCTYPE or ENTITY runs before parsing. A NUL is accepted only in
        // UTF-16 input, where it is normal.
        if (text.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) || text.Contains("<!ENTITY", StringComparison.OrdinalIgnoreCase) || text.Contains('\0') && !bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]) && !bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF]))
            throw Error(ContextImportError.UnsafeContent);
        // Reads the encoding pseudo-attribute from the XML declaration, if there is one. Names
        // other than UTF-8 or UTF-16 are rejected.
        var declaration = XmlEncoding().Match(text);
        if (declaration.Success && !declaration.Groups[1].Value.Equals("UTF-8", StringComparison.OrdinalIgnoreCase) && !declaration.Groups[1].Value.Equals("UTF-16", StringComparison.OrdinalIgnoreCase))
            throw Error(ContextImportError.UnsafeContent);
        // DTDs are prohibited, no resolver is set and entity expansion is zero, so the reader
        // cannot fetch or expand anything.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersFromEntities = 0, MaxCharactersInDocument = ExpandedCap };
        using var stream = new MemoryStream(bytes, false);
        using var reader = XmlReader.Create(stream, settings);
        int elements = 0;
        while (reader.Read())
        {
            // Runs whenever the element count is a multiple of 1024, which means on every node
            // until the next element raises the count.
            if ((elements & 1023) == 0) ct.ThrowIfCancellationRequested();
            // Nesting deeper than 64 levels or more than four million elements counts as too
            // large.
            if (reader.Depth > 64 || (reader.NodeType == XmlNodeType.Element && ++elements > 4_000_000)) throw Error(ContextImportError.ArchiveTooLarge);
        }
    }
    [GeneratedRegex("<\\?xml[^>]*encoding\\s*=\\s*['\"]([^'\"]+)['\"]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex XmlEncoding();
    /// <summary>
    /// Slice throws ArgumentOutOfRangeException for a read past the buffer.
    /// </summary>
    static ushort U16(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
    static uint U32(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
    /// <summary>
    /// Bitwise CRC-32 with the reflected polynomial 0xEDB88320, initial value all ones and a final
    /// inversion, matching the ZIP checksum.
    /// </summary>
    static uint Crc(byte[] bytes) { uint crc = uint.MaxValue; foreach (var b in bytes) { crc ^= b; for (int i = 0; i < 8; i++) crc = crc >> 1 ^ ((crc & 1) == 0 ? 0 : 0xEDB88320); } return ~crc; }
    static ContextImportException Error(ContextImportError error) => new(error);
    /// <summary>
    /// Offset is the position of the local header, taken from the central directory.
    /// </summary>
    private sealed record Entry(string Name, int Flags, int Method, uint Crc, uint Compressed, uint Uncompressed, int Offset);
}
