/*
 * Bounds how much a PDF's Flate-compressed non-image streams can inflate. It finds each stream
 * keyword and its endstream, locates the stream's dictionary, and inflates the data, first as zlib
 * and then as raw deflate, counting only bytes. A total above 128 MiB, or one stream above 32 MiB,
 * is rejected as unsafe.
 */
using System.Text.RegularExpressions;

namespace TelsaVik.Context;

internal static partial class PdfSafety
{
    public static void Check(byte[] bytes, CancellationToken ct)
    {
        // Latin-1 maps each byte to one char, so string indexes double as byte offsets into bytes.
        string text = System.Text.Encoding.Latin1.GetString(bytes);
        var index = 0;
        long expanded = 0;
        while ((index = text.IndexOf("stream", index, StringComparison.Ordinal)) >= 0)
        {
            ct.ThrowIfCancellationRequested();
            // The stream dictionary is taken as the "<<" that opens the dictionary closed just before
            // the keyword, skipping nested dictionaries such as decode parameters, within 4096 chars.
            var dictionaryStart = DictionaryStart(text, index);
            var end = text.IndexOf("endstream", index + 6, StringComparison.Ordinal);
            // A stream keyword without a later endstream ends the scan.
            if (end < 0) break;
            var dictionary = dictionaryStart < 0 ? "" : text[dictionaryStart..index];
            // Without a dictionary the empty string matches no filter, so that stream is not
            // counted.
            if (FlateFilter().IsMatch(dictionary) && !ImageSubtype().IsMatch(dictionary))
            {
                var start = index + 6;
                // Skips the end-of-line after the keyword (CRLF, LF or a lone CR) so inflation
                // starts at the data.
                if (start < text.Length && text[start] == '\r') start++;
                if (start < text.Length && text[start] == '\n') start++;
                // If both formats fail with invalid data, the stream adds nothing to the total.
                var actual = Count(bytes, start, end - start, true, ct) ?? Count(bytes, start, end - start, false, ct);
                expanded += actual ?? 0;
                if (expanded > 128L * 1024 * 1024)
                    throw new ContextImportException(ContextImportError.UnsafeContent);
            }
            index = end + 9;
        }
    }

    static int DictionaryStart(string text, int index)
    {
        var depth = 0;
        for (var i = index - 2; i >= Math.Max(0, index - 4096); i--)
        {
            // Walks backwards, adding a level for each ">>" and removing one for each "<<". For
            // "<< /DecodeParms << /P 1 >> >>stream" the depth goes 1, 2, 1, 0, and the outer "<<"
            // is returned.
            if (text[i] == '>' && text[i + 1] == '>') { depth++; i--; }
            else if (text[i] == '<' && text[i + 1] == '<') { if (--depth <= 0) return i; i--; }
        }
        return -1;
    }

    static long? Count(byte[] bytes, int start, int length, bool zlib, CancellationToken ct)
    {
        try
        {
            using var compressed = new MemoryStream(bytes, start, length, false);
            using Stream stream = zlib ? new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionMode.Decompress) : new System.IO.Compression.DeflateStream(compressed, System.IO.Compression.CompressionMode.Decompress);
            var buffer = new byte[8192];
            long total = 0;
            int read;
            while ((read = stream.Read(buffer)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                total += read;
                // This exception is not an InvalidDataException, so it escapes the catch below
                // rather than triggering the fallback.
                if (total > 32L * 1024 * 1024)
                    throw new ContextImportException(ContextImportError.UnsafeContent);
            }
            return total;
        }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Matches the full and abbreviated Flate filter names.
    /// </summary>
    [GeneratedRegex("/(?:FlateDecode|Fl)\\b", RegexOptions.CultureInvariant)]
    private static partial Regex FlateFilter();

    [GeneratedRegex("/Subtype\\s*/Image\\b", RegexOptions.CultureInvariant)]
    private static partial Regex ImageSubtype();
}
