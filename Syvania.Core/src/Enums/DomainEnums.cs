/*
 * Numeric codes for the domain's companies, licenses, contracts, customers, projects, properties,
 * reservations, ownership, charges, synchronization and user roles. Most enums start at 1, so a
 * default 0 is not a member and shows a value was never set. CompanyBrandingMode, MeterStatus and
 * RecurringChargeFrequency instead name 0. Every value is assigned explicitly, so adding a member
 * does not renumber the others.
 */
namespace Syvania.Core.Enums;

public enum AdjustmentType
{
    Percentage = 1,
    FixedAmount = 2,
}

/// <summary>
/// Starts at 0, so an unset value means plain Syvania branding.
/// </summary>
public enum CompanyBrandingMode
{
    Syvania = 0,
    CoBranding = 1,
    WhiteLabel = 2,
}

/// <summary>
/// DeveloperAndBrokerage is its own value 4, not a bitwise combination of Developer and Brokerage,
/// since the enum is not marked as flags.
/// </summary>
public enum CompanyType
{
    PlatformOperator = 1,
    Developer = 2,
    Brokerage = 3,
    DeveloperAndBrokerage = 4,
}

public enum ContractTemplateStatus
{
    Draft = 1,
    InReview = 2,
    Approved = 3,
    Archived = 4,
}

public enum CustomerFileCategory
{
    PassportCopy = 1,
    AddressProof = 2,
    Contract = 3,
    Other = 4,
}

public enum CustomerProtectionEventType
{
    ExposePresented = 1,
    ViewingScheduled = 2,
    OnSiteViewing = 3,
    IntroducedToDeveloper = 4,
    HoldRequested = 5,
    ReservationRequested = 6,
}

public enum CustomerProtectionStatus
{
    PendingConfirmation = 1,
    Confirmed = 2,
    Disputed = 3,
    Released = 4,
    Expired = 5,
}

/// <summary>
/// CompanyDesignCatalog.Grant issues design access only for Trial, Active and GracePeriod, and
/// refuses Expired, Suspended and Cancelled.
/// </summary>
public enum LicenseStatus
{
    Trial = 1,
    Active = 2,
    GracePeriod = 3,
    Expired = 4,
    Suspended = 5,
    Cancelled = 6,
}

public enum MeterStatus
{
    Unknown = 0,
    Installed = 1,
    InstallationRequired = 2,
}

public enum OnboardingJobStatus
{
    Received = 1,
    Analyzing = 2,
    InReview = 3,
    WaitingForCustomer = 4,
    ReadyForApproval = 5,
    Completed = 6,
    Cancelled = 7,
}

public enum OwnershipConflictResolutionAction
{
    ConfirmRegisteredOwner = 1,
    AcceptClaimedOwner = 2,
    CorrectOwner = 3,
}

public enum OwnershipConflictStatus
{
    Open = 1,
    InReview = 2,
    Resolved = 3,
    Dismissed = 4,
}

public enum OwnershipSourceType
{
    InitialSale = 1,
    Resale = 2,
    DataMigration = 3,
    ManualCorrection = 4,
}

/// <summary>
/// ProjectFloorPlans and LegalDocument come numerically after Document, so related categories are
/// not grouped by number.
/// </summary>
public enum ProjectMediaCategory
{
    ProjectOverview = 1,
    MarketingRender = 2,
    ConstructionProgress = 3,
    ModelUnitPhoto = 4,
    UnitPhoto = 5,
    FloorPlan = 6,
    PriceList = 7,
    PaymentPlan = 8,
    Expose = 9,
    Document = 10,
    ProjectFloorPlans = 11,
    LegalDocument = 12,
}

public enum ProjectOrigin
{
    DeveloperManaged = 1,
    BrokeragePrivate = 2,
    PdfImport = 3,
    DocumentImport = 4,
}

public enum ProjectStatus
{
    Planning = 1,
    UnderConstruction = 2,
    Available = 3,
    Completed = 4,
    Paused = 5,
    Cancelled = 6,
}

public enum PropertyFileCategory
{
    Photo = 1,
    FloorPlan = 2,
    Expose = 3,
    PriceList = 4,
    Document = 5,
    OwnershipProof = 6,
}

public enum PropertyStatus
{
    Available = 1,
    Reserved = 2,
    Sold = 3,
    Blocked = 4,
    Unavailable = 5,
}

public enum PropertyType
{
    Studio = 1,
    Apartment = 2,
    Penthouse = 3,
    Duplex = 4,
    Townhouse = 5,
    Villa = 6,
    Chalet = 7,
    CommercialUnit = 8,
    Land = 9,
}

public enum RecurringChargeFrequency
{
    None = 0,
    OneTime = 1,
    Monthly = 2,
    Quarterly = 3,
    Yearly = 4,
    EveryFiveYears = 5,
}

public enum ResaleInterestStatus
{
    Interested = 1,
    ViewingPlanned = 2,
    OfferSubmitted = 3,
    Negotiation = 4,
    Completed = 5,
    Cancelled = 6,
}

public enum ReservationPaymentType
{
    DownPayment = 1,
    Installment = 2,
    FinalPayment = 3,
    Other = 4,
}

/// <summary>
/// Held and PendingServer take 7 and 8 after Completed, so numeric order is not lifecycle order.
/// </summary>
public enum ReservationStatus
{
    Requested = 1,
    Confirmed = 2,
    Rejected = 3,
    Cancelled = 4,
    Expired = 5,
    Completed = 6,
    Held = 7,
    PendingServer = 8,
}

public enum SynchronizationMode
{
    Shared = 1,
    PrivateLocal = 2,
    Disabled = 3,
    CompanyPrivate = 4,
}

/// <summary>
/// SuperAdministrator and PlatformEmployee come after ReadOnly numerically, so a larger value does
/// not imply more or fewer rights.
/// </summary>
public enum UserRole
{
    PlatformAdministrator = 1,
    DeveloperAdministrator = 2,
    DeveloperEmployee = 3,
    BrokerageAdministrator = 4,
    Agent = 5,
    ReadOnly = 6,
    SuperAdministrator = 7,
    PlatformEmployee = 8,
}
