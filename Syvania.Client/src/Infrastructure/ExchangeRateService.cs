/*
 * Fetches Egyptian-pound reference rates from the public Frankfurter API through one shared
 * HttpClient. FetchCalculatorRatesAsync filters, inverts and returns them for the calculator
 * without touching the database. RefreshIfStaleAsync reads the newest stored provider timestamp
 * and calls RefreshAsync only when it is older than the allowed age. RefreshAsync runs under a
 * one-slot lock, upserts a row for each fetched rate plus an EGP row at rate 1, and saves once.
 * Failures come back as a result with Success false rather than as exceptions.
 */
namespace Syvania.Client.Infrastructure;
using Syvania.Core.Services;
using Syvania.Data.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;

public sealed record ExchangeRateRefreshResult(bool Success, bool WasSkipped, int UpdatedCount, string Message, DateTime? RetrievedAtUtc);

public static class ExchangeRateService
{
    /// <summary>
    /// When the 8-second timeout expires, the request ends with an OperationCanceledException,
    /// which RefreshAsync reports with its own timeout message.
    /// </summary>
    static readonly HttpClient Client=new() { Timeout=TimeSpan.FromSeconds(8)};
    /// <summary>
    /// A static lock with one slot, so only one RefreshAsync at a time runs across all database
    /// contexts in the process.
    /// </summary>
    static readonly SemaphoreSlim RefreshLock=new(1,1);
    const string ProviderName="Frankfurter";
    const string Endpoint="https://api.frankfurter.dev/v2/rates?base=EGP&quotes=EUR,USD,GBP,CHF,AED,RUB,SAR,QAR";
    public static async Task<IReadOnlyList<ExchangeReferenceRate>> FetchCalculatorRatesAsync(CancellationToken cancellationToken=default)
    {
        // The API gives quote units per EGP, so 1/Rate is EGP per quote unit: a rate of 0.02
        // becomes 50.
        var rates=await FetchApiRatesAsync(cancellationToken);
        var now=DateTime.UtcNow;
        // Only listed currencies with a positive rate, a valid non-future date and an accepted
        // inverse are kept. The latest date per currency wins, and an ordinal comparison is enough
        // because yyyy-MM-dd sorts as text.
        return rates
            .Where(r => r.BaseCode == "EGP"
                && ExchangeCalculator.Currencies.Contains(r.QuoteCode)
                && r.Rate > 0
                && DateOnly.TryParseExact(r.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None, out var date)
                && date<=DateOnly.FromDateTime(now)
                && ExchangeCalculator.TryInverse(r.Rate, out _))
            .GroupBy(r => r.QuoteCode)
            .Select(g => g.OrderByDescending(r => r.Date, StringComparer.Ordinal).First())
            .Select(r => new ExchangeReferenceRate(r.QuoteCode, 1m/r.Rate,now,DateOnly.ParseExact(r.Date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None)))
            .ToArray();
    }
    /// <summary>
    /// Expects a JSON array of objects with date, base, quote and rate. A non-success status throws
    /// from EnsureSuccessStatusCode, and a JSON null body yields an empty list.
    /// </summary>
    static async Task<List<ApiRate>> FetchApiRatesAsync(CancellationToken cancellationToken)
    {
        using var request=new HttpRequestMessage(HttpMethod.Get,Endpoint);
        request.Headers.UserAgent.ParseAdd("Syvania/0.1");
        using var response=await Client.SendAsync(request,cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream=await response.Content.ReadAsStreamAsync(cancellationToken);
        var rates=await JsonSerializer.DeserializeAsync<List<ApiRate>>(stream,new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive=true
        },cancellationToken);
        return rates??[];
    }

    public static async Task<ExchangeRateRefreshResult> RefreshIfStaleAsync(
        ImmobilienDbContext database,
        TimeSpan? maximumAge=null,
        CancellationToken cancellationToken=default)
    {
        var allowedAge=maximumAge??TimeSpan.FromHours(12);
        // Only rows whose Source starts with the provider name count, so the EGP self-row from
        // RefreshAsync is ignored. With no matching rows the maximum is null and a refresh
        // follows.
        var lastRefreshUtc=await database.CurrencyExchangeRates
            .AsNoTracking()
            .Where(rate => rate.BaseCurrencyCode == "EGP" && rate.Source.StartsWith(ProviderName))
            .MaxAsync(rate => (DateTime?)rate.RetrievedAtUtc,cancellationToken);
        // Fresh data is reported as a skipped success with zero updates and the stored timestamp.
        if (lastRefreshUtc is not null && DateTime.UtcNow-lastRefreshUtc.Value<=allowedAge)
            return new ExchangeRateRefreshResult(true,true,0,"Die gespeicherten Online-Kurse sind noch aktuell.",lastRefreshUtc);
        return await RefreshAsync(database,cancellationToken);
    }

