/*
 * Tests the import readers. CustomerImportFileReader is fed CSV and XLSX files.
 * PdfAvailabilityTableReader reads a PDF built with PdfPig and also synthetic word lists passed to
 * ReadPages. UnitGroupMediaMatcher is reached through reflection. Test files are written into a
 * per-instance temporary folder that Dispose deletes. Refusals are checked by the Code string of
 * the CustomerImportException that is thrown.
 */
using System.IO.Compression;
using System.Text;
using Syvania.Client.Infrastructure;
using Syvania.Core.Import;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using Word = Syvania.Client.Infrastructure.PdfAvailabilityTableReader.TableWord;

namespace Syvania.Tests.Client;

public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("syvania-import-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    string Write(string name, byte[] bytes) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, bytes); return path; }

    string Write(string name, string text) => Write(name, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Assert.Throws requires exactly CustomerImportException, not a subclass, and hands back its
    /// Code for comparison.
    /// </summary>
    static string Code(Action read) => Assert.Throws<CustomerImportException>(read).Code;

    [Fact]
    public void Csv_import_detects_the_delimiter_keeps_quoted_text_and_source_line_numbers()
    {
        // The header contains a comma inside "Note, more", yet the semicolon must be detected as
        // the delimiter. Anna's quoted note spans two lines and uses doubled quotes. ";;" is a
        // blank row. Bob's row has one extra cell.
        var path = Write("kunden.csv", "Name;Phone;Note, more\n\"Anna\";0151;\"two\nlines; \"\"quoted\"\"\"\n;;\nBob;0170;;x\n");

        var table = Assert.Single(CustomerImportFileReader.Read(path));

        Assert.Equal("kunden.csv", table.Name);
        // Bob's extra fourth cell adds an empty header so every row fits the header width.
        Assert.Equal(["Name", "Phone", "Note, more", ""], table.Headers);
        Assert.Equal([2, 5], table.Rows.Select(r => r.Number));
        Assert.Equal(["Anna", "0151", "two\nlines; \"quoted\""], table.Rows[0].Cells.Select(c => c.Text));
        Assert.Equal(4, table.Rows[1].Cells.Count);
    }

    [Fact]
    public void Csv_that_is_not_utf8_is_refused_unless_read_as_windows_1252()
    {
        // .NET does not include code page 1252 unless this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // In Windows-1252 "ö" is a single byte that is not valid UTF-8, so strict UTF-8 decoding
        // has to fail.
        var path = Write("ansi.csv", Encoding.GetEncoding(1252).GetBytes("Name,Ort\nJörg,Köln\n"));

        Assert.Equal("encodingError", Code(() => CustomerImportFileReader.Read(path)));
        Assert.Equal("Jörg", CustomerImportFileReader.Read(path, windows1252: true)[0].Rows[0].Cells[0].Text);
    }

    [Fact]
    public void Import_files_are_refused_by_size_format_syntax_and_content()
    {
        var big = Path.Combine(folder, "big.csv");
        // The file is one byte over MaxBytes with no real content, so only the size check can
        // reject it.
        using (var file = File.Create(big)) file.SetLength(CustomerImportFileReader.MaxBytes + 1);
        Assert.Equal("limits", Code(() => CustomerImportFileReader.Read(big)));
        Assert.Equal("formatError", Code(() => CustomerImportFileReader.Read(Write("a.txt", "Name\nAnna\n"))));
        // Text after a closing quote, "Anna"x, is a CSV syntax error.
        Assert.Equal("csvError", Code(() => CustomerImportFileReader.Read(Write("b.csv", "Name\n\"Anna\"x\n"))));
        // A header with no data rows counts as empty.
        Assert.Equal("empty", Code(() => CustomerImportFileReader.Read(Write("c.csv", "Name,Phone\n"))));
    }

    /// <summary>
    /// Numbers are written as plain &lt;v&gt; values and text as inline strings, so no
    /// shared-strings part is needed.
    /// </summary>
    static string Cell(string reference, string text, bool number = false) =>
        number ? $"<c r=\"{reference}\"><v>{text}</v></c>" : $"<c r=\"{reference}\" t=\"inlineStr\"><is><t>{text}</t></is></c>";

    /// <summary>
    /// Writes a minimal workbook: sheet N gets relationship rIdN pointing to worksheets/sheetN.xml,
    /// which holds that sheet's rows.
    /// </summary>
    string Xlsx(params (string Sheet, string Rows)[] sheets)
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", rel = "http://schemas.openxmlformats.org/package/2006/relationships",
            officeRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var path = Path.Combine(folder, "kunden.xlsx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Entry(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
        Entry("xl/workbook.xml", $"""<workbook xmlns="{main}" xmlns:r="{officeRel}"><sheets>{string.Concat(sheets.Select((s, i) => $"<sheet name=\"{s.Sheet}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>"))}</sheets></workbook>""");
        Entry("xl/_rels/workbook.xml.rels", $"""<Relationships xmlns="{rel}">{string.Concat(sheets.Select((_, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{officeRel}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>"))}</Relationships>""");
        for (var i = 0; i < sheets.Length; i++) Entry($"xl/worksheets/sheet{i + 1}.xml", $"""<worksheet xmlns="{main}"><sheetData>{sheets[i].Rows}</sheetData></worksheet>""");
        return path;
    }

    [Fact]
    public void Xlsx_import_keeps_stored_numbers_as_plain_numeric_text_and_skips_sheets_without_data()
    {
        // Kunden has a header, a row 2 whose only cell is empty, and real data in row 3; Leer has
        // a header and no data.
        var path = Xlsx(
            ("Kunden", $"<row r=\"1\">{Cell("A1", "Name")}{Cell("B1", "Phone")}{Cell("C1", "Budget")}</row><row r=\"2\">{Cell("A2", "")}</row>"
                + $"<row r=\"3\">{Cell("A3", "Anna")}{Cell("B3", "4915123456", true)}{Cell("C3", "1.5", true)}</row>"),
            ("Leer", $"<row r=\"1\">{Cell("A1", "Name")}</row>"));

        // Leer has no data rows, so only one table comes back.
        var table = Assert.Single(CustomerImportFileReader.Read(path));

        Assert.Equal("Kunden", table.Name);
        // Row 2 holds only an empty cell and is dropped, leaving row 3.
        var row = Assert.Single(table.Rows);
        Assert.Equal(3, row.Number);
        // Numeric cells carry true and keep their stored text, so 4915123456 stays digits rather
        // than a formatted number.
        Assert.Equal([new("Anna", false), new("4915123456", true), new CustomerImportCell("1.5", true)], row.Cells);
    }

    [Fact]
    public void Pdf_price_list_is_read_from_its_header_until_the_total_row()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        // Cells are placed 120 points apart on one baseline; a smaller y is lower on the page.
        void Line(double y, params string[] cells) { for (var i = 0; i < cells.Length; i++) page.AddText(cells[i], 10, new PdfPoint(50 + i * 120, y), font); }
        Line(700, "Unit No", "Type", "Area", "Price (EGP)");
        Line(680, "A-101", "Apartment", "120.5", "1,250,000");
        // "B - 202" should lose its spaces, and "2.100.000" uses dots as thousands separators.
        Line(660, "B - 202", "Duplex", "95", "2.100.000");
        // The TOTAL row ends the table, so C-303 below it must not be read.
        Line(640, "TOTAL", "", "", "3,350,000");
        Line(620, "C-303", "Villa", "200", "3,000,000");
        var path = Write("prices.pdf", builder.Build());

        var result = PdfAvailabilityTableReader.Read(path);

        Assert.True(result.HasTable);
        Assert.Empty(result.UnresolvedRows);
        Assert.Equal([("A-101", "Apartment", 120.5m, 1_250_000m), ("B-202", "Duplex", 95m, 2_100_000m)],
            result.Units.Select(u => (u.UnitNumber, u.UnitType, u.Area, u.Price)));
        // The currency comes from the "Price (EGP)" header, so it is not flagged as assumed.
        Assert.All(result.Units, u => Assert.Equal(("EGP", false, "Area"), (u.Currency, u.CurrencyAssumed, u.AreaLabel)));
    }

    /// <summary>
    /// Each cell becomes a word 40 units wide starting at i*100 on one line, the same column layout
    /// the reader expects from a page.
    /// </summary>
    static List<Word> Line(double y, params string[] cells) => cells.Select((text, i) => new Word(text, i * 100, i * 100 + 40, y)).ToList();

    /// <summary>
    /// A header row at y 800 with a Currency column, followed by the given rows 20 units lower
    /// each, all on one page.
    /// </summary>
    static PdfAvailabilityTableReader.Result ReadRows(params string[][] rows) =>
        PdfAvailabilityTableReader.ReadPages([[.. Line(800, "Einheit", "Type", "Area", "Price", "Currency"), .. rows.SelectMany((cells, i) => Line(780 - i * 20, cells))]]);

    [Fact]
    public void Pdf_rows_repeated_exactly_collapse_and_conflicting_copies_are_dropped_and_reported()
    {
        // A1 appears twice identically. B2 and b2 differ only in case but have different prices.
        // C3 uses a decimal comma and a dot for thousands.
        var result = ReadRows(["A1", "Apt", "50", "1000"], ["A1", "Apt", "50", "1000"], ["B2", "Apt", "60", "2000"], ["b2", "Apt", "60", "2100"],
            ["C3", "Apt", "70,5", "1.234,56"]);

        // The exact copy of A1 is counted once as repeated and kept as one unit.
        Assert.Equal(1, result.RepeatedRows);
        Assert.Equal([("A1", 1000m), ("C3", 1234.56m)], result.Units.Select(u => (u.UnitNumber, u.Price)));
        Assert.Equal(70.5m, result.Units[1].Area);
        // Both conflicting B2 copies are dropped, and the report names the unit as first written
        // with each price and currency.
        Assert.Equal(["B2: 2000 EGP / 2100 EGP"], result.UnresolvedRows);
    }

    [Fact]
    public void Pdf_row_currency_comes_from_its_cells_else_from_the_one_the_document_names()
    {
        // With no currency anywhere, EGP is used and flagged as assumed.
        var none = ReadRows(["A1", "Apt", "50", "1000"]).Units.Single();
        Assert.Equal(("EGP", true), (none.Currency, none.CurrencyAssumed));
        var cell = ReadRows(["A1", "Apt", "50", "1000", "USD"]).Units.Single();
        Assert.Equal(("USD", false), (cell.Currency, cell.CurrencyAssumed));
        // A single currency named anywhere, here € in A1, applies to every row without one and is
        // not marked assumed.
        var oneNamed = ReadRows(["A1", "Apt", "50", "1000 €"], ["B2", "Apt", "50", "1000"]);
        Assert.Equal([("EUR", false), ("EUR", false)], oneNamed.Units.Select(u => (u.Currency, u.CurrencyAssumed)));
        // With two different currencies named, a row without its own currency cannot be assigned
        // and is reported.
        var twoNamed = ReadRows(["A1", "Apt", "50", "1000 €"], ["B2", "Apt", "50", "1000", "USD"], ["C3", "Apt", "50", "1000"]);
        Assert.Equal(["A1", "B2"], twoNamed.Units.Select(u => u.UnitNumber));
        Assert.Single(twoNamed.UnresolvedRows, row => row.Contains("C3"));
        // An unknown currency word makes the row unresolved instead of falling back to EGP.
        Assert.Single(ReadRows(["A1", "Apt", "50", "1000", "Pfund"]).UnresolvedRows);
        // The "LE." marker means EGP and is stripped so the price parses as 1000.
        var marked = ReadRows(["A1", "Apt", "50", "1000 LE."]).Units.Single();
        Assert.Equal(("EGP", 1000m), (marked.Currency, marked.Price));
    }

    [Fact]
    public void Unit_group_media_are_letter_prefixed_numbered_files_inside_a_layout_folder()
    {
        // The matcher is internal to the client, so its methods are bound as delegates through
        // Internals.
        var matches = Internals.Method<Func<string?, string?, bool>>("UnitGroupMediaMatcher", "MatchesUnit");
        var display = Internals.Method<Func<string?, string>>("UnitGroupMediaMatcher", "DisplayText");

        // A letter prefix with the number in parentheses, inside a Layout folder, matches a unit
        // with the same prefix, ignoring case and spaces; the numbers 1 and 3 need not agree.
        Assert.True(matches("Layout/Villa(1).pdf", " villa-3"));
        // Nested folders, a lower-case layout folder and spaces inside the parentheses still
        // match.
        Assert.True(matches("Phase 2/layout/ vvl ( 10 ) .pdf", "VVL-12"));
        // A file outside a layout folder is rejected.
        Assert.False(matches("Villa(1).pdf", "Villa-3"));
        // The number must be in parentheses.
        Assert.False(matches("Layout/Villa 1.pdf", "Villa-3"));
        // A prefix containing a digit is not accepted.
        Assert.False(matches("Layout/V2(1).pdf", "V2-3"));
        Assert.False(matches("Layout/Villa(1).pdf", "Twin-1"));
        // Backslash paths are read too, and the display text is the uppercased prefix followed by
        // "*".
        Assert.Equal("TWIN*", display(@"Project\Layout\Twin(2).jpg"));
    }
}
