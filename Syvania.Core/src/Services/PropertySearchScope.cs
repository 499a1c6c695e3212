using Syvania.Core.Entities;
using Syvania.Core.Enums;

namespace Syvania.Core.Services;

/// <summary>Normalized location matching used by the management property list and lead property picker.</summary>
public static class PropertySearchScope
{
    public static bool MatchesLocation(RealEstateProject project, string? location)
    {
        // Both sides get the same normalisation and trimming, so only exact normalised equality on
        // city or district counts; partial text does not match.
        var value = SearchText.Normalize(location).Trim();
        // An empty or whitespace filter matches every project.
        if (value.Length == 0) return true;
        return SearchText.Normalize(project.City).Trim() == value
            || SearchText.Normalize(project.District).Trim() == value;
    }

    /// <summary>
    /// Blocked stock includes import-review items; unknown scope values match nothing.
    /// </summary>
    public static bool Includes(PropertyStatus status, PropertySearchStock stock) => stock switch
    {
        PropertySearchStock.All => true,
        PropertySearchStock.Available => CanSelectForCustomer(status),
        PropertySearchStock.Blocked => status == PropertyStatus.Blocked,
        _ => false,
    };

    /// <summary>A lead must never be attached to unreleased or explicitly blocked supply.</summary>
    public static bool CanSelectForCustomer(PropertyStatus status) =>
        status is PropertyStatus.Available or PropertyStatus.Reserved;
}
