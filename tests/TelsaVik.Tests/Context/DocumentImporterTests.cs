/*
 * Tests DocumentImporter on real xlsx, docx, pdf, csv and txt files. The files are built with the
 * OpenXML SDK, PdfPig, zip archives and raw bytes in a temporary folder. Each format is checked
 * for the segments it yields, their locators, keys and names, and the attachment summary. Then
 * come the refusals: too large, empty, unsupported, malformed or unsafe files, including archive
 * and PDF decompression cases. The last tests check that ContextPlanner picks the row a question
 * asks about and that every import error has a localized string. Xlsx and PriceList are internal
 * static, so they can be used outside this class.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using TelsaVik.Context;
using TelsaVik.Core.Localization;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace TelsaVik.Tests.Context;

public sealed class DocumentImporterTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("ctx-import-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Writes the bytes into the test folder and returns the path. Because this method is named
    /// File, the class has to call System.IO.File by its full name.
    /// </summary>
    string File(string name, byte[] bytes)
    {
        var path = Path.Combine(dir, name);
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Sheets of rows; a row whose first cell starts with "~" is hidden, "=f|v" is a formula with cached value v.</summary>
    internal static string Xlsx(string path, params (string Name, bool Hidden, string[][] Rows)[] sheets)
    {
        // Each sheet gets its own worksheet part, linked from the workbook by its relationship id.
        // Sheet ids count up from 1.
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var book = doc.AddWorkbookPart();
        book.Workbook = new S.Workbook(new S.Sheets());
        uint id = 1;
        foreach (var (name, hidden, rows) in sheets)
        {
            var part = book.AddNewPart<WorksheetPart>();
            var data = new S.SheetData();
            part.Worksheet = new S.Worksheet(data);
            book.Workbook.Sheets!.Append(new S.Sheet { Id = book.GetIdOfPart(part), SheetId = id++, Name = name, State = hidden ? S.SheetStateValues.Hidden : null });
            for (var r = 0; r < rows.Length; r++)
            {
                // RowIndex is 1-based. A row is marked hidden only when its first cell starts with
                // '~'.
                var row = new S.Row { RowIndex = (uint)r + 1, Hidden = rows[r][0].StartsWith('~') ? true : null };
                for (var c = 0; c < rows[r].Length; c++)
                {
                    // The leading '~' is trimmed from every cell, not just the first, so the
                    // hidden marker never shows up in the cell's text.
                    var value = rows[r][c].TrimStart('~');
                    // The column letter is 'A' plus the column index, so c = 2 and r = 1 gives
                    // "C2". Only 26 columns fit this way.
                    var cell = new S.Cell { CellReference = $"{(char)('A' + c)}{r + 1}" };
                    if (value.StartsWith('='))
                    {
                        // "=C2*2|900000" splits into the formula "C2*2" and the cached value
                        // "900000". "=C3*2" has no '|', so it gets a formula with no cached value.
                        var parts = value[1..].Split('|');
                        cell.CellFormula = new S.CellFormula(parts[0]);
                        if (parts.Length > 1) cell.CellValue = new S.CellValue(parts[1]);
                    }
                    else if (double.TryParse(value, out _)) cell.CellValue = new S.CellValue(value);
                    else { cell.DataType = S.CellValues.InlineString; cell.InlineString = new S.InlineString(new S.Text(value)); }
                    row.Append(cell);
                }
                data.Append(row);
            }
        }
        return path;
    }

    /// <summary>
    /// The Prices sheet has a header row, two visible rows and a row hidden by '~'. Row 2's Total
    /// formula has a cached value, and row 3's does not. A second sheet is hidden as a whole.
    /// </summary>
    internal static string PriceList(string path) => Xlsx(path,
        ("Prices", false, [
            ["SKU", "Product", "Price", "Margin", "Total"],
            ["AB-100", "Galaxy S24", "450000", "50000", "=C2*2|900000"],
            ["AB-200", "iPhone 15", "520000", "60000", "=C3*2"],
            ["~AB-900", "Hidden phone", "1"]]),
        ("Secret", true, [["Note"], ["internal only"]]));

    /// <summary>
    /// Asserts that the import throws ContextImportException and returns only its error code.
    /// </summary>
    static async Task<ContextImportError> Fails(string path) =>
        (await Assert.ThrowsAsync<ContextImportException>(() => new DocumentImporter().ImportAsync(path, default))).Error;

    [Fact]
    public async Task XlsxRowsBecomeKeyedSegmentsAndSkipsAreCounted()
    {
        var doc = await new DocumentImporter().ImportAsync(PriceList(Path.Combine(dir, "prices.xlsx")), default);
        // Only the two visible rows of the visible sheet become segments, each located by sheet
        // name and row number.
        Assert.Equal(["Prices, row 2", "Prices, row 3"], doc.Segments.Select(s => s.Locator));
        var first = doc.Segments[0];
        // The Margin column is left out as internal. Total appears as its cached value of 900000.
        Assert.Equal("SKU: AB-100; Product: Galaxy S24; Price: 450000; Total: 900000", first.Text);
        // Key comes from the SKU column, Name from the product column, and Table from the sheet
        // name.
        Assert.Equal(("AB-100", "Galaxy S24", "Prices"), (first.Key, first.Name, first.Table));
        Assert.True(first.Cells[^1].Formula);
        // Row 3's formula has no cached value, so its Total is dropped from the text.
        Assert.DoesNotContain("Total", doc.Segments[1].Text);
        var summary = doc.Attachment.Summary;
        // The summary counts, in order: one sheet read, two rows kept, two hidden items skipped,
        // one formula taken from its cached value and one formula skipped.
        Assert.Equal((1, 2, 2, 1, 1), (summary.Sheets, summary.Rows, summary.HiddenSkipped, summary.FormulaValues, summary.FormulasSkipped));
        Assert.Equal(["Margin"], summary.InternalColumnsSkipped);
    }

    [Fact]
    public async Task DocxParagraphsAndTableRows()
    {
        var path = Path.Combine(dir, "terms.docx");
        using (var word = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            // Builds a table row in which each cell holds one paragraph with one run of text.
            static W.TableRow Row(params string[] cells) => new(cells.Select(c => new W.TableCell(new W.Paragraph(new W.Run(new W.Text(c))))));
            // The body has a text paragraph, an empty paragraph and a two-row table whose first
            // row is the header.
            word.AddMainDocumentPart().Document = new W.Document(new W.Body(
                new W.Paragraph(new W.Run(new W.Text("Delivery takes three days."))), new W.Paragraph(),
                new W.Table(Row("Service", "Price"), Row("Installation", "5000"))));
        }
        var doc = await new DocumentImporter().ImportAsync(path, default);
        // The empty paragraph gives no segment. The table's header row supplies the field labels
        // for row 2, which is located as "table 1, row 2".
        Assert.Equal([("Delivery takes three days.", "paragraph 1"), ("Service: Installation; Price: 5000", "table 1, row 2")],
            doc.Segments.Select(s => (s.Text, s.Locator)));
        Assert.Equal("Installation", doc.Segments[1].Name);
    }

    [Fact]
    public async Task PdfPagesBecomePageSegments()
    {
        // Builds a two-page PDF with one line in the Helvetica standard font on each page. Each
        // page becomes one segment.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var line in new[] { "Opening hours 9 to 18.", "Returns within 14 days." })
            builder.AddPage(PageSize.A4).AddText(line, 12, new PdfPoint(50, 700), font);
        var doc = await new DocumentImporter().ImportAsync(File("info.pdf", builder.Build()), default);
        Assert.Equal([("Opening hours 9 to 18.", "page 1"), ("Returns within 14 days.", "page 2")], doc.Segments.Select(s => (s.Text, s.Locator)));
        Assert.Equal(2, doc.Attachment.Summary.Pages);
    }

    [Fact]
    public async Task CsvInWindows1251WithQuotedFields()
    {
        // Semicolon-separated CSV encoded in code page 1251, with a quoted field holding doubled
        // quotes. The importer has to detect the encoding and unescape the quotes.
        var bytes = CodePagesEncodingProvider.Instance.GetEncoding(1251)!.GetBytes("Артикул;Наименование;Цена\nAB-1;Чайник;5000\n\"AB-2\";\"Лампа \"\"Луч\"\"\";300\n");
        var doc = await new DocumentImporter().ImportAsync(File("list.csv", bytes), default);
        Assert.Equal("windows-1251", doc.Attachment.Summary.Encoding);
        var row = doc.Segments[1];
        Assert.Equal(("row 3", "AB-2", "Лампа \"Луч\"", "Артикул: AB-2; Наименование: Лампа \"Луч\"; Цена: 300"), (row.Locator, row.Key, row.Name, row.Text));
    }

    [Fact]
    public async Task CsvWithABrokenQuoteReportsItsLine()
    {
        var error = await Assert.ThrowsAsync<ContextImportException>(() =>
            new DocumentImporter().ImportAsync(File("bad.csv", Encoding.UTF8.GetBytes("a,b\n1,2\n3,x\"y\n")), default));
        Assert.Equal((ContextImportError.Malformed, "context.import.error.csv_quote"), (error.Error, error.MessageKey));
        Assert.Contains("line 3", error.Detail);
    }

    [Fact]
    public async Task TxtParagraphsAreChunkedAndTheAttachmentDescribesTheFile()
    {
        // The second paragraph is 150 words of five letters joined by single spaces: 750 + 149 =
        // 899 characters. It is cut into two chunks of at most 600 characters, both located at
        // "paragraph 2", for three segments in all.
        var text = "Short first paragraph.\r\n\r\n" + string.Join(' ', Enumerable.Repeat("lorem", 150));
        // A UTF-8 BOM is put in front. The summary reports "utf-8", and both SourceBytes and the
        // SHA-256 in lower-case hex cover the raw bytes, BOM included.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray();
        var doc = await new DocumentImporter().ImportAsync(File("notes.txt", bytes), default);
        Assert.Equal(["paragraph 1", "paragraph 2", "paragraph 2"], doc.Segments.Select(s => s.Locator));
        Assert.All(doc.Segments, s => Assert.True(s.Text.Length <= 600));
        var a = doc.Attachment;
        Assert.Equal(("notes.txt", ContextDocumentFormat.Txt, (long)bytes.Length, 3, "utf-8"), (a.Name, a.Format, a.SourceBytes, a.SegmentCount, a.Summary.Encoding));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), a.Sha256);
    }

    [Fact]
    public async Task FilesPastLimitsEmptyOrUnreadableAreRefused()
    {
        // A .doc name is Unsupported whatever it contains. A file that is empty or only whitespace
        // is Empty. 8 × 1024 × 1024 + 1 = 8,388,609 bytes is TooLarge. A PDF header with nothing
        // readable after it is Unreadable.
        Assert.Equal(ContextImportError.Unsupported, await Fails(File("old.doc", [1, 2, 3])));
        Assert.Equal(ContextImportError.Empty, await Fails(File("empty.txt", [])));
        Assert.Equal(ContextImportError.Empty, await Fails(File("blank.txt", "  \n\n "u8.ToArray())));
        Assert.Equal(ContextImportError.TooLarge, await Fails(File("big.txt", new byte[8 * 1024 * 1024 + 1])));
        Assert.Equal(ContextImportError.Unreadable, await Fails(File("junk.pdf", "%PDF-1.4 not really"u8.ToArray())));
    }

    /// <summary>
    /// The archive is disposed before ToArray so that it finishes writing. leaveOpen keeps the
    /// MemoryStream usable after that.
    /// </summary>
    static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(Encoding.UTF8.GetBytes(text));
        return stream.ToArray();
    }

    /// <summary>
    /// Every case is saved under a .docx name. Plain text is Malformed. A VBA project entry, an
    /// entry path with "../" and an XML entity declaration are each UnsafeContent. The first byte
    /// row expects OfficeProtectedOrLegacy.
    /// </summary>
    public static TheoryData<byte[], ContextImportError> UnsafeOffice => new()
    {
        { [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0], ContextImportError.OfficeProtectedOrLegacy },
        { "plain text"u8.ToArray(), ContextImportError.Malformed },
        { Zip(("xl/vbaProject.bin", "macro")), ContextImportError.UnsafeContent },
        { Zip(("../evil.xml", "<a/>")), ContextImportError.UnsafeContent },
        { Zip(("word/document.xml", "<!DOCTYPE x [<!ENTITY e \"boom\">]><x>&e;</x>")), ContextImportError.UnsafeContent },
    };

    [Theory, MemberData(nameof(UnsafeOffice))]
    public async Task OfficePreflightRejectsUnsafeArchives(byte[] bytes, ContextImportError expected) =>
        Assert.Equal(expected, await Fails(File("doc.docx", bytes)));

    [Theory]
    [InlineData("/Length {0} /Filter /FlateDecode")]
    [InlineData("/Filter /FlateDecode /DecodeParms << /Columns 4 >> /Length {0}")]
    public async Task PdfWithADecompressionBombIsUnsafe(string dictionary)
    {
        // 33 MiB of zeros shrink to a small zlib stream, which is then wrapped as a single
        // FlateDecode object. The two cases put /Length before and after the filter, one of them
        // with DecodeParms. The stream's /Length is set to the compressed size.
        using var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(new byte[33 * 1024 * 1024]);
        var pdf = Encoding.Latin1.GetBytes($"%PDF-1.4\n1 0 obj\n<< {string.Format(dictionary, packed.Length)} >>\nstream\n")
            .Concat(packed.ToArray()).Concat(Encoding.Latin1.GetBytes("\nendstream\nendobj\n%%EOF")).ToArray();
        Assert.Equal(ContextImportError.UnsafeContent, await Fails(File("bomb.pdf", pdf)));
    }

    [Fact]
    public async Task PlannerPicksTheRowTheQuestionIsAbout()
    {
        // The price list and a short notes file whose last paragraph is only dashes are planned
        // together against a question about row 3's product. Only that row comes back, as one
        // reference with one piece of evidence.
        var doc = await new DocumentImporter().ImportAsync(PriceList(Path.Combine(dir, "prices.xlsx")), default);
        var separator = await new DocumentImporter().ImportAsync(File("notes.txt", "Call us.\n\n-----"u8.ToArray()), default);
        var plan = ContextPlanner.Build(new ContextProfile { Name = "Shop" }, [doc, separator], "How much is the iPhone 15?");
        var reference = Assert.Single(plan.Payload!.References);
        Assert.Contains("SKU: AB-200; Product: iPhone 15; Price: 520000", reference);
        Assert.Equal("Prices, row 3", Assert.Single(plan.Evidence).Locator);

        // A word that starts like a greeting ("Hi…") is kept whole.
        var tvs = await new DocumentImporter().ImportAsync(File("tv.csv", "Product;Price\nSense TV;200\nHisense TV;300\n"u8.ToArray()), default);
        // Two product names where one ends with the other: the question names the longer one, and
        // its row must be in the first reference.
        plan = ContextPlanner.Build(new ContextProfile { Name = "Shop" }, [tvs], "Hisense TV price");
        Assert.Contains("Hisense TV", plan.Payload!.References[0]);
    }

    [Fact]
    public void EveryImportErrorHasAString()
    {
        ContextStrings.Include();
        var localizer = new Localizer(UiLanguage.Kk);
        var keys = Enum.GetValues<ContextImportError>().Select(e => new ContextImportException(e).MessageKey)
            .Append(new ContextImportException(ContextImportError.Malformed, "csv_quote line 1").MessageKey);
        Assert.All(keys, key => Assert.True(localizer.Contains(key), key));
    }
}
