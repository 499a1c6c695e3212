/*
 * Extracts property-unit listings from the word layout of PDF pages. Words are grouped into visual
 * lines by their bottom edge. A line whose words match enough known column names in English or
 * German becomes the column layout, and the lines after it are split into cells by horizontal
 * position until a total row or a new header. Each data row is parsed into a Unit, taking its
 * currency from the row, the whole document or a default. Rows that fail parsing are kept as
 * unresolved text, and identical repeats of a unit number are collapsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace Syvania.Client.Infrastructure;

public static class PdfAvailabilityTableReader
{
    /// <summary>
    /// Maps a header phrase, lowercased and stripped of everything but letters and digits, to the
    /// field its column feeds; "ignored" keeps per-square-metre price columns from claiming the
    /// price field.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["unittype"] = "type",
        ["propertytype"] = "type",
        ["type"] = "type",
        ["immobilientyp"] = "type",
        ["unitno"] = "unit",
        ["unitnumber"] = "unit",
        ["unitnr"] = "unit",
        ["einheit"] = "unit",
        ["einheitsnummer"] = "unit",
        ["floor"] = "floor",
        ["level"] = "floor",
        ["etage"] = "floor",
        ["stockwerk"] = "floor",
        ["price"] = "price",
        ["unitprice"] = "price",
        ["totalunitprice"] = "price",
        ["listprice"] = "price",
        ["saleprice"] = "price",
        ["preis"] = "price",
        ["priceperm2"] = "ignored",
        ["pricem2"] = "ignored",
        ["pricem²"] = "ignored",
        ["cashprice"] = "cash",
        ["cash"] = "cash",
        ["view"] = "view",
        ["features"] = "view",
        ["ausblick"] = "view",
        ["aussicht"] = "view",
        ["rooms"] = "rooms",
        ["roomno"] = "rooms",
        ["bedrooms"] = "rooms",
        ["zimmer"] = "rooms",
        ["bua"] = "area",
        ["area"] = "area",
        ["unitarea"] = "area",
        ["unitaream2"] = "area",
        ["aream2"] = "area",
        ["sqm"] = "area",
        ["wohnfläche"] = "area",
        ["garden"] = "garden",
        ["gardenarea"] = "garden",
        ["garten"] = "garden",
        ["gardenm2"] = "garden",
        ["roof"] = "roof",
        ["roofarea"] = "roof",
        ["dachfläche"] = "roof",
        ["roofm2"] = "roof",
        ["building"] = "building",
        ["block"] = "building",
        ["gebäude"] = "building",
        ["currency"] = "currency",
        ["währung"] = "currency"
    };

    public static Result Read(string path)
    {
        // The ToList calls read every page's words before the using disposes the document.
        using var document = PdfDocument.Open(path);
        return ReadPages(document.GetPages().Select(page => (IReadOnlyList<TableWord>)page.GetWords().Select(word => new TableWord(word.Text, word.BoundingBox.Left, word.BoundingBox.Right, word.BoundingBox.Bottom)).ToList()).ToList());
    }

    public static Result ReadPages(IReadOnlyList<IReadOnlyList<TableWord>> pages)
    {
        // Currencies from all pages are gathered first, so a row with no currency of its own can
        // fall back on the single currency named anywhere in the file.
        var currencies = FindCurrencies(string.Join(" ", pages.SelectMany(page => page).Select(w => w.Text)));
        var rows = new List<Unit>();
        var unresolved = new List<string>();
        // Null while no header has been seen or after a table has ended; lines are skipped in that
        // state.
        List<Column>? columns = null;
        var hasTable = false;
        var pageNumber = 0;
        foreach (var page in pages)
        {
            pageNumber++;
            foreach (var line in Lines(page))
            {
                var header = DetectHeader(line);
                if (header is not null) { columns = header; hasTable = true; continue; }
                if (columns is null) continue;
                var raw = string.Join(" ", line.Select(word => word.Text));
                // A sum or total row ends the table, and lines are ignored until another header
                // appears.
                if (Regex.IsMatch(raw, @"^\s*(SUM|TOTAL|SUBTOTAL|SUMME|GESAMT)\b", RegexOptions.IgnoreCase)) { columns = null; continue; }
                var cells = columns.Select(_ => new List<string>()).ToArray();
                foreach (var word in line)
                {
                    var center = (word.Left + word.Right) / 2.0;
                    // Each word goes to the column whose midpoint boundaries enclose its centre:
                    // with Unit spanning 50–80 and Price 200–260 the boundary is 140, so a word
                    // centred at 150 lands in Price.
                    var idx = 0;
                    while (idx + 1 < columns.Count && center >= (columns[idx].Right + columns[idx + 1].Left) / 2.0) idx++;
                    cells[idx].Add(word.Text);
                }
                // Returns the text of the first column mapped to the field, or an empty string
                // when the header has no such column.
                string Cell(string field)
                {
                    var idx = columns!.FindIndex(c => c.Field == field);
                    return idx < 0 ? "" : string.Join(" ", cells[idx]).Trim();
                }
                var unit = Regex.Replace(Cell("unit"), @"\s*([/-])\s*", "$1");
                var type = Cell("type");
                var priceText = Cell("price");
                if (string.IsNullOrWhiteSpace(unit) && string.IsNullOrWhiteSpace(priceText)) continue;
                // A unit must be a single token that contains a digit or comes with a type. Other
                // lines are dropped silently unless they still carry a parseable price and an
                // area, which makes them unresolved.
                if (!(Regex.IsMatch(unit, @"^[\p{L}\p{N}][\p{L}\p{N}/._-]*$") && (unit.Any(char.IsDigit) || !string.IsNullOrWhiteSpace(type)))) { if (TryNumber(priceText, true, out _) && !string.IsNullOrWhiteSpace(Cell("area"))) unresolved.Add($"{pageNumber}: {raw}"); continue; }
                var cellCurrency = FindCurrencies(priceText + " " + Cell("currency"));
                // Exactly one currency in the row's price and currency cells wins. With none
                // there, the document's only currency is used, or EGP when the document names
                // none. Anything else gives null: a bare 3,500,000 in a document mentioning EGP
                // and USD is ambiguous.
                var currency = cellCurrency.Length == 1 ? cellCurrency[0] : cellCurrency.Length == 0 && currencies.Length <= 1 ? currencies.FirstOrDefault() ?? "EGP" : null;
                var assumed = cellCurrency.Length == 0 && currencies.Length == 0;
                // Unresolved when the currency is ambiguous or its cell holds no known code, the
                // price fails or is not positive, an area, garden or roof value is present but
                // unparseable, or a cash value is present but unparseable.
                if (currency is null || (!string.IsNullOrWhiteSpace(Cell("currency")) && cellCurrency.Length == 0) || !TryNumber(priceText, true, out var price) || price <= 0 || !TryOptionalArea(Cell("area"), out var area) || !TryOptionalArea(Cell("garden"), out var garden) || !TryOptionalArea(Cell("roof"), out var roof) || (!string.IsNullOrWhiteSpace(Cell("cash")) && !TryNumber(Cell("cash"), true, out _)))
                { unresolved.Add($"{pageNumber}: {raw}"); continue; }
                // DetectHeader guarantees exactly one area column, so First finds it; an empty
                // cash cell gives a CashPrice of 0.
                rows.Add(new Unit(unit, type, Cell("rooms"), Cell("floor"), Cell("view"), Cell("building"), columns.First(c => c.Field == "area").Label, area, garden, roof, price, currency, assumed, TryNumber(Cell("cash"), true, out var cash) ? cash : 0m));
            }
        }
        // Distinct compares whole records, so repeats collapse only when every field matches,
        // including the unit number's casing. Otherwise each price and currency of the group is
        // reported.
        var repeated = 0; var collapsed = new List<Unit>();
        foreach (var group in rows.GroupBy(unit => unit.UnitNumber, StringComparer.OrdinalIgnoreCase))
        {
            if (group.Distinct().Count() != 1) unresolved.Add($"{group.Key}: " + string.Join(" / ", group.Select(unit => unit.Price.ToString(CultureInfo.InvariantCulture) + " " + unit.Currency)));
            else { collapsed.Add(group.First()); repeated += group.Count() - 1; }
        }
        return new(hasTable, collapsed, unresolved, repeated);
    }

    /// <summary>
    /// Orders words from the top of the page down, since PDF y grows upward. A new line starts when
    /// a word's bottom differs by more than 2 from that of the line's first word.
    /// </summary>
    private static IEnumerable<List<TableWord>> Lines(IReadOnlyList<TableWord> words)
    {
        var line = new List<TableWord>(); var baseline = 0.0;
        foreach (var word in words.OrderByDescending(w => w.Bottom).ThenBy(w => w.Left))
        {
            if (line.Count > 0 && Math.Abs(word.Bottom - baseline) > 2) { yield return line.OrderBy(w => w.Left).ToList(); line.Clear(); }
            if (line.Count == 0) baseline = word.Bottom;
            line.Add(word);
        }
        if (line.Count > 0) yield return line.OrderBy(w => w.Left).ToList();
    }

    /// <summary>
    /// Tries the longest phrase of up to four words first, so "Unit No." becomes one unit column.
    /// Unmatched words become single ignored columns that still occupy horizontal space.
    /// </summary>
    private static List<Column>? DetectHeader(IReadOnlyList<TableWord> line)
    {
        var columns = new List<Column>(); for (var i = 0; i < line.Count;)
        {
            var key = "ignored"; var label = line[i].Text; var span = 1;
            for (var width = Math.Min(4, line.Count - i); width >= 1; width--)
            {
                var candidate = string.Join(" ", line.Skip(i).Take(width).Select(w => w.Text)); var normalized = Regex.Replace(candidate.ToLowerInvariant(), @"[^\p{L}\p{N}]", "");
                // A currency code right after "price" is dropped, so "Price (EGP)" normalizes to
                // priceegp and then price.
                normalized = Regex.Replace(normalized, @"(?<=price)(egp|aed|eur|usd|gbp|rub|sar|qar)$", "");
                if (Aliases.TryGetValue(normalized, out var alias)) { key = alias; label = candidate; span = width; break; }
            }
            columns.Add(new(key, label, line[i].Left, line[i + span - 1].Right)); i += span;
        }
        // A header needs exactly one unit, price and area column and at least four recognized
        // columns in all.
        return new[] { "unit", "price", "area" }.All(field => columns.Count(c => c.Field == field) == 1) && columns.Count(c => c.Field != "ignored") >= 4 ? columns : null;
    }

    /// <summary>
    /// Upper-cases ISO codes, adds EGP for the listed local pound forms and EUR for the euro sign,
    /// without duplicates.
    /// </summary>
    public static string[] FindCurrencies(string text) { var values = Regex.Matches(text, @"\b(EGP|AED|EUR|USD|GBP|RUB|SAR|QAR)\b", RegexOptions.IgnoreCase).Select(match => match.Value.ToUpperInvariant()).ToList(); if (Regex.IsMatch(text, @"(?i)\bL\.?E\.?\b|E£|ج\.?\s*م\.")) values.Add("EGP"); if (text.Contains('€')) values.Add("EUR"); return values.Distinct(StringComparer.Ordinal).ToArray(); }

    private static bool TryOptionalArea(string value, out decimal number)
    {
        number = 0;
        // Blank cells and lone dashes succeed with 0. Areas skip the thousands-group rule, so
        // 1.250 is read as 1.25.
        if (string.IsNullOrWhiteSpace(value) || value.Trim() is "-" or "–") return true;
        return TryNumber(value, false, out number) && number >= 0;
    }

    private static bool TryNumber(string value, bool price, out decimal number)
    {
        number = 0;
        var text = Regex.Replace(value, @"(?i)\bLE\.|\b(EGP|AED|EUR|USD|GBP|RUB|SAR|QAR|LE)\b|L\.E\.?|E£|€|ج\.?\s*م\.", "");
        text = Regex.Replace(text, @"\s", "");
        if (!Regex.IsMatch(text, @"^\d+(?:[.,]\d+)*$")) return false;
        // With both separators present, the last one is the decimal point, so 1.234.567,50 becomes
        // 1234567.50. Otherwise a price in groups of three such as 2,500,000 loses its separators,
        // and any other comma becomes a decimal point: 85,5 is 85.5.
        if (text.Contains('.') && text.Contains(',')) { var separator = text.LastIndexOf('.') > text.LastIndexOf(',') ? '.' : ','; text = text.Replace(separator == '.' ? "," : ".", "").Replace(separator, '.'); }
        else if (price && Regex.IsMatch(text, @"^\d{1,3}(?:[.,]\d{3})+$")) text = text.Replace(",", "").Replace(".", "");
        else text = text.Replace(',', '.');
        // Only one decimal point parses, so something like 1.2.3 fails.
        return decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number);
    }

    public sealed record TableWord(string Text, double Left, double Right, double Bottom);
    public sealed record Unit(string UnitNumber, string UnitType, string Rooms, string Floor, string View, string Building, string AreaLabel, decimal Area, decimal Garden, decimal Roof, decimal Price, string Currency, bool CurrencyAssumed, decimal CashPrice);
    /// <summary>
    /// HasTable is true once any header was found, even if no unit parsed; RepeatedRows counts the
    /// collapsed duplicates.
    /// </summary>
    public sealed record Result(bool HasTable, IReadOnlyList<Unit> Units, IReadOnlyList<string> UnresolvedRows, int RepeatedRows);
    private sealed record Column(string Field, string Label, double Left, double Right);
}
