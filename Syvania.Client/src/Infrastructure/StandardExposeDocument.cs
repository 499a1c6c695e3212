/*
 * Builds a paginated WPF FixedDocument exposé from a sequence of offers, laying each page out on a
 * landscape canvas measured in points and scaled up to WPF units. Create sends each offer through
 * a fixed series of section methods. Each section calls Page to append a new page with its header
 * and footer, then places text, boxes and images on that page's canvas. Text records every
 * non-empty string it places, shrinks the font until the text fits its height, and throws if it
 * cannot. TextPages spreads long text over extra pages. An authorized company design profile, when
 * present, supplies the colors, the name and contact lines, and a header logo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using Syvania.Core.Appearance;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Renders the fixed standard A4 expose template.
/// </summary>
public sealed class StandardExposeDocument
{
    public const string TemplateId = "syvania-expose-standard-v1";
    private const double Width = 841.8898; // A4 landscape in points
    private const double Height = 595.2756;
    /// <summary>
    /// Points are 1/72 inch and WPF units are 1/96 inch, so the factor is 96/72.
    /// </summary>
    private const double Scale = 1.3333333333333333; // points -> WPF units

    /// <summary>
    /// Null when no design is authorized for the company; every null check on it selects the
    /// default colors, offer data and header layout.
    /// </summary>
    private readonly CompanyDesignProfile? _profile;
    private readonly FixedDocument _document = new();
    /// <summary>
    /// Collects, in placement order, each non-empty string handed to Text, including strings from
    /// pages whose Text call later throws.
    /// </summary>
    private readonly List<string> _text = [];
    private readonly ImageSource? _logo;
    private Func<string, string> _translate;
    private CultureInfo _culture;
    private bool _rtl;

    public StandardExposeDocument(Func<string, string> translate, CultureInfo culture, bool rtl, Guid companyId = default, CompanyDesignAccess? personalization = null)
    {
        _translate = translate;
        _culture = culture;
        _rtl = rtl;
        // A null result is handled throughout, so the document then falls back to default colors
        // and the offer's own brokerage and contact data.
        _profile = CompanyDesignCatalog.Authorized(companyId, personalization);
        // Loaded once from an application pack resource and reused in every page footer.
        _logo = new BitmapImage(new("pack://application:,,,/Syvania;component/Assets/Syvania-Symbol.png"));
    }
    /// <summary>
    /// Each access builds a new brush from the profile color or the default hex string; Color
    /// throws if the profile string is not a recognized color.
    /// </summary>
    private Brush Background => Color(_profile?.Paper ?? "#F5F5EE");
    private Brush Navy => Color(_profile?.Ink ?? "#102E38");
    private Brush Teal => Color(_profile?.Accent ?? "#367E82");
    private Brush Muted => Color(_profile?.Muted ?? "#63777E");
    private Brush Alternate => Color(_profile?.Alternate ?? "#EAF0EC");
    /// <summary>
    /// The German literals passed here act as source strings for the injected translator.
    /// </summary>
    private string T(string source) => _translate(source);
    public string TextContent => string.Join(Environment.NewLine, _text);
    /// <summary>
    /// The document and text list are fields, so a second call appends its pages and strings to
    /// those of the first.
    /// </summary>
    public FixedDocument Create(IEnumerable<StandardExposeOffer> offers)
    {
        // Equals the point size times Scale: 841.8898 × 4/3 ≈ 1122.52 by 595.2756 × 4/3 ≈ 793.70.
        _document.DocumentPaginator.PageSize = new(1122.5197333333333, 793.7008000000001);
        foreach (var source in offers)
        {
            // With a profile, a non-destructive copy replaces Brokerage, and replaces Contact with
            // newline-separated lines: the name and tagline joined by a middle dot, then phone,
            // email, website and address.
            var offer = _profile is null ? source : source with { Brokerage = _profile.DisplayName, Contact = string.Join("\n", _profile.DisplayName + " · " + _profile.Tagline, _profile.Phone, _profile.Email, _profile.Website, _profile.Address) };
            Cover(offer);
            Details(offer);
            // The order of these calls is the page order of each offer's section.
            Plans(offer, offer.FloorPlans, T("Grundrisse"), T("Kein passender Grundriss hinterlegt."));
            Project(offer);
            PaymentComparison(offer);
            // Unlike floor plans, this section is skipped when empty, so no placeholder page
            // appears.
            if (offer.PaymentOriginals.Count > 0)
                Plans(offer, offer.PaymentOriginals, T(""), "");
            Contact(offer);
        }
        return _document;
    }

    /// <summary>
    /// The page is added to the document before the footer is drawn, so Pages.Count is already this
    /// page's one-based number.
    /// </summary>
    private Canvas Page(StandardExposeOffer offer, string kicker, string title)
    {
        var page = new FixedPage { Width = 1122.5197333333333, Height = 793.7008000000001, Background = Background };
        // The canvas always runs left to right, so x always counts from the left edge;
        // right-to-left layouts mirror x positions by hand and set FlowDirection per text block.
        var c = new Canvas { Width = Width, Height = Height, Background = Background, RenderTransform = new ScaleTransform(Scale, Scale), FlowDirection = FlowDirection.LeftToRight };
        page.Children.Add(c);
        var pageContent = new PageContent();
        ((IAddChild)pageContent).AddChild(page);
        _document.Pages.Add(pageContent);
        // With a profile, 72 points are reserved for the 60-point logo plus a gap: left to right,
        // the header spans 40 to 729.8898, before the logo at 741.8898; right to left, it spans
        // 112 to 801.8898, after the logo at 40.
        double inset = 40 + (_profile is not null && _rtl ? 72 : 0); var wide = 761.8898 - (_profile is null ? 0 : 72);
        Text(c, kicker.ToUpper(_culture), inset, 34, wide, 18, 9, Teal, true);
        Text(c, title, inset, 57, wide, 65, 29, Navy, false, true);
        if (_profile is not null)
        {
            // 741.8898 + 60 = 801.8898, the right margin, so the logo sits in the corner opposite
            // the text start.
            Box(c, _rtl ? 40 : 741.8898, 34, 60, 60, Color(_profile.LogoBackground));
            Put(c, new Image { Source = CompanyLogoSource.Load(_profile), Width = 60, Height = 60, Stretch = Stretch.Uniform }, _rtl ? 40 : 741.8898, 34);
        }
        Box(c, 40, 556.2756, 761.8898, 0.6, Color("#D5DEDA"));
        // Empty parts are dropped before joining, and the minimum size of 7 lets this line shrink
        // one point below the usual floor.
        Text(c, string.Join(" | ", (new[] { offer.Brokerage, offer.Project, offer.Unit }).Where(s => s.Length > 0)), 40, 556.2756 + 8, 366.9449, 25, 8, Muted, minimumSize: 7);
        Put(c, new Image { Source = _logo, Width = 24, Height = 24, Stretch = Stretch.Uniform }, 432.9449, 553.2756 + 4);
        Text(c, "Powered by Syvania", 463.9449, 556.2756 + 8, 125, 18, 8, Muted, false, false, true);
        // The short date follows the culture; the "00" format pads to two digits, so page 7 shows
        // "07" while page 100 shows "100".
        Text(c, DateTime.Today.ToString("d", _culture) + " | " + _document.Pages.Count.ToString("00", _culture), 661.8898, 556.2756 + 8, 140, 20, 8, Muted, false, false, true, TextAlignment.Right);
        return c;
    }

    private void Cover(StandardExposeOffer o)
    {
        var c = Page(o, string.Join(" | ", (new[] { o.Brokerage, o.Location }).Where(s => s.Length > 0)), o.Project);
        // Only the first picture goes on the cover; the rest each get their own page immediately
        // after it.
        var picture = o.Pictures.FirstOrDefault();
        Picture(c, picture?.Image, 40, 122, 761.8898, 267);
        // The fallback also appears when a picture exists but its caption is null.
        Text(c, picture?.Caption ?? T("Kein Bild hinterlegt."), 40, 398, 761.8898, 28, 8, Muted);
        Text(c, o.Unit, 40, 432, 460, 39, 27, Navy, false, true);
        Text(c, o.Summary, 40, 478, 460, 58, 12, Navy);
        Text(c, o.Price, 530, 432 + 9, 270, 37, 22, Teal, true, false, true);
        Text(c, T("Aktueller Preis und Verfügbarkeit vorbehaltlich Bestätigung.") + "\n" + o.Status, 530, 432 + 51, 270, 48, 9, Muted);
        foreach (var extra in o.Pictures.Skip(1))
        {
            var p = Page(o, o.Unit, T("Bilder zur Immobilie"));
            Picture(p, extra.Image, 40, 130, 761.8898, 367);
            Text(p, extra.Caption, 40, 508, 761.8898, 37, 9, Muted);
        }
    }
    private void Details(StandardExposeOffer o)
    {
        // Six facts fit a page in a 3×2 grid. With no facts, a single empty chunk still yields one
        // details page for the features text.
        foreach (var page in o.Facts.Count == 0 ? new ExposeFact[][] { [] } : o.Facts.Chunk(6).ToArray())
        {
            var c = Page(o, o.Unit, T("Ihre Immobilie im Detail"));
            for (int i = 0; i < page.Length; i++)
            {
                // Column i % 3 is mirrored in right to left. For example, i = 4 gives column 1 in
                // both directions (x = 294, y = 241), while i = 0 in right to left gives column 2
                // (x = 548).
                double x = 40 + (_rtl ? 2 - i % 3 : i % 3) * 254, y = 126 + (i / 3) * 115;
                Box(c, x, y, 239, 92, Brushes.White);
                Text(c, page[i].Label, x + 16, y + 15, 207, 23, 9, Teal, true);
                Text(c, page[i].Value, x + 16, y + 42, 207, 42, 22, Navy, false, true);
            }
            Text(c, T("Ausstattung und Hinweise"), 40, 380, 761.8898, 28, 19, Navy, false, true);
            string features = o.Features.Length > 0 ? o.Features : T("Keine Ausstattungsangaben");
            // Fits checks at a fixed size 11 without shrinking, so the inline or continuation
            // decision is stricter than Text's own fitting.
            bool inline = Fits(features, 761.8898, 11, 60);
            Text(c, inline ? features : T("Weitere Details auf der nächsten Seite."), 40, 418, 761.8898, 60, 11, Navy);
            Text(c, T("Flächenangaben gemäß Bestand. BUA ist keine bestätigte Nettowohnfläche. Dach- und Gartenflächen sind separat ausgewiesen."), 40, 493, 761.8898, 43, 9, Muted);
        }
        // Continuation pages come once, after all fact pages, using the same fit test as the
        // inline check above.
        if (o.Features.Length > 0 && !Fits(o.Features, 761.8898, 11, 60))
            TextPages(o, T("Ausstattung und Hinweise"), o.Features);
    }
    private void Plans(StandardExposeOffer o, IReadOnlyList<ExposeMediaPage> plans, string title, string empty)
    {
        // If the empty-list message is empty, Text skips it and the page carries only its header
        // and footer.
        if (plans.Count == 0) { var c = Page(o, o.Unit, title); Text(c, empty, 40, 165, 761.8898, 120, 14, Muted); return; }
        foreach (var plan in plans)
        {
            var c = Page(o, o.Unit, title);
            Picture(c, plan.Image, 40, 130, 761.8898, 365);
            Text(c, plan.Caption + (plan.Warning.Length > 0 ? "\n" + plan.Warning : ""), 40, 505, 761.8898, 40, 9, Muted);
        }
    }
    private void Project(StandardExposeOffer o)
    {
        var c = Page(o, o.Location, T("Das Projekt und die Lage"));
        var project = o.ProjectPlans.FirstOrDefault();
        // Falls back to the offer's first picture when no project plan exists.
        Picture(c, project?.Image ?? o.Pictures.FirstOrDefault()?.Image, 40, 126, 761.8898, 190);
        Text(c, project?.Caption ?? o.Pictures.FirstOrDefault()?.Caption ?? T("Kein Projektbild hinterlegt."), 40, 322, 761.8898, 26, 8, Muted);
        Text(c, T("Projektinformationen"), 40, 359, 440, 33, 19, Navy, false, true);
        string description = o.ProjectDescription.Length > 0 ? o.ProjectDescription : o.Location;
        bool detailsFit = Fits(description, 445, 11, 114);
        Text(c, detailsFit ? description : o.Location + "\n" + T("Weitere Details auf der nächsten Seite."), 40, 401, 445, 114, 11, Navy);
        Text(c, T("Bauträger und Vermarktung"), 530, 359, 270, 45, 19, Navy, false, true);
        Text(c, T("Bauträger") + ": " + (o.Developer.Length > 0 ? o.Developer : T("Auf Anfrage")) + "\n" + T("Maklerbüro") + ": " + o.Brokerage, 530, 412, 270, 120, 11, Navy);
        // The lifted comparison is false when there is no project plan. These three steps fix the
        // page order: warning text, then the remaining plans, then the description overflow.
        if (project?.Warning.Length > 0) TextPages(o, T("Projektplan"), project.Warning);
        if (o.ProjectPlans.Count > 1) Plans(o, o.ProjectPlans.Skip(1).ToArray(), T("Projektplan"), "");
        if (!detailsFit) TextPages(o, T("Projektinformationen"), o.ProjectDescription);
    }
    private void PaymentComparison(StandardExposeOffer o)
    {
        bool costsInline = false;
        // Up to three plans are compared per page group; with none, a single empty group still
        // produces one page with the price.
        foreach (var plans in o.PaymentOptions.Count == 0 ? new ExposePlanColumn[][] { [] } : o.PaymentOptions.Chunk(3).ToArray())
        {
            var c = Page(o, o.Unit, T("Alle Zahlungspläne im Vergleich"));
            Text(c, T("Kaufpreis") + ": " + o.Price, 40, 127, 761.8898, 28, 11, Navy);
            Text(c, T("Vergleiche alle Möglichkeiten und wähle den passenden Zahlungsplan."), 40, 156, 761.8898, 34, 10, Teal, true);
            if (plans.Length == 0)
            {
                Text(c, T(""), 40, 210, 761.8898, 70, 14, Navy);
                // Placed here only if it fits 150 points at size 11. Otherwise costsInline may
                // stay false, and the costs move to separate pages.
                if (o.AdditionalCosts.Length > 0 && Fits(o.AdditionalCosts, 761.8898, 11, 150))
                {
                    Text(c, o.AdditionalCosts, 40, 320, 761.8898, 150, 11, Navy);
                    costsInline = true;
                }
                continue;
            }
            // The union of row labels across the group, kept in first-seen order. Each page holds
            // up to seven rows: 195 + 42 + 7 × 38 = 503, just above the disclaimer at 515.
            string[] labels = plans.SelectMany(currentColumn => currentColumn.Rows).Select(row => row.Label).Distinct().ToArray();
            foreach (var rowLabels in labels.Chunk(7))
            {
                // Labels are distinct, so only the first chunk starts with labels[0] and reuses
                // the page already created; each later chunk opens a new page.
                if (rowLabels[0] != labels[0]) c = Page(o, o.Unit, T("Alle Zahlungspläne im Vergleich"));
                // The columns share the width left after the label column: with three plans,
                // (761.8898 − 182) / 3 ≈ 193.30 each.
                double tableTop = 195, labelWidth = 182, itemWidth = (761.8898 - labelWidth) / plans.Length;
                double labelLeft = _rtl ? 801.8898 - labelWidth : 40;
                Box(c, labelLeft, tableTop, labelWidth, 42, Navy);
                Text(c, T(""), labelLeft + 12, tableTop + 12, labelWidth - 24, 28, 10, Brushes.White, true);
                for (int i = 0; i < plans.Length; i++)
                {
                    // In right to left, the label column sits at 801.8898 − 182 = 619.8898 and
                    // plans run leftwards, so the first plan starts at about 426.59.
                    double x = _rtl ? labelLeft - (i + 1) * itemWidth : 40 + labelWidth + i * itemWidth;
                    Box(c, x, tableTop, itemWidth, 42, Teal);
                    Text(c, plans[i].Title, x + 12, tableTop + 10, itemWidth - 24, 30, 12, Brushes.White, true);
                }
                for (int rowNumber = 0; rowNumber < rowLabels.Length; rowNumber++)
                {
                    double y = tableTop + 42 + rowNumber * 38;
                    Box(c, 40, y, 761.8898, 38, rowNumber % 2 == 0 ? Brushes.White : Alternate);
                    Text(c, rowLabels[rowNumber], labelLeft + 12, y + 9, labelWidth - 24, 29, 10, Navy, true);
                    for (int i = 0; i < plans.Length; i++)
                    {
                        double x = _rtl ? labelLeft - (i + 1) * itemWidth : 40 + labelWidth + i * itemWidth;
                        // A plan without this row shows a dash.
                        var value = plans[i].Rows.FirstOrDefault(row => row.Label == rowLabels[rowNumber])?.Value ?? "–";
                        Text(c, value, x + 12, y + 9, itemWidth - 24, 29, 10, Navy);
                    }
                }
                // Requires six rows or fewer: six rows end at 237 + 228 = 465, clear of the note
                // at 480; seven rows would reach 503.
                if (o.AdditionalCosts.Length > 0 && rowLabels.Length <= 6 && Fits(o.AdditionalCosts, 761.8898, 9, 34))
                { Text(c, o.AdditionalCosts, 40, 480, 761.8898, 34, 9, Muted); costsInline = true; }
                Text(c, T("Preise und Zahlungsbedingungen vorbehaltlich verbindlicher Bestätigung."), 40, 515, 761.8898, 28, 9, Muted);
            }
            // Warnings for this group are added after the group's table pages and before the next
            // group.
            string warnings = string.Join("\n\n", plans.Where(currentColumn => currentColumn.Warning.Length > 0).Select(currentColumn => currentColumn.Title + "\n" + currentColumn.Warning));
            if (warnings.Length > 0)
                TextPages(o, T("Hinweise zu den Zahlungsplänen"), warnings);
        }
        if (!costsInline && o.AdditionalCosts.Length > 0) TextPages(o, T("Übergabe und zusätzliche Kosten"), o.AdditionalCosts);
    }
    private void Contact(StandardExposeOffer o)
    {
        var c = Page(o, o.Unit, T("Details ansehen. Dann entscheiden."));
        Text(c, o.Brokerage, 40, 135, 761.8898, 65, 28, Navy, false, true);
        Text(c, o.Contact.Length > 0 ? o.Contact : T("Bitte kontaktiere dein betreuendes Maklerbüro."), 40, 220, 761.8898, 100, 14, Teal);
        Text(c, T("Wähle deinen bevorzugten Zahlungsplan. Lass Preis, Verfügbarkeit und Beginn der Zahlungen vor einer Reservierung bestätigen."), 40, 342, 761.8898, 88, 12, Navy);
        Text(c, T("Informationen und Anlagen"), 40, 447, 761.8898, 29, 15, Navy, true);
        Text(c, T("Grundrisse und Zahlungspläne sind, soweit verfügbar und zugeordnet, enthalten. Projektbroschüren können separat mitgegeben werden. Visualisierungen zeigen keinen bestätigten Bauzustand."), 40, 484, 761.8898, 62, 9, Muted);
    }
    /// <summary>
    /// Each loop iteration creates a page, then binary-searches the longest prefix whose measured
    /// height at size 12 stays within 395. Because of the line height of 16.8, that is 23 lines,
    /// since 23 × 16.8 = 386.4. The cut then moves back to the last space.
    /// </summary>
    private void TextPages(StandardExposeOffer o, string title, string text)
    {
        string rest = text;
        while (rest.Length > 0)
        {
            var c = Page(o, o.Unit, title);
            // fit starts at 1, so each page consumes at least one character and the loop ends.
            int low = 1, high = rest.Length, fit = 1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                var block = MakeText(rest[..middle], 761.8898, 12, Navy);
                block.Measure(new(761.8898, double.PositiveInfinity));
                if (block.DesiredSize.Height <= 395) { fit = middle; low = middle + 1; }
                else high = middle - 1;
            }
            if (fit < rest.Length)
            {
                // Searches backwards over the whole prefix. A space at index 0 is ignored because
                // it would make fit zero and the loop would never advance. For example, fit = 120
                // with the last space at 113 puts 113 characters on the page; TrimStart then drops
                // that space from the rest.
                int space = rest.LastIndexOf(' ', fit - 1, fit);
                if (space > 0) fit = space;
            }
            Text(c, rest[..fit], 40, 136, 761.8898, 395, 12, Navy);
            rest = rest[fit..].TrimStart();
        }
    }
    private void Picture(Canvas p, ImageSource? source, double x, double y, double width, double height)
    {
        if (source is null) { Box(p, x, y, width, height, Alternate); Text(p, T("Keine Abbildung verfügbar."), x + 20, y + height / 2 - 12, width - 40, 40, 12, Muted); return; }
        // Uniform stretch keeps the aspect ratio inside the given box.
        Put(p, new Image { Source = source, Width = width, Height = height, Stretch = Stretch.Uniform }, x, y);
    }
    /// <summary>
    /// Tries the given size and steps down by 0.5 until the block fits maxHeight, with 0.1
    /// tolerance. For example, size 12 with minimum 8 tries nine sizes from 12 to 8, then throws
    /// with the text's first 60 characters. A size already below the minimum is tried exactly once.
    /// </summary>
    private void Text(Canvas p, string value, double x, double y, double width, double maxHeight, double size, Brush brush, bool bold = false, bool serif = false, bool forceLtr = false, TextAlignment? align = null, double minimumSize = 8)
    {
        if (string.IsNullOrEmpty(value)) return;
        _text.Add(value);
        TextBlock block;
        do
        {
            block = MakeText(value, width, size, brush, bold, serif, forceLtr, align);
            block.Measure(new(width, double.PositiveInfinity));
            if (block.DesiredSize.Height <= maxHeight + .1) break;
            size -= .5;
        } while (size >= minimumSize);
        if (block.DesiredSize.Height > maxHeight + .1) throw new InvalidOperationException(T("Text zu lang für die Exposé-Vorlage. Bitte Angaben prüfen.") + " " + value[..Math.Min(60, value.Length)]);
        Put(p, block, x, y);
    }
    /// <summary>
    /// BlockLineHeight with a line height of 1.4 × size makes the measured height equal lines × 1.4
    /// × size, which the page-splitting and fit checks rely on.
    /// </summary>
    private TextBlock MakeText(string value, double width, double size, Brush brush, bool bold = false, bool serif = false, bool forceLtr = false, TextAlignment? align = null) =>
        new()
        {
            Text = value,
            Width = width,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            FontFamily = new FontFamily(serif ? "Georgia" : "Segoe UI"),
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = brush,
            LineHeight = size * 1.4,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            FlowDirection = _rtl && !forceLtr ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            TextAlignment = align ?? TextAlignment.Left,
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(_culture.IetfLanguageTag)
        };
    /// <summary>
    /// Unlike Text, this check uses no shrinking and no 0.1 tolerance.
    /// </summary>
    private bool Fits(string value, double width, double size, double height)
    {
        var block = MakeText(value, width, size, Navy);
        block.Measure(new(width, double.PositiveInfinity));
        return block.DesiredSize.Height <= height;
    }

    private static Brush Color(string hex) => new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
    private static void Put(Canvas canvas, UIElement element, double x, double y) { Canvas.SetLeft(element, x); Canvas.SetTop(element, y); canvas.Children.Add(element); }
    /// <summary>
    /// A Border filled with the brush serves as a plain rectangle.
    /// </summary>
    private static void Box(Canvas canvas, double x, double y, double width, double height, Brush fill) => Put(canvas, new Border { Width = width, Height = height, Background = fill }, x, y);
}
