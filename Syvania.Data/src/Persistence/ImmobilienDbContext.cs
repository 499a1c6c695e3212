/*
 * Maps the real-estate, brokerage, reservation, ownership, customer and notification entities to
 * relational tables through Entity Framework Core. Each DbSet property calls Set<T>() when it is
 * read, so the context keeps no collections of its own. All table, key, index, precision, length
 * and relationship rules live in OnModelCreating. That method calls the base first, then passes
 * the same ModelBuilder to three schema helpers, then configures the remaining entities one block
 * at a time. The DeleteBehavior on each relationship decides whether deleting a parent row removes
 * its children, clears their reference, or is refused while they exist.
 */
using Syvania.Core.Entities;
using Syvania.Data.Initialization;
using Microsoft.EntityFrameworkCore;

namespace Syvania.Data.Persistence;

/// <summary>
/// The context is sealed, so its model cannot be extended by subclassing. Any further configuration
/// has to go into OnModelCreating or into the schema helpers it calls.
/// </summary>
public sealed class ImmobilienDbContext : DbContext
{
    /// <summary>
    /// The database provider and connection come entirely from the options the caller builds,
    /// typically through dependency injection. Nothing here overrides OnConfiguring.
    /// </summary>
    public ImmobilienDbContext(DbContextOptions<ImmobilienDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Every property in this list has only a getter and returns Set&lt;T&gt;() on each read, so
    /// there is no settable DbSet for EF Core to initialise. Each property still exposes its entity
    /// type to model discovery by convention. For blocks below that have no ToTable call, the table
    /// name falls back to the property name.
    /// </summary>
    public DbSet<RealEstateProject> RealEstateProjects => Set<RealEstateProject>();

    public DbSet<PropertyUnit> PropertyUnits => Set<PropertyUnit>();

    public DbSet<PropertyPaymentPlan> PropertyPaymentPlans => Set<PropertyPaymentPlan>();

    public DbSet<PropertyFile> PropertyFiles => Set<PropertyFile>();

    public DbSet<ProjectMediaFile> ProjectMediaFiles => Set<ProjectMediaFile>();

    public DbSet<ProjectProgressReport> ProjectProgressReports => Set<ProjectProgressReport>();

    public DbSet<ProjectProgressPlanItem> ProjectProgressPlanItems => Set<ProjectProgressPlanItem>();

    public DbSet<CustomerProfile> CustomerProfiles => Set<CustomerProfile>();

    public DbSet<CustomerSyncState> CustomerSyncStates => Set<CustomerSyncState>();

    /// <summary>
    /// This sync state is keyed one-to-one by its project in OnModelCreating, so this set holds at
    /// most one row per RealEstateProject.
    /// </summary>
    public DbSet<PrivateInventorySyncState> PrivateInventorySyncStates =>
        Set<PrivateInventorySyncState>();

    public DbSet<CustomerFile> CustomerFiles => Set<CustomerFile>();

    public DbSet<CustomerPropertySelection> CustomerPropertySelections =>
        Set<CustomerPropertySelection>();

    public DbSet<PropertyCurrencyPrice> PropertyCurrencyPrices => Set<PropertyCurrencyPrice>();

    public DbSet<PropertyResaleOffer> PropertyResaleOffers => Set<PropertyResaleOffer>();

    public DbSet<ResaleOfferFile> ResaleOfferFiles => Set<ResaleOfferFile>();

    public DbSet<ResaleOfferInterest> ResaleOfferInterests => Set<ResaleOfferInterest>();

    public DbSet<Company> Companies => Set<Company>();

    public DbSet<CompanyLicense> CompanyLicenses => Set<CompanyLicense>();

    public DbSet<CompanyConversationConnection> CompanyConversationConnections =>
        Set<CompanyConversationConnection>();

    public DbSet<UserAccount> UserAccounts => Set<UserAccount>();

    public DbSet<BrokerPriceRule> BrokerPriceRules => Set<BrokerPriceRule>();

    public DbSet<CommissionAgreement> CommissionAgreements => Set<CommissionAgreement>();

    public DbSet<CurrencyExchangeRate> CurrencyExchangeRates => Set<CurrencyExchangeRate>();

    public DbSet<ProjectBrokerAccess> ProjectBrokerAccesses => Set<ProjectBrokerAccess>();

    public DbSet<ProjectTranslation> ProjectTranslations => Set<ProjectTranslation>();

    public DbSet<LocalizedTextTranslation> LocalizedTextTranslations =>
        Set<LocalizedTextTranslation>();

    public DbSet<PropertyReservation> PropertyReservations => Set<PropertyReservation>();

    public DbSet<ReservationHistoryEntry> ReservationHistoryEntries =>
        Set<ReservationHistoryEntry>();

    public DbSet<ReservationDecisionNotification> ReservationDecisionNotifications =>
        Set<ReservationDecisionNotification>();

    public DbSet<CommunicationConversation> CommunicationConversations =>
        Set<CommunicationConversation>();

    public DbSet<ConversationMessage> ConversationMessages => Set<ConversationMessage>();

    public DbSet<ConversationReadState> ConversationReadStates =>
        Set<ConversationReadState>();

    public DbSet<CommunicationCommandReceipt> CommunicationCommandReceipts =>
        Set<CommunicationCommandReceipt>();

    public DbSet<SupportDiagnosticRecord> SupportDiagnosticRecords =>
        Set<SupportDiagnosticRecord>();

    public DbSet<SupportDiagnosticBatch> SupportDiagnosticBatches =>
        Set<SupportDiagnosticBatch>();

    public DbSet<ReservationPayment> ReservationPayments => Set<ReservationPayment>();

    public DbSet<CustomerProtectionRegistration> CustomerProtectionRegistrations =>
        Set<CustomerProtectionRegistration>();

    public DbSet<ContractTemplate> ContractTemplates => Set<ContractTemplate>();

    public DbSet<AuditLogEntry> AuditLogEntries => Set<AuditLogEntry>();

    public DbSet<OnboardingImportJob> OnboardingImportJobs => Set<OnboardingImportJob>();

    public DbSet<PropertyOwnership> PropertyOwnerships => Set<PropertyOwnership>();

    public DbSet<PropertyOwnershipEvent> PropertyOwnershipEvents =>
        Set<PropertyOwnershipEvent>();

    public DbSet<OwnershipConflict> OwnershipConflicts => Set<OwnershipConflict>();

    public DbSet<OwnershipConflictDocument> OwnershipConflictDocuments =>
        Set<OwnershipConflictDocument>();

    /// <summary>
    /// Its mapping is not set up inline below and is left to the schema helpers or to conventions.
    /// </summary>
    public DbSet<ResalePublication> ResalePublications => Set<ResalePublication>();
    public DbSet<ResalePublicationGrant> ResalePublicationGrants =>
        Set<ResalePublicationGrant>();

    public DbSet<CrmCustomerCare> CrmCustomerCares => Set<CrmCustomerCare>();

    public DbSet<CrmFollowUp> CrmFollowUps => Set<CrmFollowUp>();

    public DbSet<CrmActivity> CrmActivities => Set<CrmActivity>();

    public DbSet<ResaleDraft> ResaleDrafts => Set<ResaleDraft>();

    public DbSet<PlatformCompanyAssignment> PlatformCompanyAssignments =>
        Set<PlatformCompanyAssignment>();

    public DbSet<PlatformOnboardingDraft> PlatformOnboardingDrafts =>
        Set<PlatformOnboardingDraft>();

    public DbSet<MobilePushRegistration> MobilePushRegistrations =>
        Set<MobilePushRegistration>();

    public DbSet<MobilePushDelivery> MobilePushDeliveries => Set<MobilePushDelivery>();

    public DbSet<PropertyPricingState> PropertyPricingStates => Set<PropertyPricingState>();

    public DbSet<DownloadAccessCode> DownloadAccessCodes => Set<DownloadAccessCode>();

    /// <summary>
    /// The configuration is built once for the context type and cached by EF Core, so changes here
    /// take effect only when a new model is built. They reach an existing database only through a
    /// migration.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Calling the base first keeps any configuration the base class adds ahead of the entity
        // rules that follow.
        base.OnModelCreating(modelBuilder);

        // The three helpers run before the inline blocks on the same builder. Fluent settings for
        // one entity accumulate, and a later call for the same facet replaces an earlier one. So
        // an entity configured both in a helper and below ends up with the inline value.
        CommunicationSchema.Configure(modelBuilder);
        ResaleSharingSchema.Configure(modelBuilder);
        CrmWorkSchema.Configure(modelBuilder);

        // Resale drafts belong to a brokerage company through a foreign key that has no navigation
        // property on either side.
        modelBuilder.Entity<ResaleDraft>(entity =>
        {
            entity.ToTable("ResaleDrafts");
            // Unique pair: a brokerage company can hold only one draft per SourceKey. Inserting a
            // second draft for the same company and key fails at SaveChanges with a
            // DbUpdateException.
            entity.HasIndex(x => new { x.BrokerageCompanyId, x.SourceKey }).IsUnique();
            // The Revision value read at load time is added to the WHERE clause of each UPDATE and
            // DELETE. If another writer has changed Revision since, zero rows match and
            // SaveChanges throws DbUpdateConcurrencyException. IsConcurrencyToken does not
            // generate values, so the code that saves must change Revision itself, for example
            // from 3 to 4.
            entity.Property(x => x.Revision).IsConcurrencyToken();
            // Restrict makes the database refuse to delete a Company while any draft still points
            // at it.
            entity.HasOne<Company>()
                .WithMany()
                .HasForeignKey(x => x.BrokerageCompanyId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // No ToTable call, so the table takes its name from the PlatformCompanyAssignments
        // property.
        modelBuilder.Entity<PlatformCompanyAssignment>(entity =>
        {
            // The composite key doubles as a uniqueness rule, so the same user can be assigned to
            // the same company only once. There is no separate Id column.
            entity.HasKey(x =>
                new { x.UserAccountId, x.CompanyId });
            entity.Property(x => x.Revision).IsConcurrencyToken();
            // Cascade from both parents: deleting either the user account or the company removes
            // the assignment rows that join them.
            entity.HasOne<UserAccount>()
                .WithMany()
                .HasForeignKey(x => x.UserAccountId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<Company>()
                .WithMany()
                .HasForeignKey(x => x.CompanyId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // The key comes from convention because no HasKey is given. Restrict keeps the creating
        // user account from being deleted while its drafts exist.
        modelBuilder.Entity<PlatformOnboardingDraft>(entity =>
        {
            entity.Property(x => x.Revision).IsConcurrencyToken();
            entity.HasOne<UserAccount>()
                .WithMany()
                .HasForeignKey(x => x.CreatedByUserAccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // The primary key is also the foreign key to the project, which makes this a strict
        // one-to-one with at most one row per project. Cascade removes the row when the project is
        // deleted.
        modelBuilder.Entity<PrivateInventorySyncState>(entity =>
        {
            entity.ToTable("PrivateInventorySyncStates");
            entity.HasKey(x => x.ProjectId);
            // CompanyId gets a lookup index but no foreign key in this block.
            entity.HasIndex(x => x.CompanyId);
            entity.HasOne<RealEstateProject>()
                .WithOne()
                .HasForeignKey<PrivateInventorySyncState>(x => x.ProjectId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Same shape as the inventory sync state: one row per customer profile, keyed by
        // CustomerProfileId and removed with it.
        modelBuilder.Entity<CustomerSyncState>(entity =>
        {
            entity.ToTable("CustomerSyncStates");
            entity.HasKey(x => x.CustomerProfileId);
            entity.HasIndex(x => x.CompanyId);
            entity.HasOne<CustomerProfile>()
                .WithOne()
                .HasForeignKey<CustomerSyncState>(x => x.CustomerProfileId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // One pricing row per property unit, keyed by the unit id and deleted with the unit.
        // Revision guards concurrent edits in the same way as on drafts.
        modelBuilder.Entity<PropertyPricingState>(entity =>
        {
            entity.ToTable("PropertyPricingStates");
            entity.HasKey(x => x.PropertyUnitId);
            entity.Property(x => x.Revision).IsConcurrencyToken();
            entity.HasOne<PropertyUnit>()
                .WithOne()
                .HasForeignKey<PropertyPricingState>(x => x.PropertyUnitId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<RealEstateProject>(entity =>
        {
            entity.ToTable("RealEstateProjects");
            entity.HasKey(project => project.Id);
            // Precision (5, 2) stores up to three integer digits and two decimals, so the largest
            // value is 999.99. A percentage such as 37.5 is stored as 37.50.
            entity.Property(project => project.ConstructionProgressPercent)
                .HasPrecision(5, 2);
            entity.Property(project => project.MaintenanceFeePercent)
                .HasPrecision(5, 2);
            // Precision (18, 2) leaves sixteen digits before the decimal point for money amounts,
            // with cents kept exactly.
            entity.Property(project => project.ElectricityMeterInstallationCost)
                .HasPrecision(18, 2);
            entity.Property(project => project.WaterMeterInstallationCost).HasPrecision(18, 2);
            // The reason text is capped at 1000 characters. Its language code is capped at 10,
            // enough for codes such as "en" or "pt-BR".
            entity.Property(project => project.GlobalBlockReason).HasMaxLength(1000);
            entity.Property(project => project.GlobalBlockReasonLanguageCode).HasMaxLength(10);

            // Deleting a project cascades to its units and from there to their payment plans,
            // files and currency prices. Units are also the target of Restrict links from
            // reservations, resale offers, ownerships, conflicts and protection registrations. A
            // project whose units have any of those rows therefore cannot be deleted.
            entity
                .HasMany(project => project.PropertyUnits)
                .WithOne(unit => unit.RealEstateProject)
                .HasForeignKey(unit => unit.RealEstateProjectId)
                .OnDelete(DeleteBehavior.Cascade);

            // Restrict: a company that owns projects cannot be deleted until those projects are
            // removed or reassigned.
            entity
                .HasOne(project => project.OwnerCompany)
                .WithMany()
                .HasForeignKey(project => project.OwnerCompanyId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<PropertyUnit>(entity =>
        {
            entity.ToTable("PropertyUnits");
            entity.HasKey(unit => unit.Id);
            // The index is not unique, so the database does not stop two units in one project from
            // sharing a UnitNumber. It speeds up lookups by project and unit number.
            entity.HasIndex(unit => new { unit.RealEstateProjectId, unit.UnitNumber });
            entity.Property(unit => unit.ProjectPhase).HasMaxLength(100);
            // Areas use (12, 2), which holds values up to 9,999,999,999.99 square meters with two
            // decimals.
            entity.Property(unit => unit.LivingAreaSquareMeters).HasPrecision(12, 2);
            entity.Property(unit => unit.GrossAreaSquareMeters).HasPrecision(12, 2);
            entity.Property(unit => unit.LandAreaSquareMeters).HasPrecision(12, 2);
            entity.Property(unit => unit.GardenAreaSquareMeters).HasPrecision(12, 2);
            entity.Property(unit => unit.RoofAreaSquareMeters).HasPrecision(12, 2);
            entity.Property(unit => unit.Price).HasPrecision(18, 2);
            // These percentages are limited to 999.99 by the (5, 2) precision.
            entity.Property(unit => unit.DownPaymentPercent).HasPrecision(5, 2);
            entity.Property(unit => unit.CashDiscountPercent).HasPrecision(5, 2);
            entity.Property(unit => unit.MaintenanceFee).HasPrecision(18, 2);
            entity.Property(unit => unit.ElectricityMeterInstallationCost)
                .HasPrecision(18, 2);
            entity.Property(unit => unit.WaterMeterInstallationCost).HasPrecision(18, 2);
        });

        modelBuilder.Entity<PropertyPaymentPlan>(entity =>
        {
            entity.ToTable("PropertyPaymentPlans");
            entity.HasKey(plan => plan.Id);
            entity.Property(plan => plan.DownPaymentPercent).HasPrecision(5, 2);
            entity.Property(plan => plan.CashDiscountPercent).HasPrecision(5, 2);

            // The unit's PaymentPlans collection is the inverse navigation. Plans are deleted
            // together with their unit.
            entity
                .HasOne(plan => plan.PropertyUnit)
                .WithMany(unit => unit.PaymentPlans)
                .HasForeignKey(plan => plan.PropertyUnitId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PropertyFile>(entity =>
        {
            entity.ToTable("PropertyFiles");
            entity.HasKey(file => file.Id);

            // Files are tied to the unit's Files collection and are removed when the unit is
            // deleted.
            entity
                .HasOne(file => file.PropertyUnit)
                .WithMany(unit => unit.Files)
                .HasForeignKey(file => file.PropertyUnitId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ProjectMediaFile>(entity =>
        {
            entity.ToTable("ProjectMediaFiles");
            entity.HasKey(file => file.Id);
            entity.Property(file => file.ProgressPlanAreaName).HasMaxLength(200);
            // A project can hold only one media file per ContentHash value. Adding a second file
            // with the same hash to the same project fails at insert, while the same hash under
            // another project is accepted.
            entity.HasIndex(file => new { file.RealEstateProjectId, file.ContentHash })
                .IsUnique();
            entity
                .HasOne(file => file.RealEstateProject)
                .WithMany(project => project.MediaFiles)
                .HasForeignKey(file => file.RealEstateProjectId)
                .OnDelete(DeleteBehavior.Cascade);
            // SetNull keeps the media file when its unit is deleted and clears PropertyUnitId
            // instead. The file stays attached to its project.
            entity
                .HasOne(file => file.PropertyUnit)
                .WithMany()
                .HasForeignKey(file => file.PropertyUnitId)
                .OnDelete(DeleteBehavior.SetNull);
            // Deleting a progress report likewise keeps its media and clears
            // ProjectProgressReportId. The files are removed only when the project itself is
            // deleted.
            entity
                .HasOne(file => file.ProjectProgressReport)
                .WithMany(report => report.MediaFiles)
                .HasForeignKey(file => file.ProjectProgressReportId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ProjectProgressReport>(entity =>
        {
            entity.ToTable("ProjectProgressReports");
            entity.HasKey(report => report.Id);
            entity.Property(report => report.ProgressPercent).HasPrecision(5, 2);
            entity.Property(report => report.ReportedByDisplayName).HasMaxLength(200);
            // The index is not unique, so several reports can share a project and date. It suits
            // queries that select one project's reports by date.
            entity.HasIndex(report => new
            {
                report.RealEstateProjectId,
                report.ReportDate
            });
            entity
                .HasOne(report => report.RealEstateProject)
                .WithMany(project => project.ProgressReports)
                .HasForeignKey(report => report.RealEstateProjectId)
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting the reporting user keeps the report and nulls ReportedByUserAccountId.
            // ReportedByDisplayName is a separate column and is left as stored.
            entity
                .HasOne(report => report.ReportedByUserAccount)
                .WithMany()
                .HasForeignKey(report => report.ReportedByUserAccountId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ProjectProgressPlanItem>(entity =>
        {
            entity.ToTable("ProjectProgressPlanItems");
            entity.HasKey(item => item.Id);
            entity.Property(item => item.WeightPercent).HasPrecision(5, 2);
            entity.Property(item => item.CompletionPercent).HasPrecision(5, 2);
            // The index is not unique, so duplicate SortOrder values within one project are not
            // blocked by the database.
            entity.HasIndex(item => new { item.RealEstateProjectId, item.SortOrder });
            entity
                .HasOne(item => item.RealEstateProject)
                .WithMany(project => project.ProgressPlanItems)
                .HasForeignKey(item => item.RealEstateProjectId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CustomerProfile>(entity =>
        {
            entity.ToTable("CustomerProfiles");
            entity.HasKey(customer => customer.Id);
            entity.Property(customer => customer.MaximumBudget).HasPrecision(18, 2);
            entity.Property(customer => customer.MinimumAreaSquareMeters).HasPrecision(12, 2);
            entity.Property(customer => customer.MaximumDownPaymentPercent).HasPrecision(5, 2);
            // Supports lookups of customers by company and name. The index is not unique, and this
            // block declares no foreign key from CompanyId to Company.
            entity.HasIndex(customer => new { customer.CompanyId, customer.FullName });
        });

        modelBuilder.Entity<CustomerFile>(entity =>
        {
            entity.ToTable("CustomerFiles");
            entity.HasKey(file => file.Id);
            entity.HasIndex(file => file.CustomerProfileId);
            entity
                .HasOne(file => file.CustomerProfile)
                .WithMany(customer => customer.Files)
                .HasForeignKey(file => file.CustomerProfileId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CustomerPropertySelection>(entity =>
        {
            entity.ToTable("CustomerPropertySelections");
            entity.HasKey(selection => selection.Id);
            // Unique pair: a customer can select a given unit only once, so a repeated selection
            // fails at insert.
            entity.HasIndex(selection => new { selection.CustomerProfileId, selection.PropertyUnitId })
                .IsUnique();
            // Both links cascade, so a selection disappears when either its customer profile or
            // its unit is deleted.
            entity
                .HasOne(selection => selection.CustomerProfile)
                .WithMany(customer => customer.PropertySelections)
                .HasForeignKey(selection => selection.CustomerProfileId)
                .OnDelete(DeleteBehavior.Cascade);
            entity
                .HasOne(selection => selection.PropertyUnit)
                .WithMany()
                .HasForeignKey(selection => selection.PropertyUnitId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PropertyCurrencyPrice>(entity =>
        {
            entity.ToTable("PropertyCurrencyPrices");
            entity.HasKey(price => price.Id);
            entity.Property(price => price.Amount).HasPrecision(18, 2);
            // Exactly one Amount is allowed per unit, company and currency code. For example, a
            // second USD price for the same unit and company violates the index.
            entity.HasIndex(price => new
            {
                price.PropertyUnitId,
                price.CompanyId,
                price.CurrencyCode
            })
                .IsUnique();
            entity
                .HasOne(price => price.PropertyUnit)
                .WithMany(unit => unit.CurrencyPrices)
                .HasForeignKey(price => price.PropertyUnitId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PropertyResaleOffer>(entity =>
        {
            entity.ToTable("PropertyResaleOffers");
            entity.HasKey(offer => offer.Id);
            entity.Property(offer => offer.AskingPrice).HasPrecision(18, 2);
            entity.Property(offer => offer.BrokerageCommissionValue).HasPrecision(18, 2);
            entity.Property(offer => offer.AgentSharePercent).HasPrecision(5, 2);
            entity.HasIndex(offer => new { offer.BrokerageCompanyId, offer.IsActive });
            // Every link on a resale offer uses Restrict. The unit, the brokerage company and the
            // creating user cannot be deleted while an offer references them.
            entity
                .HasOne(offer => offer.PropertyUnit)
                .WithMany()
                .HasForeignKey(offer => offer.PropertyUnitId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(offer => offer.BrokerageCompany)
                .WithMany()
                .HasForeignKey(offer => offer.BrokerageCompanyId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(offer => offer.CreatedByUserAccount)
                .WithMany()
                .HasForeignKey(offer => offer.CreatedByUserAccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ResaleOfferFile>(entity =>
        {
            entity.ToTable("ResaleOfferFiles");
            entity.HasKey(file => file.Id);
            // Not unique, so an offer can hold several files in the same Category. The index
            // speeds up listing an offer's files by category.
            entity.HasIndex(file => new { file.PropertyResaleOfferId, file.Category });
            entity
                .HasOne(file => file.PropertyResaleOffer)
                .WithMany(offer => offer.Files)
                .HasForeignKey(file => file.PropertyResaleOfferId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ResaleOfferInterest>(entity =>
        {
            entity.ToTable("ResaleOfferInterests");
            entity.HasKey(interest => interest.Id);
            // A customer can register interest in a given offer only once.
            entity.HasIndex(interest => new
            {
                interest.PropertyResaleOfferId,
                interest.CustomerProfileId
            }).IsUnique();
            entity.HasIndex(interest => new
            {
                interest.BrokerageCompanyId,
                interest.Status
            });
            entity.Property(interest => interest.FinalSalePrice).HasPrecision(18, 2);
            entity.Property(interest => interest.BrokerageCommissionAmount)
                .HasPrecision(18, 2);
            entity.Property(interest => interest.AgentCommissionAmount)
                .HasPrecision(18, 2);
            // Interests follow their offer on delete. The brokerage company, customer and creating
            // user stay protected by Restrict.
            entity
                .HasOne(interest => interest.PropertyResaleOffer)
                .WithMany()
                .HasForeignKey(interest => interest.PropertyResaleOfferId)
                .OnDelete(DeleteBehavior.Cascade);
            entity
                .HasOne(interest => interest.BrokerageCompany)
                .WithMany()
                .HasForeignKey(interest => interest.BrokerageCompanyId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(interest => interest.CustomerProfile)
                .WithMany()
                .HasForeignKey(interest => interest.CustomerProfileId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(interest => interest.CreatedByUserAccount)
                .WithMany()
                .HasForeignKey(interest => interest.CreatedByUserAccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Company>(entity =>
        {
            entity.ToTable("Companies");
            entity.HasKey(company => company.Id);
            // Theme id and logo content type are limited to 64 characters each.
            entity.Property(company => company.EnforcedThemeId).HasMaxLength(64);
            entity.Property(company => company.CustomLogoContentType).HasMaxLength(64);
        });

        modelBuilder.Entity<CompanyLicense>(entity =>
        {
            entity.ToTable("CompanyLicenses");
            entity.HasKey(license => license.Id);
            // The unique index on CompanyId, together with the one-to-one mapping, allows at most
            // one license per company. The license is deleted with its company.
            entity.HasIndex(license => license.CompanyId).IsUnique();
            entity
                .HasOne(license => license.Company)
                .WithOne()
                .HasForeignKey<CompanyLicense>(license => license.CompanyId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<UserAccount>(entity =>
        {
            entity.ToTable("UserAccounts");
            entity.HasKey(user => user.Id);
            // A unique Email means two accounts cannot share an address. Whether "A@x" and "a@x"
            // count as equal depends on the database collation, not on this mapping.
            entity.HasIndex(user => user.Email).IsUnique();
            entity.Property(user => user.PreferredThemeId).HasMaxLength(64);
            // Restrict: a company that still has user accounts cannot be deleted. So the cascades
            // from Company to assignments, licenses, templates and audit entries only run once no
            // users, projects, drafts or other restricted rows point at it.
            entity
                .HasOne(user => user.Company)
                .WithMany()
                .HasForeignKey(user => user.CompanyId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<MobilePushRegistration>(entity =>
        {
            entity.ToTable("MobilePushRegistrations");
            entity.HasKey(item => item.Id);
            // A user can have only one registration per InstallationId. Registering the same
            // installation again has to update the existing row rather than insert a new one.
            entity.HasIndex(item => new
            {
                item.UserAccountId,
                item.InstallationId
            }).IsUnique();
            // This block declares no foreign keys, so registrations are not removed by the
            // database when their user is deleted.
            entity.HasIndex(item => new { item.UserAccountId, item.IsActive });
        });

        modelBuilder.Entity<MobilePushDelivery>(entity =>
        {
            entity.ToTable("MobilePushDeliveries");
            entity.HasKey(item => item.Id);
            // Each registration receives at most one delivery per SourceHistoryEntryId, so queuing
            // the same entry twice for one device fails at insert.
            entity.HasIndex(item => new
            {
                item.MobilePushRegistrationId,
                item.SourceHistoryEntryId
            }).IsUnique();
            // Suits queries that filter deliveries by Status and then by NextAttemptAtUtc. No
            // foreign key links a delivery to its registration in this block.
            entity.HasIndex(item => new
            {
                item.Status,
                item.NextAttemptAtUtc
            });
        });

        modelBuilder.Entity<DownloadAccessCode>(entity =>
        {
            entity.ToTable("DownloadAccessCodes");
            entity.HasKey(item => item.Id);
            // Codes are looked up by CodeHash, which must be unique across all rows. The column is
            // limited to 64 characters.
            entity.HasIndex(item => item.CodeHash).IsUnique();
            // Fits queries that select active codes by expiry time.
            entity.HasIndex(item => new { item.IsActive, item.ExpiresAtUtc });
            entity.Property(item => item.RecipientName).HasMaxLength(200);
            // 320 characters is the usual upper limit for an email address: 64 for the local part,
            // 1 for the @ and 255 for the domain.
            entity.Property(item => item.RecipientEmail).HasMaxLength(320);
            entity.Property(item => item.CodeHash).HasMaxLength(64);
            entity
                .HasOne(item => item.CreatedByUserAccount)
                .WithMany()
                .HasForeignKey(item => item.CreatedByUserAccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<BrokerPriceRule>(entity =>
        {
            entity.ToTable("BrokerPriceRules");
            entity.HasKey(rule => rule.Id);
            // Only the markup value needs an explicit precision here. Key, table and the remaining
            // columns follow this block and conventions.
            entity.Property(rule => rule.MarkupValue).HasPrecision(18, 2);
        });

        modelBuilder.Entity<CommissionAgreement>(entity =>
        {
            entity.ToTable("CommissionAgreements");
            entity.HasKey(agreement => agreement.Id);
            entity.Property(agreement => agreement.BrokerageCommissionValue)
                .HasPrecision(18, 2);
            // The agent share is a percentage, limited to 999.99 by (5, 2).
            entity.Property(agreement => agreement.AgentSharePercent).HasPrecision(5, 2);
        });

        modelBuilder.Entity<PropertyReservation>(entity =>
        {
            entity.ToTable("PropertyReservations");
            entity.HasKey(reservation => reservation.Id);
            // ReferenceCode must be unique across all reservations, so a code generator has to
            // handle a collision at insert.
            entity.HasIndex(reservation => reservation.ReferenceCode).IsUnique();
            // Not unique. It serves lists of one brokerage company's reservations filtered by
            // Status.
            entity.HasIndex(reservation => new
            {
                reservation.BrokerageCompanyId,
                reservation.Status
            });
            // Reservation money columns are all stored at (18, 2).
            entity.Property(reservation => reservation.AgreedPriceEgp).HasPrecision(18, 2);
            entity.Property(reservation => reservation.BrokerageCommissionEgp)
                .HasPrecision(18, 2);
            entity.Property(reservation => reservation.AgentCommissionEgp)
                .HasPrecision(18, 2);
            entity.Property(reservation => reservation.DownPaymentPercent)
                .HasPrecision(5, 2);
            entity.Property(reservation => reservation.CashDiscountPercent)
                .HasPrecision(5, 2);
            // All four links use Restrict, so the company, customer, unit and requesting user of
            // any reservation cannot be deleted while it exists.
            entity
                .HasOne(reservation => reservation.BrokerageCompany)
                .WithMany()
                .HasForeignKey(reservation => reservation.BrokerageCompanyId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(reservation => reservation.CustomerProfile)
                .WithMany()
                .HasForeignKey(reservation => reservation.CustomerProfileId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(reservation => reservation.PropertyUnit)
                .WithMany()
                .HasForeignKey(reservation => reservation.PropertyUnitId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(reservation => reservation.RequestedByUserAccount)
                .WithMany()
                .HasForeignKey(reservation => reservation.RequestedByUserAccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<PropertyOwnership>(entity =>
        {
            entity.ToTable("PropertyOwnerships");
            entity.HasKey(ownership => ownership.Id);
            // Unique PropertyUnitId: a unit has at most one ownership row, so a change of owner
            // updates this row rather than adding one.
            entity.HasIndex(ownership => ownership.PropertyUnitId).IsUnique();
            // Each source record can create at most one ownership. Processing the same SourceType
            // and SourceEntityId again fails at insert instead of creating a duplicate.
            entity.HasIndex(ownership => new
            {
                ownership.SourceType,
                ownership.SourceEntityId
            }).IsUnique();
            entity.Property(ownership => ownership.Revision).IsConcurrencyToken();
            entity.HasOne(ownership => ownership.PropertyUnit)
                .WithMany()
                .HasForeignKey(ownership => ownership.PropertyUnitId)
                .OnDelete(DeleteBehavior.Restrict);
            // Deleting the owner's customer profile keeps the ownership row and clears
            // OwnerCustomerProfileId, so the unit is left with no recorded owner.
            entity.HasOne(ownership => ownership.OwnerCustomerProfile)
                .WithMany()
                .HasForeignKey(ownership => ownership.OwnerCustomerProfileId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<PropertyOwnershipEvent>(entity =>
        {
            entity.ToTable("PropertyOwnershipEvents");
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => new
            {
                item.PropertyUnitId,
                item.OccurredAtUtc
            });
            // Events are unique per source record, so replaying the same source cannot insert a
            // second event. Events keep their own PropertyUnitId with no foreign key from this
            // block.
            entity.HasIndex(item => new { item.SourceType, item.SourceEntityId })
                .IsUnique();
            // Events are deleted together with their ownership row.
            entity.HasOne(item => item.PropertyOwnership)
                .WithMany()
                .HasForeignKey(item => item.PropertyOwnershipId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<OwnershipConflict>(entity =>
        {
            entity.ToTable("OwnershipConflicts");
            entity.HasKey(conflict => conflict.Id);
            entity.HasIndex(conflict => new
            {
                conflict.Status,
                conflict.DetectedAtUtc
            });
            // Not unique, so one source can give rise to several conflict rows for the same unit.
            entity.HasIndex(conflict => new
            {
                conflict.PropertyUnitId,
                conflict.SourceType,
                conflict.SourceEntityId
            });
            // A unit with conflicts cannot be deleted.
            entity.HasOne(conflict => conflict.PropertyUnit)
                .WithMany()
                .HasForeignKey(conflict => conflict.PropertyUnitId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<OwnershipConflictDocument>(entity =>
        {
            entity.ToTable("OwnershipConflictDocuments");
            entity.HasKey(document => document.Id);
            // The explicit index on the foreign key speeds up loading one conflict's documents.
            // The documents are removed with their conflict.
            entity.HasIndex(document => document.OwnershipConflictId);
            entity.HasOne(document => document.OwnershipConflict)
                .WithMany()
                .HasForeignKey(document => document.OwnershipConflictId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ReservationHistoryEntry>(entity =>
        {
            entity.ToTable("ReservationHistoryEntries");
            entity.HasKey(item => item.Id);
            // Supports reading one reservation's entries in time order.
            entity.HasIndex(item => new
            {
                item.PropertyReservationId,
                item.OccurredAtUtc
            });
            entity.HasOne(item => item.PropertyReservation)
                .WithMany(reservation => reservation.History)
                .HasForeignKey(item => item.PropertyReservationId)
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting the user who made a change keeps the entry and clears
            // ChangedByUserAccountId.
            entity.HasOne(item => item.ChangedByUserAccount)
                .WithMany()
                .HasForeignKey(item => item.ChangedByUserAccountId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ReservationDecisionNotification>(entity =>
        {
            entity.ToTable("ReservationDecisionNotifications");
            entity.HasKey(item => item.Id);
            entity.Property(item => item.Reason).HasMaxLength(1000);
            // One notification per recipient per history entry, so sending the same decision twice
            // to one user fails at insert.
            entity.HasIndex(item => new
            {
                item.RecipientUserAccountId,
                item.SourceHistoryEntryId
            }).IsUnique();
            // Fits per-company, per-recipient queries that filter on ReadAtUtc.
            entity.HasIndex(item => new
            {
                item.CompanyId,
                item.RecipientUserAccountId,
                item.ReadAtUtc
            });
            entity.HasOne(item => item.PropertyReservation)
                .WithMany()
                .HasForeignKey(item => item.PropertyReservationId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ReservationPayment>(entity =>
        {
            entity.ToTable("ReservationPayments");
            entity.HasKey(payment => payment.Id);
            entity.Property(payment => payment.AmountDueEgp).HasPrecision(18, 2);
            entity.Property(payment => payment.AmountReceivedEgp).HasPrecision(18, 2);
            // SequenceNumber must be unique within a reservation. With payments 1, 2 and 3 stored,
            // inserting another payment numbered 2 fails. The payments are deleted with their
            // reservation.
            entity.HasIndex(payment => new
            {
                payment.PropertyReservationId,
                payment.SequenceNumber
            }).IsUnique();
            entity
                .HasOne(payment => payment.PropertyReservation)
                .WithMany(reservation => reservation.Payments)
                .HasForeignKey(payment => payment.PropertyReservationId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CustomerProtectionRegistration>(entity =>
        {
            entity.ToTable("CustomerProtectionRegistrations");
            entity.HasKey(registration => registration.Id);
            // As with reservations, ReferenceCode is unique across all registrations.
            entity.HasIndex(registration => registration.ReferenceCode).IsUnique();
            // Fits checks for a project that filter by ProtectedUntilUtc and Status.
            entity.HasIndex(registration => new
            {
                registration.RealEstateProjectId,
                registration.ProtectedUntilUtc,
                registration.Status
            });
            // Every link uses Restrict, so none of the referenced company, customer, project, unit
            // or registering user can be deleted while a registration exists.
            entity
                .HasOne(registration => registration.BrokerageCompany)
                .WithMany()
                .HasForeignKey(registration => registration.BrokerageCompanyId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(registration => registration.CustomerProfile)
                .WithMany()
                .HasForeignKey(registration => registration.CustomerProfileId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(registration => registration.RealEstateProject)
                .WithMany()
                .HasForeignKey(registration => registration.RealEstateProjectId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(registration => registration.PropertyUnit)
                .WithMany()
                .HasForeignKey(registration => registration.PropertyUnitId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(registration => registration.RegisteredByUserAccount)
                .WithMany()
                .HasForeignKey(registration => registration.RegisteredByUserAccountId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ContractTemplate>(entity =>
        {
            entity.ToTable("ContractTemplates");
            entity.HasKey(template => template.Id);
            // Not unique, so several active templates can exist for the same company and country.
            entity.HasIndex(template => new
            {
                template.CompanyId,
                template.CountryCode,
                template.IsActive
            });
            // Templates are deleted with their company. Deleting the approving user only clears
            // ApprovedByUserAccountId.
            entity
                .HasOne(template => template.Company)
                .WithMany()
                .HasForeignKey(template => template.CompanyId)
                .OnDelete(DeleteBehavior.Cascade);
            entity
                .HasOne(template => template.ApprovedByUserAccount)
                .WithMany()
                .HasForeignKey(template => template.ApprovedByUserAccountId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<AuditLogEntry>(entity =>
        {
            entity.ToTable("AuditLogEntries");
            entity.HasKey(entry => entry.Id);
            // Two access paths: by company in time order, and by the entity a log entry concerns.
            entity.HasIndex(entry => new { entry.CompanyId, entry.OccurredAtUtc });
            entity.HasIndex(entry => new { entry.EntityType, entry.EntityId });
            // Cascade: deleting a company also deletes its audit entries. Deleting the acting user
            // only clears ChangedByUserAccountId.
            entity
                .HasOne(entry => entry.Company)
                .WithMany()
                .HasForeignKey(entry => entry.CompanyId)
                .OnDelete(DeleteBehavior.Cascade);
            entity
                .HasOne(entry => entry.ChangedByUserAccount)
                .WithMany()
                .HasForeignKey(entry => entry.ChangedByUserAccountId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<OnboardingImportJob>(entity =>
        {
            entity.ToTable("OnboardingImportJobs");
            entity.HasKey(job => job.Id);
            // Data quality is a percentage at (5, 2).
            entity.Property(job => job.DataQualityPercent).HasPrecision(5, 2);
            entity.HasIndex(job => new { job.CompanyId, job.Status });
            entity.HasIndex(job => new
            {
                job.AssignedToUserAccountId,
                job.Status
            });
            // A company with import jobs cannot be deleted. The project and user links are nulled
            // when their targets go away.
            entity
                .HasOne(job => job.Company)
                .WithMany()
                .HasForeignKey(job => job.CompanyId)
                .OnDelete(DeleteBehavior.Restrict);
            entity
                .HasOne(job => job.RealEstateProject)
                .WithMany()
                .HasForeignKey(job => job.RealEstateProjectId)
                .OnDelete(DeleteBehavior.SetNull);
            entity
                .HasOne(job => job.AssignedToUserAccount)
                .WithMany()
                .HasForeignKey(job => job.AssignedToUserAccountId)
                .OnDelete(DeleteBehavior.SetNull);
            entity
                .HasOne(job => job.CreatedByUserAccount)
                .WithMany()
                .HasForeignKey(job => job.CreatedByUserAccountId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<CurrencyExchangeRate>(entity =>
        {
            entity.ToTable("CurrencyExchangeRates");
            entity.HasKey(rate => rate.Id);
            // One rate row per currency pair. A USD/EGP and an EGP/USD row are still distinct
            // pairs and can both exist.
            entity.HasIndex(rate => new
            {
                rate.BaseCurrencyCode,
                rate.QuoteCurrencyCode
            })
                .IsUnique();
            // The property maps to a column whose name differs from the property name. Renaming
            // the column here changes the schema and needs a migration. Precision (18, 6) holds
            // twelve integer digits and six decimals, for example 48.123456.
            entity.Property(rate => rate.BaseUnitsPerQuoteUnit)
                .HasColumnName("EgyptianPoundsPerUnit")
                .HasPrecision(18, 6);
        });

        modelBuilder.Entity<ProjectBrokerAccess>(entity =>
        {
            entity.ToTable("ProjectBrokerAccesses");
            entity.HasKey(access => access.Id);
            // A brokerage company has at most one access row per project.
            entity.HasIndex(access => new
            {
                access.RealEstateProjectId,
                access.BrokerageCompanyId
            }).IsUnique();
            entity.Property(access => access.PriceAdjustmentValue).HasPrecision(18, 2);
            entity.Property(access => access.BrokerageBlockReason).HasMaxLength(1000);
            entity.Property(access => access.BrokerageBlockReasonLanguageCode).HasMaxLength(10);
            // Access rows are removed with the project. A brokerage company that still holds
            // access rows cannot be deleted.
            entity
                .HasOne(access => access.RealEstateProject)
                .WithMany()
                .HasForeignKey(access => access.RealEstateProjectId)
                .OnDelete(DeleteBehavior.Cascade);
            entity
                .HasOne(access => access.BrokerageCompany)
                .WithMany()
                .HasForeignKey(access => access.BrokerageCompanyId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ProjectTranslation>(entity =>
        {
            entity.ToTable("ProjectTranslations");
            entity.HasKey(translation => translation.Id);
            // One translation per project and language code.
            entity.HasIndex(translation => new
            {
                translation.RealEstateProjectId,
                translation.LanguageCode
            }).IsUnique();
            entity
                .HasOne(translation => translation.RealEstateProject)
                .WithMany(project => project.Translations)
                .HasForeignKey(translation => translation.RealEstateProjectId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Translations point at any entity through EntityType and EntityId without a foreign key.
        // The database therefore keeps them when the referenced row is deleted.
        modelBuilder.Entity<LocalizedTextTranslation>(entity =>
        {
            entity.ToTable("LocalizedTextTranslations");
            entity.HasKey(translation => translation.Id);
            entity.Property(translation => translation.EntityType).HasMaxLength(80);
            entity.Property(translation => translation.FieldName).HasMaxLength(80);
            entity.Property(translation => translation.LanguageCode).HasMaxLength(10);
            entity.Property(translation => translation.SourceLanguageCode)
                .HasMaxLength(10);
            entity.Property(translation => translation.Text).HasMaxLength(4000);
            // The four-part unique index allows one text per entity, field and language. Storing a
            // second German text for the same field of the same entity fails at insert.
            entity.HasIndex(translation => new
            {
                translation.EntityType,
                translation.EntityId,
                translation.FieldName,
                translation.LanguageCode
            }).IsUnique();
        });
    }
}
