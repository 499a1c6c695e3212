/*
 * Prices inventory units for editing, display and export. InventoryDraft holds one unit's edited
 * price text and optional plans and turns them into a validated price change. InventoryPriceExport
 * formats plans and money per language and writes a semicolon-separated price list of sellable
 * units. InventoryPricingPolicy holds the shared rules for valid prices and plans, instalment
 * splitting, management rights, catalog syncing and effective unit status.
 */
using Syvania.Core.Enums;
using Syvania.Core.Entities;
using Syvania.Core.Synchronization;
using System.Globalization;
using System.Text;

namespace Syvania.Core.Services;

public sealed class InventoryDraft(InventoryUnit source, string language)
{
    string lang = language;
    public InventoryUnit Source { get; } = source;
    /// <summary>
    /// Formatted with "0.##" and no group separators, so TryDecimal can parse the unedited text
    /// back to the same value.
    /// </summary>
    public string PriceText { get; set; } = source.Price.ToString("0.##", InventoryPriceExport.Culture(language));
    public IReadOnlyList<InventoryPlan>? Plans { get; set; }
    public bool Selected { get; set; }
    public bool Editable => Source.Status == PropertyStatus.Available;
    /// <summary>
    /// Text that no longer parses counts as changed, so a bad edit is still flagged and then
    /// rejected by Change.
    /// </summary>
    public bool Changed => !TryDecimal(PriceText, lang, out var value) || value != Source.Price || Plans != null && !Plans.SequenceEqual(Source.Plans);
    public InventoryPriceChange Change()
    {
        // Units that are not Available, unparseable or invalid prices, more than 20 plans, or any
        // plan ValidPlan refuses all fail with the same key. A null Plans passes through as null.
        if (!Editable || !TryDecimal(PriceText, lang, out var value) || !InventoryPricingPolicy.ValidPrice(value) ||
            Plans?.Count > 20 || Plans?.Any(p => !InventoryPricingPolicy.ValidPlan(p)) == true)
            throw new InvalidOperationException("inventory_invalid");
        return new(Source.Id, Source.Revision, value, Plans);
    }
    /// <summary>
    /// Allows surrounding whitespace, a sign and the decimal separator but no thousands separators,
    /// so for "de" the text "1.234,5" fails.
    /// </summary>
    public static bool TryDecimal(string text, string language, out decimal value) =>
        decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            InventoryPriceExport.Culture(language), out value);
}
public static class InventoryPriceExport
{
    public static string TypeName(PropertyType type, string language) =>
        !Enum.IsDefined(type) ? "—" : InventoryText.Get(type.ToString(), language);
    public static InventoryUnit[] Eligible(IEnumerable<InventoryUnit> rows) => rows.Where(x => x.Status == PropertyStatus.Available && InventoryPricingPolicy.ValidPrice(x.Price)).ToArray();
    public static CultureInfo Culture(string language) => CultureInfo.GetCultureInfo(language switch { "de" => "de-DE", "ar" or "ar-EG" => "ar-EG", "es" => "es-ES", "ru" => "ru-RU", _ => "en-GB" });
    public static string Money(decimal value, string currency, string language) => value.ToString("N2", Culture(language)) + " " + currency;
    public static string Plan(InventoryPlan plan, decimal price, string currency, string language)
    {
        string T(string key) => InventoryText.Get(key, language);
        var text = $"{T("down")}: {plan.DownPaymentPercent:0.##} · {T("discount")}: {plan.DiscountPercent ?? 0:0.##} · {T("months")}: {plan.Months} · {T("interval")}: {plan.IntervalMonths}";
        // When the price or plan is invalid, a hint replaces the amounts, because Calculate would
        // throw.
        if (!InventoryPricingPolicy.ValidPrice(price) || !InventoryPricingPolicy.ValidPlan(plan)) return text + " — " + T("checkPlans");
        var amounts = InventoryPricingPolicy.Calculate(price, plan);
        // A single-instalment plan prints 0 regular instalments plus the last one.
        return text + $"\n{T("net")}: {Money(amounts.AfterDiscount, currency, language)} · {T("deposit")}: {Money(amounts.DownPayment, currency, language)}" +
               $"\n{amounts.Count - 1} × {T("instalment")}: {Money(amounts.RegularInstallment, currency, language)} + {T("last")}: {Money(amounts.LastInstallment, currency, language)}";
    }
    /// <summary>
    /// After three header rows and a column row, each eligible unit yields one row per plan, or a
    /// single hint row when it has none. Units with several plans therefore repeat.
    /// </summary>
    public static string Csv(InventoryPriceList snapshot, IEnumerable<InventoryUnit> rows, string language)
    {
        var text = new StringBuilder();
        void Add(params string[] cells) => text.AppendLine(string.Join(";", cells.Select(Cell)));
        string T(string key) => InventoryText.Get(key, language);
        Add(T("title"), snapshot.Project, snapshot.Company);
        Add(T("asof"), snapshot.AsOfUtc.ToString("O", CultureInfo.InvariantCulture));
        Add(T("disclaimer"));
        Add(T("unit"), T("type"), T("building"), T("area"), T("floor"), T("bedrooms"), T("view"), T("price"), T("currency"), T("plans"));
        foreach (var unit in Eligible(rows))
            foreach (var plan in unit.Plans.Count == 0 ? new[] { T("checkPlans") } : unit.Plans.Select(p => Plan(p, unit.Price, unit.Currency, language)).ToArray())
                Add(unit.Number, TypeName(unit.Type, language), unit.Building + " / " + unit.Phase, unit.Area.ToString(Culture(language)), unit.Floor?.ToString() ?? "—", unit.Bedrooms.ToString(), unit.View, unit.Price.ToString("F2", Culture(language)), unit.Currency, plan);
        Add("Powered by Syvania");
        return text.ToString();
    }
    /// <summary>
    /// Doubles inner quotes and wraps the cell in quotes. A leading =, +, - or @ after blanks, or a
    /// leading tab or line break, gets an apostrophe so spreadsheets show text instead of
    /// evaluating it: =1+1 becomes '=1+1.
    /// </summary>
    public static string Cell(string value)
    {
        var task = value.TrimStart();
        if (task.Length > 0 && "=+-@".Contains(task[0]) || value.StartsWith('\t') || value.StartsWith('\r') || value.StartsWith('\n')) value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
public static class InventoryPricingPolicy
{
    public static void ApplyCatalogTerms(PropertyUnitSyncItem source, Syvania.Core.Entities.PropertyUnit target, bool centrallyManaged)
    {
        // A centrally managed target keeps its own terms.
        if (centrallyManaged) return;
        target.Price = source.Price;
        target.CurrencyCode = source.CurrencyCode;
        target.DownPaymentPercent = source.DownPaymentPercent;
        target.InstallmentPeriodMonths = source.InstallmentPeriodMonths;
        target.InstallmentIntervalMonths = source.InstallmentIntervalMonths;
        target.CashDiscountPercent = source.CashDiscountPercent;
    }
    public static bool CanManage(Company company, UserRole role, RealEstateProject project)
    {
        // Requires an active company and a role valid for its type. Beyond that, platform or super
        // administrators of a platform operator qualify, as do developer or brokerage
        // administrators of the owning company when the project is not brokerage-private.
        return company.IsActive && CompanyRolePolicy.IsValidRole(company.Type, role) && (
            company.Type == CompanyType.PlatformOperator && role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator ||
            project.OwnerCompanyId == company.Id && project.Origin != ProjectOrigin.BrokeragePrivate && role is UserRole.DeveloperAdministrator or UserRole.BrokerageAdministrator);
    }
    /// <summary>
    /// 10.005 fails because rounding to two decimals changes it.
    /// </summary>
    public static bool ValidPrice(decimal value) => value > 0 && value <= 999_999_999_999_999.99m && decimal.Round(value, 2) == value;
    /// <summary>
    /// Example: 12 months paid every 5 fails because 12 % 5 is 2. A discount of exactly 100 is also
    /// refused.
    /// </summary>
    public static bool ValidPlan(InventoryPlan plan) => plan.DownPaymentPercent is >= 0 and <= 100 &&
        decimal.Round(plan.DownPaymentPercent, 2) == plan.DownPaymentPercent && plan.Months is > 0 and <= 1200 && plan.IntervalMonths > 0 && plan.IntervalMonths <= plan.Months &&
        plan.Months % plan.IntervalMonths == 0 && (plan.DiscountPercent == null || (plan.DiscountPercent is >= 0 and < 100 && decimal.Round(plan.DiscountPercent.Value, 2) == plan.DiscountPercent));
    /// <summary>
    /// Rounds to cents away from zero: 100 with 12.5 gives 112.50, and with -10 gives 90.00.
    /// </summary>
    public static decimal Adjust(decimal original, decimal percent) => decimal.Round(original * (1 + percent / 100), 2, MidpointRounding.AwayFromZero);
    public static InventoryPlanAmounts Calculate(decimal price, InventoryPlan plan)
    {
        if (!ValidPrice(price) || !ValidPlan(plan)) throw new ArgumentException("inventory_invalid");
        var original = decimal.Round(price * (1 - (plan.DiscountPercent ?? 0) / 100), 2, MidpointRounding.AwayFromZero);
        var down = decimal.Round(original * plan.DownPaymentPercent / 100, 2, MidpointRounding.AwayFromZero);
        var count = plan.Months / plan.IntervalMonths;
        // Regular instalments are floored to cents and the last takes the remainder, so the
        // deposit plus all instalments equals the discounted price. Example: 1000 with no deposit
        // over 3 instalments gives 333.33, 333.33 and 333.34.
        var regular = Math.Floor((original - down) / count * 100) / 100;
        var last = original - down - regular * (count - 1);
        return new(original, down, count, regular, last);
    }
    /// <summary>
    /// Precedence is Sold, then Blocked, then Unavailable for a cancelled project, then Reserved,
    /// else the stored status. A sold unit therefore stays Sold inside a blocked project.
    /// </summary>
    public static PropertyStatus EffectiveStatus(Syvania.Core.Entities.RealEstateProject project, Syvania.Core.Entities.PropertyUnit unit, IEnumerable<ReservationStatus> reservations, bool conflict, bool owned)
    {
        var active = reservations.ToArray();
        if (owned || active.Contains(ReservationStatus.Completed) || unit.Status == PropertyStatus.Sold) return PropertyStatus.Sold;
        if (project.IsGloballyBlocked || conflict || unit.Status == PropertyStatus.Blocked) return PropertyStatus.Blocked;
        if (project.Status is ProjectStatus.Cancelled) return PropertyStatus.Unavailable;
        if (active.Any(s => s is ReservationStatus.Confirmed)) return PropertyStatus.Reserved;
        return unit.Status;
    }
}
