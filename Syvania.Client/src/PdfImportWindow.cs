/*
 * Turns imported source material into candidate price rows and shows what an import would create.
 * Spreadsheet headers are normalized and matched against alias lists to find column indices, and
 * Cell and ParseBoolean read values through those indices. Free text is scanned either for loose
 * amount-plus-currency matches or for fixed table rows. The shared _prices list, changed by row
 * removal and grid edits, feeds RefreshImportPreview. That method fills the preview controls,
 * which BuildImportConfirmation later reads back, so the preview must be refreshed before the
 * confirmation is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace Syvania.Client;

public partial class PdfImportWindow
{
    /// <summary>
    /// Each argument is the index of the first column whose normalized header equals one of its
    /// aliases, or -1 when none does. Column position decides, not alias order: headers "BUA" and
    /// "Unit Area m2" both match the area aliases, and index 0 wins. "roomno" appears in both the
    /// unit-type and rooms lists, so one "Room No" column can feed both fields.
    /// </summary>
    private static SpreadsheetColumns DetectColumns(IReadOnlyList<string> header)
    {
        // Normalizing once up front lets FindColumn compare with plain equality.
        string[] normalized = header.Select(NormalizeHeader).ToArray();
        return new SpreadsheetColumns(
            FindColumn(normalized, "unittype", "propertytype", "immobilientyp", "roomno", "type"),
            FindColumn(normalized, "unitno", "unitnumber", "unitnr", "einheitsnummer", "einheit"),
            FindColumn(normalized, "buildingtype", "building", "gebaude", "gebaeude", "block"),
            FindColumn(normalized, "phasename", "phase", "projectphase", "constructionphase", "bauphase", "projectstage"),
            FindColumn(normalized, "roomno", "rooms", "room", "bedrooms", "bedroom", "zimmer"),
            FindColumn(normalized, "floor", "level", "stockwerk", "etage"),
            FindColumn(normalized, "features", "feature", "view", "ausblick", "aussicht"),
            FindColumn(normalized, "unitaream2", "unitarea", "bua", "area", "sqm", "qm", "m2", "livingarea", "wohnflache"),
            FindColumn(normalized, "roofterrace", "dachterrasse", "terrace"),
            FindColumn(normalized, "gardenaream2", "garden", "gardenarea", "garten", "gartenflache"),
            FindColumn(normalized, "penthouseaream2", "penthousearea", "roof", "roofarea", "dachflache"),
            FindColumn(normalized, "unitprice", "totalunitprice", "fullprice", "listprice", "saleprice", "purchaseprice", "price", "preis"));
    }

    private static int FindColumn(IReadOnlyList<string> header, params string[] aliases)
    {
        // Matching is exact on the whole normalized header, so "unitareatotal" does not match
        // "unitarea".
        for (int index = 0; index < header.Count; index++) if (aliases.Any(alias => header[index] == alias)) return index;
        return -1;
    }

    /// <summary>
    /// Lowercases first so uppercase umlauts are covered too. It strips everything except a–z,
    /// digits, ä, ö, ü and ß, then folds umlauts to their base letter and ß to "ss". For example,
    /// "Wohnfläche (m²)" becomes "wohnflache", because "²" is dropped, and "Unit No." becomes
    /// "unitno".
    /// </summary>
    private static string NormalizeHeader(string value)
        => System.Text.RegularExpressions.Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9äöüß]", string.Empty)
           .Replace("ä", "a").Replace("ö", "o").Replace("ü", "u").Replace("ß", "ss");

    /// <summary>
    /// A missing column (-1) or a row shorter than the header yields an empty string, so callers
    /// need no bounds checks.
    /// </summary>
    private static string Cell(IReadOnlyList<string> row, int column) => column < 0 || column >= row.Count ? string.Empty : row[column].Trim();

    private static bool ParseBoolean(string value)
    {
        string normalized = value.Trim().ToLowerInvariant();
        // Besides the yes-tokens, any value that ParseAmount reads as positive counts as true, so
        // a terrace cell holding "25" means the unit has one.
        return normalized is "1" or "true" or "yes" or "ja" or "x" || ParseAmount(value) > 0;
    }

    private static List<DetectedPrice> DetectPrices(string text, string unitPrefix)
    {
        // An amount is either digit groups of three separated by '.', ',' or whitespace with an
        // optional one or two decimals, or a plain run of five or more digits, followed by a
        // currency code in any case. "2,450,000 egp" matches, while "1200 EUR" does not. Numbers
        // are built from the match position before zero amounts are dropped, so the third match is
        // "PDF-003" for prefix "PDF" even if the second was filtered out. At most 500 rows are
        // kept.
        var prices = System.Text.RegularExpressions.Regex.Matches(text, @"(?<amount>\d{1,3}(?:[.,\s]\d{3})+(?:[.,]\d{1,2})?|\d{5,})\s*(?<currency>EGP|AED|EUR|USD|GBP|RUB|SAR|QAR)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Select((match, index) => new DetectedPrice { UnitNumber = $"{unitPrefix}-{index + 1:000}", Amount = ParseAmount(match.Groups["amount"].Value), Currency = match.Groups["currency"].Value.ToUpperInvariant() })
            .Where(price => price.Amount > 0).Take(500).ToList();
        return prices;
    }

    private static List<DetectedPrice> DetectStructuredPdfUnits(string text)
    {
        // Unless both column headings appear somewhere in the text, the method returns no rows
        // without scanning any lines.
        if (!text.Contains("Unit No", StringComparison.OrdinalIgnoreCase) || !text.Contains("Unit Price", StringComparison.OrdinalIgnoreCase)) return [];
        var units = new List<DetectedPrice>();
        // Splitting on both '\r' and '\n' and dropping empty entries handles either line-ending
        // style.
        foreach (string rawLine in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // A row must be: serial number, unit code, "Studio" or "N Bedroom/BR", floor
            // ("Ground", "Basement" or an ordinal), a view taken lazily up to the area, then area,
            // price per m², total price and an optional cash price. Example: "12 A-104 2 Bedroom
            // 3rd Sea View 120 25,000 3,000,000 2,700,000". The price-per-m² group is captured but
            // not stored.
            var match = System.Text.RegularExpressions.Regex.Match(rawLine, @"^\s*\d+\s+(?<unit>[A-Z0-9-]+)\s+(?<type>Studio|[1-9]\s*(?:Bedroom|BR))\s+(?<floor>Ground|Basement|\d+(?:st|nd|rd|th))\s+(?<view>.+?)\s+(?<area>\d+(?:[.,]\d+)?)\s+(?<priceM2>[\d.,]+)\s+(?<price>[\d.,]+)(?:\s+(?<cash>[\d.,]+))?\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) continue;
            decimal amount = ParseAmount(match.Groups["price"].Value);
            decimal cash = ParseAmount(match.Groups["cash"].Value);
            // Example: list 3,000,000 and cash 2,700,000 give (300,000 / 3,000,000) × 100 = 10.00
            // percent. A missing cash price, or one not below the list price, gives 0.
            decimal cashDiscount = amount > 0 && cash > 0 && cash < amount ? decimal.Round((amount - cash) / amount * 100m, 2) : 0;
            // The type text also fills Rooms. The currency is the first one FindCurrencies reports
            // for the whole text; when it reports none, "EGP" is used and marked as assumed.
            units.Add(new DetectedPrice
            {
                UnitType = match.Groups["type"].Value.Trim(), UnitNumber = match.Groups["unit"].Value.Trim(), Rooms = match.Groups["type"].Value.Trim(), Floor = match.Groups["floor"].Value.Trim(), View = match.Groups["view"].Value.Trim(),
                AreaSquareMeters = ParseAmount(match.Groups["area"].Value), Amount = amount,
                Currency = Syvania.Client.Infrastructure.PdfAvailabilityTableReader.FindCurrencies(text).FirstOrDefault() ?? "EGP",
                CurrencyAssumed = Syvania.Client.Infrastructure.PdfAvailabilityTableReader.FindCurrencies(text).Length == 0,
                CashDiscountPercent = cashDiscount
            });
        }
        // Drops rows without a positive price, keeps the first line for each unit number
        // regardless of case, and caps the result at 2000.
        return units.Where(price => price.Amount > 0).GroupBy(price => price.UnitNumber, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).Take(2000).ToList();
    }

    private void RemovePrice_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The main grid's selection takes precedence over the details grid. With nothing selected,
        // nothing is removed, but the summary and preview are still rebuilt.
        if ((DetectedPricesGrid.SelectedItem as DetectedPrice ?? DetectedDetailsGrid.SelectedItem as DetectedPrice) is DetectedPrice selected)
            _prices.Remove(selected);
        PriceSummaryText.Text = $"{_prices.Count} {Syvania.Client.Localization.UiTranslator.Text("Preiszeilen verbleiben für den Import.")}";
        RefreshImportPreview();
    }

    private void DetectedPricesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Only a committed edit in the Currency column marks the currency as chosen by the user,
        // which clears the assumed flag.
        if (e.Column.SortMemberPath == nameof(DetectedPrice.Currency) && e.EditAction == DataGridEditAction.Commit && e.Row.Item is DetectedPrice edited)
        {
            edited.CurrencyAssumed = false;
            edited.CurrencyManuallySet = true;
        }
        // CellEditEnding fires before the edited value reaches the item, so the refresh is queued
        // at Background priority to run after the commit. It is queued for every edit end,
        // cancelled ones included.
        _ = Dispatcher.BeginInvoke(new Action(RefreshImportPreview), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RefreshImportPreview()
    {
        // Returns without doing anything while the preview controls do not exist yet.
        if (ImportOutcomeTitle is null || ImportPreviewList is null) return;
        string projectName = string.IsNullOrWhiteSpace(ProjectNameTextBox?.Text) ? Syvania.Client.Localization.UiTranslator.Text("Projektname noch offen") : ProjectNameTextBox.Text.Trim();
        string city = string.IsNullOrWhiteSpace(CityTextBox?.Text) ? Syvania.Client.Localization.UiTranslator.Text("Ort noch offen") : CityTextBox.Text.Trim();
        string currency = CurrencyComboBox?.SelectedItem?.ToString() ?? "EGP";
        var prices = _prices.Where(p => p.Amount > 0).ToList();
        // Rows are grouped by unit number regardless of case, so "A-104" and "a-104" form one
        // preview entry. Groups keep the order of their first appearance.
        var grouped = _prices.Where(p => p.Amount > 0).GroupBy(p => p.UnitNumber, StringComparer.OrdinalIgnoreCase).ToList();
        ImportPreviewList.Items.Clear();
        foreach (var group in grouped)
        {
            var first = group.First();
            var rows = new System.Collections.Generic.List<string> { BuildUnitPreview(first, currency) };
            // Several rows for one unit are reported as payment variants only when every row is a
            // payment plan. Otherwise they are flagged for review, e.g. three mixed rows give "3
            // Zeilen für dieselbe Einheit – bitte prüfen".
            if (group.Count() > 1) rows.Add(string.Format(Syvania.Client.Localization.UiTranslator.Text(group.All(p => p.IsPaymentPlan) ? "{0} erkannte Zahlungsvarianten" : "{0} Zeilen für dieselbe Einheit – bitte prüfen"), group.Count()));
            ImportPreviewList.Items.Add(new ListBoxItem { Content = new TextBlock { Text = string.Join("\n", rows), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 6, 6, 8) } });
        }

        if (prices.Count > 0)
        {
            // This counts priced rows, not units: two units with three plans each give 6.
            ImportOutcomeTitle.Text = string.Format(Syvania.Client.Localization.UiTranslator.Text("{0} Zahlungsoptionen vorbereitet"), prices.Count);
            ImportOutcomeDetails.Text = string.Format(Syvania.Client.Localization.UiTranslator.Text("Sie werden nach Bestätigung dem Projekt „{0}“ und seinen vorhandenen Immobilien zugeordnet. Standort: {1}."), projectName, city);
            ImportButton.Content = Syvania.Client.Localization.UiTranslator.Text("Zahlungsoptionen übernehmen");
        }
        else if (grouped.Count == 0)
        {
            ImportOutcomeTitle.Text = Syvania.Client.Localization.UiTranslator.Text("Projektquelle ohne sichere Immobilienerkennung");
            ImportOutcomeDetails.Text = string.Format(Syvania.Client.Localization.UiTranslator.Text("Das Dokument wird dem Projekt „{0}“ zugeordnet. Es wird keine Immobilie aus unsicheren Daten angelegt."), projectName);
            ImportButton.Content = Syvania.Client.Localization.UiTranslator.Text("Dokument als Projektquelle übernehmen");
        }
        else
        {
            ImportOutcomeTitle.Text = string.Format(grouped.Count == 1 ? Syvania.Client.Localization.UiTranslator.Text("{0} Immobilie als Entwurf vorbereitet") : Syvania.Client.Localization.UiTranslator.Text("{0} Immobilien als Entwurf vorbereitet"), grouped.Count);
            ImportOutcomeDetails.Text = string.Format(
                Syvania.Client.Localization.UiTranslator.Text("Projekt: {0}\nStandort: {1}\nWährung: {2}\nVorhandene Einheiten werden vor dem Speichern auf Dubletten geprüft."),
                projectName, city, string.Join(" / ", _prices.Select(p => p.Currency).Distinct()));
            ImportOutcomeDetails.Text += "\n" + string.Join("\n", grouped.Select(group => $"{group.Key}: " + string.Join(" · ", group.Select(p => p.PaymentPlanName)
                .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).DefaultIfEmpty(Syvania.Client.Localization.UiTranslator.Text("Hauptpreis")))));
            ImportButton.Content = string.Format(grouped.Count == 1 ? Syvania.Client.Localization.UiTranslator.Text("{0} Immobilie übernehmen") : Syvania.Client.Localization.UiTranslator.Text("{0} Immobilien übernehmen"), grouped.Count);
        }

        // Counts units with at least one row whose number is blank, project-wide or generated.
        var missingIdentity = grouped.Count(group => group.Any(IsProjectInventoryDescription));
        var missingArea = grouped.Count(group => group.Any(p => p.AreaSquareMeters <= 0));
        var missingPrice = grouped.Count(group => group.Any(p => p.Amount <= 0));
        var warnings = new List<string>();
        if (grouped.Count == 0 && prices.Count == 0) warnings.Add(Syvania.Client.Localization.UiTranslator.Text("Keine Immobilie sicher erkannt. Es wird nur die Projektquelle übernommen."));
        // Every unresolved row's text is listed, joined with " | ", so the user can find it in the
        // source.
        if (_unresolvedTableRows.Count > 0) warnings.Add(string.Format(Syvania.Client.Localization.UiTranslator.Text("{0} Tabellenzeile(n) konnten nicht sicher übernommen werden. Original prüfen: {1}"), _unresolvedTableRows.Count, string.Join(" | ", _unresolvedTableRows)));
        if (_repeatedTableRows > 0) warnings.Add(string.Format(Syvania.Client.Localization.UiTranslator.Text("{0} identische Wiederholungen wurden zusammengefasst."), _repeatedTableRows));
        if (grouped.Any(group => group.Any(p => string.Equals(p.AreaSourceLabel, "BUA", StringComparison.OrdinalIgnoreCase))))
            warnings.Add(Syvania.Client.Localization.UiTranslator.Text("BUA ist die Fläche laut Quelle und nicht automatisch die Nettowohnfläche. Vor dem Speichern prüfen."));
        if (grouped.Any(group => group.Any(NeedsAreaReview)))
            warnings.Add(Syvania.Client.Localization.UiTranslator.Text("Einige Typ-/Etagenangaben passen möglicherweise nicht zur Garten- oder Dachfläche. Die Quellwerte bleiben unverändert; bitte prüfen."));
        if (missingIdentity > 0) warnings.Add(string.Format(Syvania.Client.Localization.UiTranslator.Text("{0} Einheit(en) ohne sichere Nummer"), missingIdentity));
        if (missingArea > 0) warnings.Add(string.Format(Syvania.Client.Localization.UiTranslator.Text("{0} Einheit(en) ohne erkannte Fläche"), missingArea));
        if (missingPrice > 0) warnings.Add(string.Format(Syvania.Client.Localization.UiTranslator.Text("{0} Einheit(en) ohne erkannten Preis"), missingPrice));
        // With no warnings, a general reminder to compare with the source is shown; otherwise the
        // warnings follow the prefix, separated by " · ".
        ImportWarningText.Text = warnings.Count == 0 ? Syvania.Client.Localization.UiTranslator.Text("Die wichtigsten Angaben wurden erkannt. Bitte trotzdem kurz mit dem Original vergleichen.") : Syvania.Client.Localization.UiTranslator.Text("Bitte vor dem Speichern prüfen: ") + string.Join(" · ", warnings);
    }

    /// <summary>
    /// A row describes the project's inventory rather than one identified unit when its number is
    /// blank, the project-wide marker, or a number generated from the match order by DetectPrices
    /// (prefix PDF, OCR, DOC or XLS, e.g. "PDF-001").
    /// </summary>
    private static bool IsProjectInventoryDescription(DetectedPrice item)
        => string.IsNullOrWhiteSpace(item.UnitNumber) || item.IsProjectWidePaymentPlan
           || System.Text.RegularExpressions.Regex.IsMatch(item.UnitNumber.Trim(), @"^(PDF|OCR|DOC|XLS)-\d{3}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// True when a garden area is given for a floor that ParseFloor reads as above zero (a null
    /// result does not count), or when a roof area is given for a type that does not contain
    /// "penthouse". For example, floor "3rd" with a 40 m² garden is flagged. The source values
    /// themselves are left unchanged.
    /// </summary>
    private static bool NeedsAreaReview(DetectedPrice item)
        => (item.GardenAreaSquareMeters > 0 && ParseFloor(item.Floor) is > 0)
           || (item.RoofAreaSquareMeters > 0 && !item.UnitType.Contains("penthouse", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds "number · type", then a line of available details joined with " · ", then the price
    /// and an optional review note. Blank numbers and types get placeholders. Areas use "0.#####",
    /// so 120.50 shows as "120.5", and the price uses culture-formatted N2 with CurrencyDescription
    /// supplying the currency text.
    /// </summary>
    private static string BuildUnitPreview(DetectedPrice item, string fallbackCurrency)
    {
        string unit = string.IsNullOrWhiteSpace(item.UnitNumber) ? Syvania.Client.Localization.UiTranslator.Text("Nummer noch prüfen") : item.UnitNumber.Trim();
        string type = string.IsNullOrWhiteSpace(item.UnitType) ? Syvania.Client.Localization.UiTranslator.Text("Typ noch prüfen") : item.UnitType.Trim();
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.Building)) details.Add(item.Building.Trim());
        if (!string.IsNullOrWhiteSpace(item.Rooms)) details.Add(item.Rooms.Trim());
        if (!string.IsNullOrWhiteSpace(item.Floor)) details.Add(Syvania.Client.Localization.UiTranslator.Text("Etage") + ": " + item.Floor.Trim());
        if (!string.IsNullOrWhiteSpace(item.View)) details.Add(item.View.Trim());
        string areaLabel = string.IsNullOrWhiteSpace(item.AreaSourceLabel) ? Syvania.Client.Localization.UiTranslator.Text("Fläche") : item.AreaSourceLabel;
        if (item.AreaSquareMeters > 0) details.Add($"{areaLabel}: {item.AreaSquareMeters:0.#####} m²");
        if (item.GardenAreaSquareMeters > 0) details.Add($"{Syvania.Client.Localization.UiTranslator.Text("Garten")}: {item.GardenAreaSquareMeters:0.#####} m²");
        if (item.RoofAreaSquareMeters > 0) details.Add($"{Syvania.Client.Localization.UiTranslator.Text("Dach")}: {item.RoofAreaSquareMeters:0.#####} m²");
        string money = item.Amount > 0 ? $"\n{item.Amount:N2} {CurrencyDescription(item, fallbackCurrency)}" : "";
        string review = NeedsAreaReview(item) ? "\n" + Syvania.Client.Localization.UiTranslator.Text("Typ, Etage und Außenflächen bitte mit dem Original vergleichen.") : "";
        return $"{unit} · {type}\n{string.Join(" · ", details)}{money}{review}";
    }

    /// <summary>
    /// Reuses the text already rendered in the preview controls, so it reflects the last
    /// RefreshImportPreview call rather than recomputing from _prices.
    /// </summary>
    private string BuildImportConfirmation(string exactOutcome)
    {
        const int maximumPreviewRows = 8;
        var rows = ImportPreviewList.Items.OfType<ListBoxItem>().Select(item => item.Content as TextBlock).Select(text => text?.Text)
            .Where(text => !string.IsNullOrWhiteSpace(text)).Take(maximumPreviewRows).Select(text => text!).ToList();
        // Entries beyond the first eight, including any with empty text, are summarized as a
        // count: 12 entries with 8 shown give "… +4".
        string moreRows = ImportPreviewList.Items.Count > rows.Count ? $"\n… +{ImportPreviewList.Items.Count - rows.Count}" : string.Empty;
        return $"{exactOutcome}\n\n{ImportOutcomeTitle.Text}\n\n{ImportOutcomeDetails.Text}\n\n" + string.Join("\n\n", rows) + moreRows +
               $"\n\n{ImportWarningText.Text}\n\n{Syvania.Client.Localization.UiTranslator.Text("Diese Zusammenfassung jetzt übernehmen?")}";
    }
}
