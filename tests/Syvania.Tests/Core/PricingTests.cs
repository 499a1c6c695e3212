/*
 * Checks inventory pricing: plan amounts, plan and price limits, which effective status wins,
 * parsing of price drafts, CSV escaping, exchange-rate selection and locale-aware amount parsing.
 * Most assertions call static members of InventoryPricingPolicy, InventoryPriceExport and
 * ExchangeCalculator directly. The draft test builds InventoryDraft objects whose Change either
 * returns an InventoryPriceChange or throws with the code "inventory_invalid".
 */
using System.Globalization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Xunit;
using Policy = Syvania.Core.Services.InventoryPricingPolicy;

namespace Syvania.Tests;

public class PricingTests
{
    static readonly InventoryPlan Plan = new(25, 12, 1, 10);

    /// <summary>
    /// The revision string "rev-7" is passed through unchanged into the price change that Change
    /// produces.
    /// </summary>
    static InventoryUnit Unit(PropertyStatus status = PropertyStatus.Available) =>
        new(Guid.NewGuid(), "rev-7", "A1", "B", "1", PropertyType.Apartment, 2, 2, 80, "Sea", 1000m, "EGP", status, [Plan], false);

    [Fact]
    public void Plan_amounts_follow_the_documented_example_and_invalid_prices_or_plans_are_refused()
    {
        // The amounts are 1000 less 10 percent, which is 900; 25 percent of that, which is 225;
        // and the remaining 675 spread over 12 payments of 56.25. With 100 over 3 payments, the
        // last payment takes the rounding remainder: 33.33, 33.33 and 33.34.
        Assert.Equal(new InventoryPlanAmounts(900m, 225m, 12, 56.25m, 56.25m), Policy.Calculate(1000m, Plan));
        Assert.Equal(new InventoryPlanAmounts(100m, 0m, 3, 33.33m, 33.34m), Policy.Calculate(100m, new InventoryPlan(0, 3, 1, null)));
        // 999 trillion with two decimals is still a valid price, and a plan with 100 percent and a
        // zero final value is still valid.
        Assert.True(Policy.ValidPrice(999_999_999_999_999.99m) && Policy.ValidPlan(new InventoryPlan(100, 24, 3, 0)));
        // Zero, a third decimal place and a value past the upper bound each throw
        // ArgumentException from Calculate.
        Assert.All([0m, 10.005m, 1_000_000_000_000_000m], price => Assert.Throws<ArgumentException>(() => Policy.Calculate(price, Plan)));
        InventoryPlan[] invalid = [new(10, 24, 5, null), new(10, 3, 6, null), new(10, 24, 3, 100), new(10.001m, 24, 3, null), new(101, 24, 3, null), new(10, 1201, 1, null)];
        Assert.All(invalid, plan => Assert.False(Policy.ValidPlan(plan)));
    }

    [Fact]
    public void Effective_status_puts_sold_before_blocked_before_cancelled_project_before_reserved()
    {
        var project = new RealEstateProject { Status = ProjectStatus.Cancelled, IsGloballyBlocked = true };
        PropertyStatus Status(bool conflict = false, bool owned = false, params ReservationStatus[] reservations) =>
            Policy.EffectiveStatus(project, new PropertyUnit { Status = PropertyStatus.Available }, reservations, conflict, owned);

        // Sold wins even over a conflict, and ownership alone also yields Sold.
        Assert.Equal(PropertyStatus.Sold, Status(true, false, ReservationStatus.Completed));
        Assert.Equal(PropertyStatus.Sold, Status(owned: true));
        // The project is globally blocked, so a confirmed reservation shows as Blocked. Once the
        // block is lifted, a conflict still gives Blocked, while the cancelled project turns the
        // reservation into Unavailable.
        Assert.Equal(PropertyStatus.Blocked, Status(false, false, ReservationStatus.Confirmed));
        project.IsGloballyBlocked = false;
        Assert.Equal(PropertyStatus.Blocked, Status(conflict: true));
        Assert.Equal(PropertyStatus.Unavailable, Status(false, false, ReservationStatus.Confirmed));
        project.Status = ProjectStatus.Available;
        // Only a confirmed reservation makes the unit Reserved; a request on its own leaves it
        // Available.
        Assert.Equal(PropertyStatus.Reserved, Status(false, false, ReservationStatus.Requested, ReservationStatus.Confirmed));
        Assert.Equal(PropertyStatus.Available, Status(false, false, ReservationStatus.Requested));
    }

