/*
 * Reads a customer import file into tables whose first non-blank row is the header. A CSV file is
 * decoded, its delimiter is detected from the first record unless one is given, and ParseCsv
 * splits it. Files ending in .xlsx or .xls go through ExcelDataReader, giving one table per sheet.
 * Limits on size, entries, sheets, columns, rows and cell length throw CustomerImportException
 * with a short code such as limits, empty, encodingError or csvError. Every path builds its tables
 * through ToTable.
 */
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text;
using CoreImport = Syvania.Core.Import;

namespace Syvania.Client.Infrastructure;

public static class CustomerImportFileReader
{
    /// <summary>
    /// The cap is 10 MiB (10 × 1024 × 1024 bytes), measured on the file as stored.
    /// </summary>
    public const int MaxBytes = 10_485_760;

    public static IReadOnlyList<CoreImport.CustomerImportTable> Read(
        string path, char? delimiter = null,
        bool windows1252 = false)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length > MaxBytes) throw new CoreImport.CustomerImportException("limits");
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Registering code-page encodings lets Encoding.GetEncoding(1252) work on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        if (extension == ".csv")
        {
            // The strict UTF-8 decoder throws on invalid bytes instead of substituting them, which
            // becomes encodingError. The final true lets a byte order mark override the chosen
            // encoding.
            using var reader = new StreamReader(file, windows1252
                ? Encoding.GetEncoding(1252) : new UTF8Encoding(false, true), true);
            string text;
            try { text = reader.ReadToEnd(); } catch (DecoderFallbackException) { throw new CoreImport.CustomerImportException("encodingError"); }
            var useDelimiter = delimiter ?? DetectDelimiter(text);
            return [ToTable(Path.GetFileName(path), ParseCsv(text, useDelimiter))];
        }
        if (extension is not ".xlsx" and not ".xls") throw new CoreImport.CustomerImportException("formatError");
        if (extension == ".xlsx")
        {
            using var zip = new ZipArchive(file, ZipArchiveMode.Read, true);
            // Uncompressed sizes are read from the zip directory before anything is decompressed:
            // more than 2000 entries or more than 50 MiB in total is rejected.
            if (zip.Entries.Count > 2000 || zip.Entries.Sum(entry => entry.Length) > 50L * 1024 * 1024) throw new CoreImport.CustomerImportException("limits");
        }
        // The zip inspection moved the stream, so it is rewound. The archive was opened with
        // leaveOpen, so the FileStream is still usable.
        file.Position = 0;
        using var data = ExcelDataReader.ExcelReaderFactory.CreateReader(file);
        var tables = new List<CoreImport.CustomerImportTable>();
        var totalRows = 0;
        var tableCount = 0;
        do
        {
            // Each sheet is one result set; more than 20 sheets or more than 100 columns is
            // rejected before its rows are read.
            if (++tableCount > 20 || data.FieldCount > 100) throw new CoreImport.CustomerImportException("limits");
            var sheetRows = new List<CoreImport.CustomerImportSourceRow>();
            var sourceRow = 0;
            while (data.Read())
            {
                // The 10,000-row cap counts rows across all sheets, blank rows included.
                if (++totalRows > 10_000) throw new CoreImport.CustomerImportException("limits");
                // sourceRow also counts blank rows, so it keeps the row number as shown in the
                // sheet.
                sourceRow++;
                var cells = new List<CoreImport.CustomerImportCell>();
                for (var column = 0; column < data.FieldCount; column++)
                {
                    var value = data.GetValue(column);
                    var numeric = value is double or decimal or int or long;
                    // Doubles use invariant culture with up to 16 decimals and no grouping, so
                    // 1234.5 becomes "1234.5". Dates become yyyy-MM-dd and drop their time.
                    var text = value switch { null => "", double number => number.ToString("0.################", System.Globalization.CultureInfo.InvariantCulture),
                        DateTime date => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "" };
                    if (text.Length > 4000) throw new CoreImport.CustomerImportException("limits");
                    cells.Add(new(text, numeric));
                }
                if (cells.Any(cell => !string.IsNullOrWhiteSpace(cell.Text))) sheetRows.Add(new(sourceRow, cells));
            }
            // A sheet needs a header and at least one data row; smaller sheets are skipped, and if
            // every sheet is skipped the file counts as empty.
            if (sheetRows.Count > 1) tables.Add(ToTable(data.Name, sheetRows));
        } while (data.NextResult());
        if (tables.Count == 0) throw new CoreImport.CustomerImportException("empty");
        return tables;
    }

    public static CoreImport.CustomerImportTable ToTable(string name, IReadOnlyList<CoreImport.CustomerImportSourceRow> rows)
    {
        // Row 0 is the header, so at most 5000 data rows are accepted.
        if (rows.Count < 2) throw new CoreImport.CustomerImportException("empty");
        if (rows.Count > 5001 || rows.Any(r => r.Cells.Count > 100)) throw new CoreImport.CustomerImportException("limits");
        var width = rows.Max(r => r.Cells.Count);
        // Headers are padded with empty strings to the widest row: a 3-cell header above a 5-cell
        // row gives 5 headers, the last two empty.
        var headers = Enumerable.Range(0, width).Select(i => i < rows[0].Cells.Count ? rows[0].Cells[i].Text.Trim() : "").ToArray();
        return new CoreImport.CustomerImportTable(name, headers, rows.Skip(1).ToArray());
    }

    public static char DetectDelimiter(string text)
    {
        // Only the first record is scanned. Delimiters inside quotes are not counted, and the scan
        // stops at the first unquoted line break. The most frequent of comma, semicolon and tab is
        // returned.
        text = text.TrimStart('\r', '\n', ' ');
        var counts = new Dictionary<char, int> { [','] = 0, [';'] = 0, ['\t'] = 0 };
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"')
            {
                // A doubled quote inside quotes is an escaped quote and does not toggle the quoted
                // state.
                if (quoted && i + 1 < text.Length && text[i + 1] == '"') { i++; continue; }
                quoted = !quoted;
            }
            if (!quoted && c is '\r' or '\n') break;
            if (!quoted && counts.ContainsKey(c)) counts[c]++;
        }
        return counts.OrderByDescending(c => c.Value).First().Key;
    }

    public static IReadOnlyList<CoreImport.CustomerImportSourceRow> ParseCsv(string text, char delimiter)
    {
        if (delimiter is not (',' or ';' or '\t')) throw new CoreImport.CustomerImportException("formatError");
        var rows = new List<CoreImport.CustomerImportSourceRow>();
        var cells = new List<CoreImport.CustomerImportCell>();
        var value = new StringBuilder();
        var quoted = false;
        // closed marks a quoted value that has just ended. Any following character other than a
        // delimiter or line break is then a csvError, as in "ab"c.
        var closed = false;
        // line tracks physical lines, including those inside quoted values. startLine records
        // where each record began and becomes its row number.
        var line = 1;
        var startLine = 1;
        var records = 0;

        void AddCell() { cells.Add(new(value.ToString(), false)); value.Clear(); closed = false; if (cells.Count > 100) throw new CoreImport.CustomerImportException("limits"); }
        void AddRow()
        {
            AddCell();
            // records counts blank records too, whereas only non-blank records are kept in rows.
            if (++records > 10_000) throw new CoreImport.CustomerImportException("limits");
            if (cells.Any(cell => !string.IsNullOrWhiteSpace(cell.Text)))
                rows.Add(new(startLine, cells.ToArray()));
            cells.Clear();
            if (rows.Count > 5001) throw new CoreImport.CustomerImportException("limits");
        }

        for (var i = 0; i < text.Length; i++)
        {
            var current = text[i];
            if (quoted)
            {
                if (current == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i++; }
                    else { quoted = false; closed = true; }
                }
                else
                {
                    value.Append(current);
                    // A line break inside quotes advances line once, so a CRLF is counted only at
                    // its LF.
                    if (current == '\n' || current == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')) line++;
                }
            }
            else if (current == delimiter)
            {
                AddCell();
            }
            else if (current is '\n' or '\r')
            {
                AddRow();
                // A CRLF is consumed as one break. A lone CR or LF also ends a record, so an empty
                // line yields a blank record that AddRow drops.
                if (current == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                line++;
                startLine = line;
                continue;
            }
            else if (current == '"' && value.Length == 0 && !closed) quoted = true;
            else if (closed || current == '"') throw new CoreImport.CustomerImportException("csvError");
            else value.Append(current);
            if (value.Length > 4000) throw new CoreImport.CustomerImportException("limits");
        }
        // A quote that is never closed makes the whole file invalid.
        if (quoted) throw new CoreImport.CustomerImportException("csvError");
        // Flushes a last record that is not ended by a line break. The closed check keeps a
        // trailing empty quoted value, such as "", from being lost.
        if (value.Length > 0 || cells.Count > 0 || closed) AddRow();
        return rows;
    }
}