    public static async Task<ExchangeRateRefreshResult> RefreshAsync(
        ImmobilienDbContext database,
        CancellationToken cancellationToken=default)
    {
        // The wait sits outside the try, so a cancelled wait throws without releasing a slot it
        // never took.
        await RefreshLock.WaitAsync(cancellationToken);
        try
        {
            // This filter accepts any three-letter quote code and does not check dates, unlike the
            // calculator path.
            var validRates=(await FetchApiRatesAsync(cancellationToken))
                .Where(rate => rate.BaseCode=="EGP" && rate.Rate>0 && rate.QuoteCode.Length==3)
                .ToList();
            // With nothing usable, the method returns before any rows are loaded or changed.
            if (validRates.Count==0)
                return Failed("Die Kursquelle hat keine verwendbaren EGP-Kurse geliefert.");
            var existing=await database.CurrencyExchangeRates
                .Where(rate => rate.BaseCurrencyCode=="EGP")
                .ToListAsync(cancellationToken);
            var retrievedAtUtc=DateTime.UtcNow;
            foreach(var apiRate in validRates)
            {
                var row=existing.FirstOrDefault(rate => rate.QuoteCurrencyCode==apiRate.QuoteCode);
                // Rounded to 8 decimal places: 0.03 gives 33.33333333.
                var localUnitsPerQuote=Math.Round(1m/apiRate.Rate,8);
                if (row is null)
                {
                    row=new Syvania.Core.Entities.CurrencyExchangeRate
                    {
                        BaseCurrencyCode="EGP",
                        QuoteCurrencyCode=apiRate.QuoteCode
                    };
                    database.CurrencyExchangeRates.Add(row);
                    // New rows are added to the local list too, so a currency repeated in the
                    // response updates one row instead of inserting two.
                    existing.Add(row);
                }
                row.BaseUnitsPerQuoteUnit=localUnitsPerQuote;
                row.Source=$"{ProviderName} · Referenzkurs";
                row.RetrievedAtUtc=retrievedAtUtc;
                row.UpdatedAtUtc=retrievedAtUtc;
            }
            // This also finds an EGP row added by the loop above.
            var egpRow=existing.FirstOrDefault(rate => rate.QuoteCurrencyCode=="EGP");
            if (egpRow is null)
            {
                egpRow=new Syvania.Core.Entities.CurrencyExchangeRate { BaseCurrencyCode="EGP", QuoteCurrencyCode="EGP"};
                database.CurrencyExchangeRates.Add(egpRow);
            }
            egpRow.BaseUnitsPerQuoteUnit=1;
            egpRow.Source="Syvania · Basiswährung";
            egpRow.RetrievedAtUtc=retrievedAtUtc;
            egpRow.UpdatedAtUtc=retrievedAtUtc;
            // A single save writes all changes together. The reported count is the number of API
            // entries, repeats included.
            await database.SaveChangesAsync(cancellationToken);
            return new ExchangeRateRefreshResult(true,false,validRates.Count,$"{validRates.Count} Wechselkurse wurden aktualisiert.",retrievedAtUtc);
        }
        catch(OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Failed("Die Kursquelle hat nicht rechtzeitig geantwortet. Die zuletzt gespeicherten Kurse bleiben aktiv.");
        }
        catch(Exception exception)
        {
            return Failed("Die Online-Aktualisierung ist momentan nicht möglich. Die zuletzt gespeicherten Kurse bleiben aktiv. " + exception.Message);
        }
        finally
        {
            RefreshLock.Release();
        }
    }

    /// <summary>
    /// A failure carries no retrieval time and zero updates.
    /// </summary>
    static ExchangeRateRefreshResult Failed(string message)=>new(false,false,0,message,null);
    sealed record ApiRate(
        [property:System.Text.Json.Serialization.JsonPropertyName("date")] string Date,
        [property:System.Text.Json.Serialization.JsonPropertyName("base")] string BaseCode,
        [property:System.Text.Json.Serialization.JsonPropertyName("quote")] string QuoteCode,
        [property:System.Text.Json.Serialization.JsonPropertyName("rate")] decimal Rate);
}
