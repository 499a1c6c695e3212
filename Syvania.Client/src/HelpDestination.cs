namespace Syvania.Client;

/// <summary>Where a help topic can take the user in the main window; None means nowhere.</summary>
public enum HelpDestination
{
    None,
    Dashboard,
    Projects,
    Properties,
    Search,
    GlobalSearch,
    Customers,
    CrmWork,
    Communication,
    Reservations,
    Employees,
    Import,
    Onboarding,
    Backup,
    ExchangeCalculator,
    Design,
    Resales,
    PlatformWorkspace,
    RoleWorkspace,
    Updates,
}