    [Fact]
    public void Price_draft_parses_in_the_user_language_and_refuses_invalid_changes()
    {
        // The German comma is the decimal separator here, so "1250,5" becomes 1250.5.
        var draft = new InventoryDraft(Unit(), "de") { PriceText = "1250,5" };
        Assert.True(draft.Changed);
        Assert.Equal(new InventoryPriceChange(draft.Source.Id, "rev-7", 1250.5m, null), draft.Change());
        // A draft that has not been edited reports no change.
        Assert.False(new InventoryDraft(Unit(), "en").Changed);

        InventoryDraft[] invalid =
        [
            new(Unit(), "de") { PriceText = "1.250,50" }, new(Unit(), "en") { PriceText = "-5" }, new(Unit(PropertyStatus.Reserved), "en"),
            new(Unit(), "en") { Plans = Enumerable.Repeat(Plan, 21).ToArray() }, new(Unit(), "en") { Plans = [new InventoryPlan(10, 24, 5, null)] },
        ];
        Assert.All(invalid, d => Assert.Equal("inventory_invalid", Assert.Throws<InvalidOperationException>(d.Change).Message));
    }

    [Fact]
    public void Csv_cells_are_quoted_and_formula_starts_are_defused()
    {
        // Every cell is quoted and inner quotes are doubled. Cells starting with '=', a space or a
        // tab get a leading apostrophe so spreadsheets read them as text.
        Assert.Equal(["\"'=SUM(A1)\"", "\"' -1\"", "\"'\tx\"", "\"Say \"\"hi\"\"\""],
            new[] { "=SUM(A1)", " -1", "\tx", "Say \"hi\"" }.Select(InventoryPriceExport.Cell));
    }

    [Fact]
    public void Saved_rates_give_cross_rates_through_egp_and_conversions_report_bad_input()
    {
        CurrencyExchangeRate Row(string quote, decimal rate, int day, string source = "Frankfurter", string @base = "EGP") =>
            new() { BaseCurrencyCode = @base, QuoteCurrencyCode = quote, BaseUnitsPerQuoteUnit = rate, Source = source, RetrievedAtUtc = new DateTime(2025, 1, day) };
        var rates = ExchangeCalculator.SavedOnlineRates([Row("USD", 49m, 1), Row("USD", 50m, 3), Row("USD", 60m, 4, "Manual"),
            Row("EUR", 55m, 2), Row("EUR", 1m, 5, @base: "USD"), Row("CHF", 57m, 2), Row("GBP", 0m, 2)]);
        decimal? Rate(string from, string to) => ExchangeCalculator.TryRate(from, to, rates, out var r) ? r : null;

        // Only EGP-based rows survive. The newest USD row without a manual source wins, so 50
        // beats 49 and the manual 60 is ignored. The USD-based EUR row, the zero GBP rate and the
        // CHF row are all absent.
        Assert.Equal(["USD:50", "EUR:55"], rates.Select(r => $"{r.Currency}:{r.EgpPerUnit}"));
        // A cross rate divides the EGP values: USD to EUR is 50/55, and EGP to USD is 1/50 = 0.02.
        // A currency converts to itself at 1 even when it has no rate, while missing currencies
        // yield no rate.
        Assert.Equal([50m / 55m, 0.02m, 1m, null, null], new[] { Rate("USD", "EUR"), Rate("EGP", "USD"), Rate("GBP", "GBP"), Rate("USD", "GBP"), Rate("CHF", "EGP") });
        // 10.005 rounds to 10.01, so the midpoint goes away from zero rather than to the even
        // digit.
        Assert.True(ExchangeCalculator.TryConvert(10.005m, 1m, out var rounded) && rounded == 10.01m);
        Assert.False(ExchangeCalculator.TryConvert(-1m, 1m, out _) || ExchangeCalculator.TryConvert(1m, 0m, out _) || ExchangeCalculator.TryConvert(decimal.MaxValue, 2m, out _));
        Assert.True(ExchangeCalculator.TryInverse(0.5m, out var inverse) && inverse == 2m);
        // The inverse of decimal.MaxValue and the inverse of zero both fail instead of returning a
        // value.
        Assert.False(ExchangeCalculator.TryInverse(decimal.MaxValue, out _) || ExchangeCalculator.TryInverse(0m, out _));
    }

    [Fact]
    public void Amounts_parse_arabic_digits_in_the_culture_but_not_groups_exponents_or_negatives()
    {
        var german = ExchangeCalculator.Culture("de");
        // Eastern Arabic-Indic digits, here in their Persian form, are read in the culture's
        // format, and the surrounding spaces are trimmed.
        Assert.True(ExchangeCalculator.TryParse(" ۳,5 ", german, out var persian) && persian == 3.5m);
        // The unknown culture code "xx" still parses a dot as the decimal separator.
        Assert.True(ExchangeCalculator.TryParse("١٢.5", ExchangeCalculator.Culture("xx"), out var arabic) && arabic == 12.5m);
        Assert.False(ExchangeCalculator.TryParse("1.000,5", german, out _));
        Assert.False(ExchangeCalculator.TryParse("1e3", CultureInfo.InvariantCulture, out _));
        Assert.False(ExchangeCalculator.TryParse("-2", CultureInfo.InvariantCulture, out _));
    }
}
