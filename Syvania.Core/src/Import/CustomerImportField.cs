namespace Syvania.Core.Import;

/// <summary>
/// Column mapping targets for customer import.
/// </summary>
public enum CustomerImportField
{
    /// <summary>
    /// Ignore is the zero value, so an unmapped column is skipped by default.
    /// </summary>
    Ignore,
    FullName,
    FirstName,
    LastName,
    Email,
    Phone,
    Address,
    Location,
    Budget,
    Currency,
    Language,
    Notes
}
