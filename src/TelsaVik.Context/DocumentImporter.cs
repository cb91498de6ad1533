/*
 * Turns one file into ContextSegments plus a ContextAttachment that describes them. ImportAsync
 * picks the format from the file extension and enforces the byte limits. It then builds a Reader
 * on a pool thread and calls one of its format methods; Office and PDF input is checked by a
 * preflight step first. Each format feeds Chunks for running text or Table for rows, and both go
 * through Add, which enforces the segment cap. The Reader's counters become the import summary.
 * Unexpected parser failures are reported as Unreadable, while ContextImportException and
 * cancellation pass through unchanged.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace TelsaVik.Context;

/// <summary>
/// Reads one xlsx, csv, pdf, docx or txt file into segments the planner can rank: a spreadsheet or
/// table row with its cells, or up to 600 runes of running text with its page or paragraph.
/// </summary>
public sealed partial class DocumentImporter
{
    // The same limits ContextProfile.Validate holds an attachment to.
    internal const long MaxSourceBytes = 8 * 1024 * 1024, MaxStoredBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Add throws once this many segments exist. The limit covers all sheets, tables or pages of
    /// one file together.
    /// </summary>
    internal const int MaxSegments = 50_000;
    /// <summary>
    /// ChunkRunes bounds one text segment; CellRunes bounds one table cell before an ellipsis is
    /// added.
    /// </summary>
    const int ChunkRunes = 600, CellRunes = 1_000;

    /// <summary>
    /// Makes code page 1251 available to Decode. On .NET Core, Encoding.GetEncoding(1251) throws
    /// without a registered provider.
    /// </summary>
    static DocumentImporter() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Normalized words that mark a price column, in Russian, Kazakh and English.</summary>
    public static IReadOnlyList<string> PriceWords { get; } = Words("price cost цена цены стоимость прайс баға құны");
    /// <summary>
    /// HeaderHas matches these as prefixes after both sides are normalized, so a header word that
    /// merely begins with one of them also matches.
    /// </summary>
    static readonly string[] KeyWords = Words("sku id code article артикул код коды"),
        NameWords = Words("name product item title service наименование название товар продукт услуга атауы өнім тауар қызмет"),
        InternalWords = Words("internal margin маржа себестоимость закупка закупочная ішкі");

    /// <summary>One line of "Header: value" pairs in column order, so a row rendered from all its cells equals its text.</summary>
    public static string Render(IEnumerable<ContextCell> cells) =>
        string.Join("; ", cells.OrderBy(c => c.Column).Select(c => c.Header.Length > 0 ? c.Header + ": " + c.Value : c.Value));

    /// <summary>
    /// Stores nothing itself; every rejection it recognizes is thrown as ContextImportException
    /// with its reason.
    /// </summary>
    public async Task<ContextDocument> ImportAsync(string path, CancellationToken ct)
    {
        // Only the extension decides the format. Content that a parser then cannot read is
        // reported below as Unreadable.
        var format = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".xlsx" => ContextDocumentFormat.Xlsx, ".csv" => ContextDocumentFormat.Csv, ".pdf" => ContextDocumentFormat.Pdf,
            ".docx" => ContextDocumentFormat.Docx, ".txt" => ContextDocumentFormat.Txt,
            _ => throw new ContextImportException(ContextImportError.Unsupported)
        };
        // Checked against file metadata first, so an oversized file is never loaded. Checked again
        // on the bytes, because the file can change between the two steps.
        if (new FileInfo(path).Length > MaxSourceBytes) throw new ContextImportException(ContextImportError.TooLarge);
        var bytes = await File.ReadAllBytesAsync(path, ct);
        if (bytes.Length > MaxSourceBytes) throw new ContextImportException(ContextImportError.TooLarge);
        if (bytes.Length == 0) throw new ContextImportException(ContextImportError.Empty);
        // Parsing is CPU-bound, so it leaves the caller's thread.
        var reader = await Task.Run(() =>
        {
            // Created inside the task, so its segments and counters belong to this one import.
            var result = new Reader(ct);
            try
            {
                switch (format)
                {
                    case ContextDocumentFormat.Xlsx: OfficePreflight.Validate(bytes, ct); result.Spreadsheet(bytes); break;
                    case ContextDocumentFormat.Docx: OfficePreflight.Validate(bytes, ct); result.Word(bytes); break;
                    case ContextDocumentFormat.Pdf: PdfSafety.Check(bytes, ct); result.Pdf(bytes); break;
                    default: result.Text(bytes, format == ContextDocumentFormat.Csv); break;
                }
            }
            catch (Exception ex) when (ex is not (ContextImportException or OperationCanceledException))
            {
                // Keeps the parser's exception as the inner exception and passes an empty detail
                // string.
                throw new ContextImportException(ContextImportError.Unreadable, "", ex);
            }
            return result;
        }, ct);
        // A file that parses but yields nothing is Empty, for example a table holding only a
        // header row, or text made only of blank paragraphs.
        if (reader.Segments.Count == 0) throw new ContextImportException(ContextImportError.Empty);
        // Measures the segments as the store's serializer writes them, and checks that size
        // against MaxStoredBytes.
        var stored = JsonSerializer.SerializeToUtf8Bytes(reader.Segments, ContextProfileStore.Json).LongLength;
        if (stored > MaxStoredBytes) throw new ContextImportException(ContextImportError.TooLarge);
        // The id is new on every import, so importing the same file twice gives two attachments
        // with the same hash.
        var attachment = new ContextAttachment(Guid.NewGuid(), Path.GetFileName(path), format, DateTimeOffset.UtcNow, bytes.Length,
            Convert.ToHexStringLower(SHA256.HashData(bytes)), stored, reader.Segments.Count,
            reader.Segments.Sum(s => ContextText.Runes(s.Text)), reader.Summary());
        return new ContextDocument(attachment, reader.Segments);
    }

    /// <summary>
    /// Splits on single spaces only, so the word lists above must be separated by exactly one
    /// space.
    /// </summary>
    static string[] Words(string words) => words.Split(' ').Select(ContextText.Normalize).ToArray();

    /// <summary>
    /// Underscores, hyphens, dots, slashes and parentheses split the normalized header into words.
    /// A header matches when any word begins with a listed word. Empty pieces from adjacent
    /// separators never match.
    /// </summary>
    static bool HeaderHas(string header, string[] words) =>
        ContextText.Normalize(header).Split(' ', '_', '-', '.', '/', '(', ')').Any(w => words.Any(k => w.Length > 0 && w.StartsWith(k, StringComparison.Ordinal)));

    /// <summary>
    /// Returns the decoded text together with the name of the encoding used; that name becomes the
    /// summary's Encoding.
    /// </summary>
    static (string Text, string Name) Decode(byte[] bytes)
    {
        // A BOM decides the encoding and is stripped. These decoders replace invalid sequences
        // rather than throw, so only BOM-less input can fall back to 1251.
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return (Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3), "utf-8");
        if (bytes is [0xFF, 0xFE, ..]) return (Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2), "utf-16");
        if (bytes is [0xFE, 0xFF, ..]) return (Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2), "utf-16BE");
        // Without a BOM, text that is not valid UTF-8 is taken as Windows Cyrillic, as older exports are.
        try { return (new UTF8Encoding(false, true).GetString(bytes), "utf-8"); }
        catch (DecoderFallbackException) { return (Encoding.GetEncoding(1251).GetString(bytes), "windows-1251"); }
    }

    /// <summary>
    /// Splits paragraphs at a line break, then a line of only spaces or tabs, then another break.
    /// Text reaches it with \n line ends only.
    /// </summary>
    [GeneratedRegex(@"\n[ \t]*\n", RegexOptions.CultureInvariant)]
    private static partial Regex BlankLine();

    /// <summary>
    /// Matches quoted literals, bracketed sections and backslash escapes in a number format code,
    /// so their letters are not taken for date parts. For example, the d in a colour section such
    /// as [Red] would otherwise mark a number format as a date.
    /// </summary>
    [GeneratedRegex("\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", RegexOptions.CultureInvariant)]
    private static partial Regex FormatLiteral();

    /// <summary>
    /// Each format method appends to Segments and raises the counters that Summary reports. Nothing
    /// resets them, so one Reader describes one file.
    /// </summary>
    sealed class Reader(CancellationToken ct)
    {
        public readonly List<ContextSegment> Segments = [];
        /// <summary>
        /// An ordinal sorted set, so each skipped internal header is reported once, in a stable
        /// order.
        /// </summary>
        readonly SortedSet<string> internalColumns = new(StringComparer.Ordinal);
        /// <summary>
        /// hiddenSkipped counts hidden sheets and hidden rows together.
        /// </summary>
        int sheets, pages, rows, formulaValues, formulasSkipped, hiddenSkipped, shortened;
        /// <summary>
        /// Set only for csv and txt input; it stays null for the other formats.
        /// </summary>
        string? encoding;

        public ContextImportSummary Summary() => new()
        {
            Sheets = sheets, Pages = pages, Rows = rows, FormulaValues = formulaValues, FormulasSkipped = formulasSkipped,
            HiddenSkipped = hiddenSkipped, Shortened = shortened, Encoding = encoding, InternalColumnsSkipped = internalColumns.ToArray()
        };

        void Add(ContextSegment segment)
        {
            // Throws on the attempt to add segment number MaxSegments + 1, so exactly MaxSegments
            // segments are allowed.
            if (Segments.Count == MaxSegments) throw new ContextImportException(ContextImportError.TooManySegments);
            Segments.Add(segment);
        }

        /// <summary>Running text in pieces of whole words up to ChunkRunes; a longer single word is cut and counted as shortened.</summary>
        void Chunks(string text, string locator)
        {
            // Cancellation is checked once per block of text, not once per word.
            ct.ThrowIfCancellationRequested();
            var current = new StringBuilder();
            var runes = 0;
            // Empty pieces are dropped, so runs of spaces never add to the rune count.
            foreach (var word in ContextText.Compact(ContextText.Valid(text)).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var length = ContextText.Runes(word);
                // Example: with 598 runes buffered, a 2-rune word would make 601 with its space,
                // so the buffer is emitted and the word starts the next chunk. A 1-rune word still
                // fits, at exactly 600.
                if (runes > 0 && runes + 1 + length > ChunkRunes) { Add(new(current.ToString(), locator)); current.Clear(); runes = 0; }
                // An overlong word has already flushed any buffer via the line above. It then
                // fills a chunk alone with its first 600 runes, and the next word flushes that
                // chunk, because runes is already at the limit.
                if (length > ChunkRunes) { shortened++; current.Append(ContextText.Take(word, ChunkRunes)); runes = ChunkRunes; continue; }
                // The separating space counts as one rune toward the limit.
                if (runes > 0) { current.Append(' '); runes++; }
                current.Append(word);
                runes += length;
            }
            // Emits the last partial chunk; text with no words adds nothing.
            if (runes > 0) Add(new(current.ToString(), locator));
        }

        /// <summary>
        /// The first non-empty row of a table is its header; every later row with a value becomes a
        /// segment named and keyed by the columns whose headers say so.
        /// </summary>
        void Table(IEnumerable<(int Index, IEnumerable<(int Column, string Value, bool Formula)> Cells)> source, string? table, Func<int, string> locator)
        {
            // Stays null until the first row that has a non-empty cell. That row becomes the
            // header and is not itself a segment.
            Dictionary<int, string>? headers = null;
            foreach (var (index, raw) in source)
            {
                ct.ThrowIfCancellationRequested();
                // Cells that are empty after cleaning are dropped, so a row of blanks becomes
                // neither the header nor a segment.
                var values = raw.Select(c => (c.Column, Value: ContextText.Compact(ContextText.Valid(c.Value)), c.Formula)).Where(c => c.Value.Length > 0).ToArray();
                if (values.Length == 0) continue;
                // Keys are column numbers. A later cell in a column where the header row was empty
                // gets an empty header and renders as its bare value. Two header cells with the
                // same column make ToDictionary throw, which ImportAsync reports as Unreadable.
                if (headers is null) { headers = values.ToDictionary(c => c.Column, c => c.Value); continue; }
                var cells = new List<ContextCell>();
                foreach (var (column, value, formula) in values)
                {
                    var header = headers.GetValueOrDefault(column, "");
                    // A column whose header matches an internal word is left out of the segment
                    // entirely, and its header is recorded for the summary.
                    if (HeaderHas(header, InternalWords)) { internalColumns.Add(header); continue; }
                    var text = value;
                    // The ellipsis is added after the first 1,000 runes, so a cut cell holds one
                    // character more than CellRunes.
                    if (ContextText.Runes(text) > CellRunes) { shortened++; text = ContextText.Take(text, CellRunes) + "…"; }
                    cells.Add(new(column, header, text, formula));
                }
                // A row whose only values sat in internal columns yields no segment and is not
                // counted in rows.
                if (cells.Count == 0) continue;
                // Example: for the cells SKU A1 and Price 100, the key is A1. The name falls back
                // to the first other cell that holds a letter, and 100 has none, so Name stays
                // null.
                var key = cells.FirstOrDefault(c => HeaderHas(c.Header, KeyWords));
                var name = cells.FirstOrDefault(c => c != key && HeaderHas(c.Header, NameWords))
                    ?? cells.FirstOrDefault(c => c != key && c.Value.Any(char.IsLetter));
                // Counts rows across every sheet and table of the file.
                rows++;
                // The text is Render of the kept cells, so Text and Cells always agree.
                Add(new(Render(cells), locator(index)) { Table = table, Cells = cells, Key = key?.Value, Name = name?.Value });
            }
        }

        public void Spreadsheet(byte[] bytes)
        {
            // Opened read-only over a non-writable stream on the in-memory bytes.
            using var document = SpreadsheetDocument.Open(new MemoryStream(bytes, false), false);
            var book = document.WorkbookPart ?? throw new ContextImportException(ContextImportError.Malformed);
            // A workbook without a shared string table gets an empty array, so every shared-string
            // cell then reads as empty.
            var shared = book.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(i => i.InnerText).ToArray() ?? [];
            var styles = book.WorkbookStylesPart?.Stylesheet;
            // Indexed by a cell's style index to give its number format id. A missing id counts as
            // 0.
            var formats = styles?.CellFormats?.Elements<CellFormat>().Select(f => f.NumberFormatId?.Value ?? 0).ToArray() ?? [];
            var custom = styles?.NumberingFormats?.Elements<DocumentFormat.OpenXml.Spreadsheet.NumberingFormat>()
                .ToDictionary(n => n.NumberFormatId?.Value ?? 0, n => FormatLiteral().Replace(n.FormatCode?.Value ?? "", "").ToLowerInvariant()) ?? [];
            // Built-in formats 14-22 and custom codes with day or year parts show dates, which are stored as day numbers.
            bool IsDate(uint style) => style < formats.Length && formats[style] is var id
                && (id is >= 14 and <= 22 || custom.TryGetValue(id, out var code) && (code.Contains('d') || code.Contains('y')));
            // Sheets are visited in workbook order, and that order also numbers unnamed sheets.
            foreach (var sheet in book.Workbook?.Sheets?.Elements<Sheet>() ?? [])
            {
                // Any state other than Visible, including very hidden, skips the sheet and counts
                // it.
                if (sheet.State is { } state && state.Value != SheetStateValues.Visible) { hiddenSkipped++; continue; }
                // A sheet whose relationship does not lead to a worksheet part, such as a chart
                // sheet, is skipped without being counted.
                if (sheet.Id?.Value is not { } id || book.GetPartById(id) is not WorksheetPart part) continue;
                sheets++;
                // sheets is incremented first, so an unnamed sheet that is the third one read is
                // called Sheet3.
                var name = sheet.Name?.Value ?? "Sheet" + sheets;
                // Lazy filter: hidden rows are counted only as Table enumerates them.
                var visible = part.Worksheet?.Descendants<Row>().Where(r =>
                {
                    if (r.Hidden?.Value != true) return true;
                    hiddenSkipped++;
                    return false;
                }) ?? [];
                // Locators use the row's own index, so they match the spreadsheet's row numbers. A
                // row without an index is reported as row 0.
                Table(visible.Select(r => ((int)(r.RowIndex?.Value ?? 0), r.Elements<Cell>().Select((c, i) => Cell(c, i + 1)))),
                    name, row => $"{name}, row {row}");
            }

            // A cell without a reference takes its position in the row.
            (int Column, string Value, bool Formula) Cell(Cell cell, int position)
            {
                // Only the leading letters of a reference such as AB12 matter.
                var letters = (cell.CellReference?.Value ?? "").TakeWhile(char.IsAsciiLetter).ToArray();
                // Base 26 with A as 1: Z is 26, AA is 27, and AB is 1*26+2 = 28.
                var column = letters.Length == 0 ? position : letters.Aggregate(0, (n, c) => n * 26 + char.ToUpperInvariant(c) - 'A' + 1);
                var formula = cell.CellFormula is not null;
                var raw = cell.CellValue?.Text;
                var type = cell.DataType?.Value;
                // Inline strings are read from their own element even without a cached value.
                // Error cells, cells with no value and out-of-range shared indexes become null. A
                // date-styled whole number prints as a date alone, while 45000.5 has a fraction
                // and also prints the time.
                string? value = type == CellValues.InlineString ? cell.InlineString?.InnerText
                    : raw is null || type == CellValues.Error ? null
                    : type == CellValues.SharedString ? int.TryParse(raw, out var s) && s >= 0 && s < shared.Length ? shared[s] : null
                    : type == CellValues.Boolean ? raw == "1" ? "TRUE" : "FALSE"
                    : (type is null || type == CellValues.Number) && IsDate(cell.StyleIndex?.Value ?? 0)
                        && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var day) && day is > -657435 and < 2958466
                        ? DateTime.FromOADate(day).ToString(day % 1 == 0 ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    : raw;
                // A formula counts by its cached result; one saved without a result cannot be computed here.
                if (formula && value is null) formulasSkipped++;
                else if (formula) formulaValues++;
                // A formula without a cached result comes back empty with Formula false, so Table
                // drops it as an empty cell.
                return (column, value ?? "", formula && value is not null);
            }
        }

        public void Word(byte[] bytes)
        {
            using var document = WordprocessingDocument.Open(new MemoryStream(bytes, false), false);
            // A package with no main document body is Malformed.
            var body = document.MainDocumentPart?.Document?.Body ?? throw new ContextImportException(ContextImportError.Malformed);
            int paragraphs = 0, tables = 0;
            // Only top-level body children are walked, so a table wrapped in a content control is
            // read as paragraphs rather than rows.
            foreach (var element in body.ChildElements)
            {
                if (element is DocumentFormat.OpenXml.Wordprocessing.Table table)
                {
                    // Tables are numbered in document order, starting at 1.
                    var number = ++tables;
                    // Rows and cells are numbered by position from 1, with the header row counted.
                    // Cell text is InnerText, and no cell is marked as a formula.
                    Table(table.Elements<TableRow>().Select((r, i) => (i + 1, r.Elements<TableCell>().Select((c, column) => (column + 1, c.InnerText, false)))),
                        $"table {number}", row => $"table {number}, row {row}");
                    continue;
                }
                // Content controls wrap their paragraphs, so paragraphs are taken from any block.
                foreach (var paragraph in element is Paragraph p ? [p] : element.Descendants<Paragraph>())
                    if (!string.IsNullOrWhiteSpace(paragraph.InnerText)) Chunks(paragraph.InnerText, $"paragraph {++paragraphs}");
            }
        }

        /// <summary>
        /// Each page goes through Chunks with its own page number as locator, so no chunk spans two
        /// pages.
        /// </summary>
        public void Pdf(byte[] bytes)
        {
            // Opened from the bytes only after PdfSafety.Check has passed them.
            using var document = PdfDocument.Open(bytes);
            foreach (var page in document.GetPages())
            {
                pages++;
                Chunks(ContentOrderTextExtractor.GetText(page), $"page {page.Number}");
            }
        }

        public void Text(byte[] bytes, bool csv)
        {
            (var text, encoding) = Decode(bytes);
            // A NUL character after decoding is taken as binary content and rejected.
            if (text.Contains('\0')) throw new ContextImportException(ContextImportError.Unreadable);
            // Windows and lone carriage-return line endings both become \n before csv parsing or
            // paragraph splitting.
            text = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            if (csv)
            {
                // Rows are numbered by record, which matches the line number only when no quoted
                // field spans lines.
                Table(Csv(text).Select((r, i) => (i + 1, r.Select((v, column) => (column + 1, v, false)))), null, row => $"row {row}");
                return;
            }
            var number = 0;
            foreach (var paragraph in BlankLine().Split(text))
                if (!string.IsNullOrWhiteSpace(paragraph)) Chunks(paragraph, $"paragraph {++number}");
        }

        /// <summary>
        /// RFC 4180 records with the delimiter (comma, semicolon or tab) most frequent on the first
        /// line; a quote inside an unquoted field, text after a closing quote or an unclosed quote is
        /// reported with its line.
        /// </summary>
        static List<string[]> Csv(string text)
        {
            // Only the first line, quotes included, picks the delimiter. On a tie MaxBy keeps the
            // earliest candidate, so a line with none of them is parsed as comma-separated.
            var first = text.Split('\n', 2)[0];
            var delimiter = new[] { ',', ';', '\t' }.MaxBy(d => first.Count(c => c == d));
            var records = new List<string[]>();
            var record = new List<string>();
            var field = new StringBuilder();
            // quoted means inside a quoted field. closed means that field's closing quote was
            // seen, so only a delimiter or a line end may follow.
            bool quoted = false, closed = false;
            // line counts every \n seen, including those inside quotes. start keeps the line where
            // a quoted field opened, for the unclosed-quote error.
            int line = 1, start = 1;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quoted)
                {
                    // Inside quotes a doubled quote stands for one literal quote, and delimiters
                    // and newlines are kept as field text.
                    if (c != '"') { if (c == '\n') line++; field.Append(c); }
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else (quoted, closed) = (false, true);
                }
                else if (c == delimiter || c == '\n')
                {
                    record.Add(field.ToString());
                    field.Clear();
                    closed = false;
                    // Every unquoted newline ends a record, so a blank line gives a record with
                    // one empty field, which Table then skips.
                    if (c == '\n') { records.Add([.. record]); record.Clear(); line++; }
                }
                else if (c == '"' && field.Length == 0 && !closed) { quoted = true; start = line; }
                else if (c == '"' || closed) throw new ContextImportException(ContextImportError.Malformed, $"csv_quote line {line}");
                else field.Append(c);
            }
            // Reports the line on which the unclosed field began.
            if (quoted) throw new ContextImportException(ContextImportError.Malformed, $"csv_quote line {start}");
            // Keeps a final record that has no trailing newline. Text ending in \n adds no extra
            // empty record.
            if (field.Length > 0 || record.Count > 0) { record.Add(field.ToString()); records.Add([.. record]); }
            return records;
        }
    }
}
