/*
 * Indexes prices, broker accesses, commission agreements and resale offers once at construction.
 * Later per-unit and per-project queries are then dictionary lookups rather than scans.
 */
using Syvania.Core.Entities;

namespace Syvania.Core.Services;

public sealed class PropertyOfferLookup
{
    /// <summary>
    /// Currency codes compare ordinally and case-sensitively, so "egp" and "EGP" are separate
    /// entries.
    /// </summary>
    private readonly Dictionary<(Guid Unit, Guid Company, string Currency), PropertyCurrencyPrice> _prices = new();
    private readonly Dictionary<Guid, ProjectBrokerAccess> _accesses = new();
    private readonly Dictionary<Guid, CommissionAgreement> _commissions = new();
    private readonly CommissionAgreement? _defaultCommission;
    private readonly ILookup<Guid, PropertyResaleOffer> _resales;

    public PropertyOfferLookup(
        IEnumerable<PropertyCurrencyPrice> prices,
        IEnumerable<ProjectBrokerAccess> accesses,
        IEnumerable<CommissionAgreement>? commissions = null,
        IEnumerable<PropertyResaleOffer>? resales = null)
    {
        // Pre-sizes only when a count is available without enumerating, so lazy sequences are
        // still read only once.
        if (prices.TryGetNonEnumeratedCount(out var priceCount)) _prices.EnsureCapacity(priceCount);
        if (accesses.TryGetNonEnumeratedCount(out var accessCount)) _accesses.EnsureCapacity(accessCount);
        if (commissions is not null &&
            commissions.TryGetNonEnumeratedCount(out var commissionCount))
            _commissions.EnsureCapacity(commissionCount);

        // TryAdd keeps the first item for a duplicate key and silently drops later ones.
        foreach (var value in prices)
            _prices.TryAdd((value.PropertyUnitId, value.CompanyId, value.CurrencyCode), value);
        foreach (var value in accesses)
            _accesses.TryAdd(value.RealEstateProjectId, value);
        // The first agreement without a project becomes the default; later project-less agreements
        // are ignored.
        foreach (var value in commissions ?? [])
            if (value.RealEstateProjectId is { } project)
                _commissions.TryAdd(project, value);
            else _defaultCommission ??= value;
        _resales = (resales ?? []).ToLookup(offer => offer.PropertyUnitId);
    }

    public PropertyCurrencyPrice? FixedPrice(Guid unit, Guid? company, string currency) =>
        company is { } owner
            ? _prices.GetValueOrDefault((unit, owner, currency))
            : null;

    public ProjectBrokerAccess? Access(Guid project) =>
        _accesses.GetValueOrDefault(project);

    /// <summary>
    /// Falls back to that default when the project has no agreement of its own, so it returns null
    /// only when neither exists.
    /// </summary>
    public CommissionAgreement? Commission(Guid project) =>
        _commissions.GetValueOrDefault(project) ?? _defaultCommission;

    /// <summary>
    /// An unknown unit yields an empty sequence rather than an exception.
    /// </summary>
    public IEnumerable<PropertyResaleOffer> Resales(Guid unit) => _resales[unit];
}
