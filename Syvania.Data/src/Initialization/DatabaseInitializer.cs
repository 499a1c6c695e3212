using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

/// <summary>
/// Stateless static class: the only public entry point is InitializeAsync, and both private methods
/// take the context as a parameter, so nothing is cached between calls.
/// </summary>
public static class DatabaseInitializer
{
    /// <summary>
    /// Call once at startup, before the context is used for queries, since later code may read
    /// columns that only exist after these steps. Every step is awaited before the next starts, and
    /// the same token goes to each. If cancellation or a SQL error stops the sequence partway, the
    /// steps already run stay applied. A later call picks up from there, because each guarded step
    /// skips work that is already done.
    /// </summary>
    public static async Task InitializeAsync(
        ImmobilienDbContext database,
        CancellationToken cancellationToken = default)
    {
        // EnsureCreatedAsync creates the database and the model's tables only when they are
        // missing. It leaves the schema of a database that already has tables untouched, so
        // columns and tables added since then must come from UpgradeSchemaAsync below.
        await database.Database.EnsureCreatedAsync(cancellationToken);
        // Runs before every other schema step so that the tables and columns created or added
        // there already exist when the following initializers start.
        await UpgradeSchemaAsync(database, cancellationToken);
        // The remaining initializers run strictly one after another in this order, each receiving
        // the same context and token. Reordering them changes which schema each one finds in place
        // when it starts.
        await GrossAreaSchema.InitializeAsync(database, cancellationToken);
        await CustomerSyncSchema.InitializeAsync(database, cancellationToken);
        await CrmWorkSchema.InitializeAsync(database, cancellationToken);
        await CommunicationSchema.InitializeAsync(database, cancellationToken);
        await PrivateInventorySyncSchema.InitializeAsync(database, cancellationToken);
        await PlatformWorkspaceSchema.InitializeAsync(database, cancellationToken);
        await ResaleDraftSchema.InitializeAsync(database, cancellationToken);
        await ResaleSharingSchema.InitializeAsync(database, cancellationToken);
        await RoleAuditSchema.InitializeAsync(database, cancellationToken);
        await OwnershipSchemaInitializer.InitializeAsync(database, cancellationToken);
    }

    private static async Task UpgradeSchemaAsync(
        ImmobilienDbContext database,
        CancellationToken cancellationToken)
    {
        // One multi-statement script, each statement guarded by IF NOT EXISTS, so existing tables
        // and indexes are skipped. An existing table is not altered to match these definitions.
        // That is why many columns listed here reappear in the column checks below: a column added
        // to a definition here reaches older databases only through a matching check there. SQLite
        // resolves a foreign key's parent table only when rows change, so CustomerFiles can be
        // declared before CustomerProfiles. The references to PropertyUnits and RealEstateProjects
        // likewise need no creation order here.
        await database.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS Companies (
                Id TEXT NOT NULL CONSTRAINT PK_Companies PRIMARY KEY,
                Name TEXT NOT NULL,
                Type INTEGER NOT NULL,
                IsActive INTEGER NOT NULL,
                IsDemoEnvironment INTEGER NOT NULL DEFAULT 0,
                DemoExpiresAtUtc TEXT NULL,
                EnforcedThemeId TEXT NULL,
                BrandingMode INTEGER NOT NULL DEFAULT 0,
                CustomLogoData BLOB NULL,
                CustomLogoContentType TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS UserAccounts (
                Id TEXT NOT NULL CONSTRAINT PK_UserAccounts PRIMARY KEY,
                CompanyId TEXT NOT NULL,
                DisplayName TEXT NOT NULL,
                Email TEXT NOT NULL,
                Role INTEGER NOT NULL,
                IsActive INTEGER NOT NULL,
                PasswordHash TEXT NOT NULL DEFAULT '',
                PasswordSalt TEXT NOT NULL DEFAULT '',
                PasswordIterations INTEGER NOT NULL DEFAULT 210000,
                MustSetPassword INTEGER NOT NULL DEFAULT 1,
                EmailConfirmed INTEGER NOT NULL DEFAULT 0,
                PreferredThemeId TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_UserAccounts_Companies FOREIGN KEY (CompanyId)
                    REFERENCES Companies (Id) ON DELETE RESTRICT
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_UserAccounts_Email ON UserAccounts (Email);
            CREATE TABLE IF NOT EXISTS CompanyLicenses (
                Id TEXT NOT NULL CONSTRAINT PK_CompanyLicenses PRIMARY KEY,
                CompanyId TEXT NOT NULL,
                PlanName TEXT NOT NULL,
                Status INTEGER NOT NULL,
                StartsAtUtc TEXT NOT NULL,
                EndsAtUtc TEXT NULL,
                MaximumUsers INTEGER NOT NULL,
                IncludesPdfImport INTEGER NOT NULL DEFAULT 1,
                IncludesCustomerManagement INTEGER NOT NULL DEFAULT 1,
                IncludesAdvancedSearch INTEGER NOT NULL DEFAULT 1,
                IncludesForeignCurrencyPrices INTEGER NOT NULL DEFAULT 1,
                MaximumBrandingMode INTEGER NOT NULL DEFAULT 1,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_CompanyLicenses_Companies FOREIGN KEY (CompanyId)
                    REFERENCES Companies (Id) ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_CompanyLicenses_CompanyId
                ON CompanyLicenses (CompanyId);
            CREATE TABLE IF NOT EXISTS BrokerPriceRules (
                Id TEXT NOT NULL CONSTRAINT PK_BrokerPriceRules PRIMARY KEY,
                BrokerageCompanyId TEXT NOT NULL,
                RealEstateProjectId TEXT NULL,
                MarkupType INTEGER NOT NULL,
                MarkupValue TEXT NOT NULL,
                AgentsCanSeeDeveloperPrice INTEGER NOT NULL,
                AgentsCanSeeCompanyCommission INTEGER NOT NULL,
                ValidFromUtc TEXT NULL,
                ValidUntilUtc TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS CommissionAgreements (
                Id TEXT NOT NULL CONSTRAINT PK_CommissionAgreements PRIMARY KEY,
                DeveloperCompanyId TEXT NOT NULL,
                BrokerageCompanyId TEXT NOT NULL,
                RealEstateProjectId TEXT NULL,
                BrokerageCommissionType INTEGER NOT NULL,
                BrokerageCommissionValue TEXT NOT NULL,
                AgentSharePercent TEXT NOT NULL,
                ValidFromUtc TEXT NOT NULL,
                ValidUntilUtc TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS CurrencyExchangeRates (
                Id TEXT NOT NULL CONSTRAINT PK_CurrencyExchangeRates PRIMARY KEY,
                BaseCurrencyCode TEXT NOT NULL,
                QuoteCurrencyCode TEXT NOT NULL,
                EgyptianPoundsPerUnit TEXT NOT NULL,
                Source TEXT NOT NULL,
                RetrievedAtUtc TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_CurrencyExchangeRates_BaseCurrencyCode_QuoteCurrencyCode
                ON CurrencyExchangeRates (BaseCurrencyCode, QuoteCurrencyCode);
            CREATE TABLE IF NOT EXISTS ProjectBrokerAccesses (
                Id TEXT NOT NULL CONSTRAINT PK_ProjectBrokerAccesses PRIMARY KEY,
                RealEstateProjectId TEXT NOT NULL,
                BrokerageCompanyId TEXT NOT NULL,
                IsActive INTEGER NOT NULL,
                IsBlockedByBrokerage INTEGER NOT NULL DEFAULT 0,
                BrokerageBlockReason TEXT NOT NULL DEFAULT '',
                BrokerageBlockReasonLanguageCode TEXT NOT NULL DEFAULT 'und',
                BrokerageBlockedAtUtc TEXT NULL,
                PriceAdjustmentType INTEGER NOT NULL,
                PriceAdjustmentValue TEXT NOT NULL,
                ValidFromUtc TEXT NULL,
                ValidUntilUtc TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ProjectBrokerAccesses_Project_Broker
                ON ProjectBrokerAccesses (RealEstateProjectId, BrokerageCompanyId);
            CREATE TABLE IF NOT EXISTS ProjectTranslations (
                Id TEXT NOT NULL CONSTRAINT PK_ProjectTranslations PRIMARY KEY,
                RealEstateProjectId TEXT NOT NULL,
                LanguageCode TEXT NOT NULL,
                DisplayName TEXT NOT NULL,
                Description TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ProjectTranslations_Project_Language
                ON ProjectTranslations (RealEstateProjectId, LanguageCode);
            CREATE TABLE IF NOT EXISTS LocalizedTextTranslations (
                Id TEXT NOT NULL CONSTRAINT PK_LocalizedTextTranslations PRIMARY KEY,
                EntityType TEXT NOT NULL,
                EntityId TEXT NOT NULL,
                FieldName TEXT NOT NULL,
                LanguageCode TEXT NOT NULL,
                SourceLanguageCode TEXT NOT NULL,
                Text TEXT NOT NULL,
                IsMachineGenerated INTEGER NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_LocalizedTextTranslations_Target
                ON LocalizedTextTranslations
                    (EntityType, EntityId, FieldName, LanguageCode);
            CREATE TABLE IF NOT EXISTS PropertyPaymentPlans (
                Id TEXT NOT NULL CONSTRAINT PK_PropertyPaymentPlans PRIMARY KEY,
                PropertyUnitId TEXT NOT NULL,
                DownPaymentPercent TEXT NOT NULL,
                InstallmentPeriodMonths INTEGER NOT NULL,
                InstallmentIntervalMonths INTEGER NOT NULL,
                CashDiscountPercent TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_PropertyPaymentPlans_PropertyUnits
                    FOREIGN KEY (PropertyUnitId) REFERENCES PropertyUnits (Id)
                    ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_PropertyPaymentPlans_PropertyUnitId
                ON PropertyPaymentPlans (PropertyUnitId);
            CREATE TABLE IF NOT EXISTS PropertyFiles (
                Id TEXT NOT NULL CONSTRAINT PK_PropertyFiles PRIMARY KEY,
                PropertyUnitId TEXT NOT NULL,
                Category INTEGER NOT NULL,
                OriginalFileName TEXT NOT NULL,
                StoredFilePath TEXT NOT NULL,
                ContentType TEXT NOT NULL,
                FileSizeBytes INTEGER NOT NULL,
                IsCoverImage INTEGER NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_PropertyFiles_PropertyUnits
                    FOREIGN KEY (PropertyUnitId) REFERENCES PropertyUnits (Id)
                    ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_PropertyFiles_PropertyUnitId
                ON PropertyFiles (PropertyUnitId);
            CREATE TABLE IF NOT EXISTS ProjectProgressReports (
                Id TEXT NOT NULL CONSTRAINT PK_ProjectProgressReports PRIMARY KEY,
                RealEstateProjectId TEXT NOT NULL,
                ReportDate TEXT NOT NULL,
                Title TEXT NOT NULL,
                Description TEXT NOT NULL,
                ProgressPercent TEXT NOT NULL,
                ReportedByUserAccountId TEXT NULL,
                ReportedByDisplayName TEXT NOT NULL DEFAULT '',
                IsPublished INTEGER NOT NULL,
                PublishedAtUtc TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_ProjectProgressReports_RealEstateProjects
                    FOREIGN KEY (RealEstateProjectId) REFERENCES RealEstateProjects (Id)
                    ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_ProjectProgressReports_Project_Date
                ON ProjectProgressReports (RealEstateProjectId, ReportDate);
            CREATE TABLE IF NOT EXISTS ProjectProgressPlanItems (
                Id TEXT NOT NULL CONSTRAINT PK_ProjectProgressPlanItems PRIMARY KEY,
                RealEstateProjectId TEXT NOT NULL,
                Name TEXT NOT NULL,
                WeightPercent TEXT NOT NULL,
                CompletionPercent TEXT NOT NULL,
                SortOrder INTEGER NOT NULL,
                Notes TEXT NOT NULL DEFAULT '',
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_ProjectProgressPlanItems_RealEstateProjects
                    FOREIGN KEY (RealEstateProjectId) REFERENCES RealEstateProjects (Id)
                    ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_ProjectProgressPlanItems_Project_SortOrder
                ON ProjectProgressPlanItems (RealEstateProjectId, SortOrder);
            CREATE TABLE IF NOT EXISTS ProjectMediaFiles (
                Id TEXT NOT NULL CONSTRAINT PK_ProjectMediaFiles PRIMARY KEY,
                RealEstateProjectId TEXT NOT NULL,
                PropertyUnitId TEXT NULL,
                ProjectProgressReportId TEXT NULL,
                ProgressPlanAreaName TEXT NOT NULL DEFAULT '',
                Category INTEGER NOT NULL,
                Phase TEXT NOT NULL,
                Building TEXT NOT NULL,
                PropertyType INTEGER NULL,
                IsAssignmentConfirmed INTEGER NOT NULL DEFAULT 0,
                RecognitionSummary TEXT NOT NULL DEFAULT '',
                RecognizedDataJson TEXT NOT NULL DEFAULT '',
                SourceRelativePath TEXT NOT NULL,
                OriginalFileName TEXT NOT NULL,
                StoredFilePath TEXT NOT NULL,
                ContentType TEXT NOT NULL,
                FileSizeBytes INTEGER NOT NULL,
                ContentHash TEXT NOT NULL,
                CapturedAtUtc TEXT NULL,
                IsCoverImage INTEGER NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_ProjectMediaFiles_RealEstateProjects
                    FOREIGN KEY (RealEstateProjectId) REFERENCES RealEstateProjects (Id)
                    ON DELETE CASCADE,
                CONSTRAINT FK_ProjectMediaFiles_PropertyUnits
                    FOREIGN KEY (PropertyUnitId) REFERENCES PropertyUnits (Id)
                    ON DELETE SET NULL,
                CONSTRAINT FK_ProjectMediaFiles_ProjectProgressReports
                    FOREIGN KEY (ProjectProgressReportId) REFERENCES ProjectProgressReports (Id)
                    ON DELETE SET NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ProjectMediaFiles_Project_Hash
                ON ProjectMediaFiles (RealEstateProjectId, ContentHash);
            CREATE INDEX IF NOT EXISTS IX_ProjectMediaFiles_PropertyUnitId
                ON ProjectMediaFiles (PropertyUnitId);
            CREATE TABLE IF NOT EXISTS CustomerFiles (
                Id TEXT NOT NULL CONSTRAINT PK_CustomerFiles PRIMARY KEY,
                CustomerProfileId TEXT NOT NULL,
                Category INTEGER NOT NULL,
                OriginalFileName TEXT NOT NULL,
                StoredFilePath TEXT NOT NULL,
                ContentType TEXT NOT NULL,
                FileSizeBytes INTEGER NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_CustomerFiles_CustomerProfiles
                    FOREIGN KEY (CustomerProfileId) REFERENCES CustomerProfiles (Id)
                    ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_CustomerFiles_CustomerProfileId
                ON CustomerFiles (CustomerProfileId);
            CREATE TABLE IF NOT EXISTS CustomerProfiles (
                Id TEXT NOT NULL CONSTRAINT PK_CustomerProfiles PRIMARY KEY,
                CompanyId TEXT NOT NULL,
                FullName TEXT NOT NULL,
                Email TEXT NOT NULL,
                Phone TEXT NOT NULL,
                CurrentAddress TEXT NOT NULL DEFAULT '',
                CurrencyCode TEXT NOT NULL,
                PreferredLanguageCode TEXT NOT NULL DEFAULT 'en',
                PreferredLocation TEXT NOT NULL,
                RealEstateProjectId TEXT NULL,
                PropertyType INTEGER NULL,
                MaximumBudget TEXT NULL,
                MinimumAreaSquareMeters TEXT NULL,
                MinimumBedrooms INTEGER NULL,
                PreferredFloor INTEGER NULL,
                MinimumFloor INTEGER NULL,
                MaximumFloor INTEGER NULL,
                ExcludesTopFloor INTEGER NOT NULL,
                RequiresElevator INTEGER NOT NULL,
                MaximumFloorWithoutElevator INTEGER NULL,
                LatestHandoverYear INTEGER NULL,
                MaximumDownPaymentPercent TEXT NULL,
                MinimumInstallmentMonths INTEGER NULL,
                RequiresSeaView INTEGER NOT NULL,
                RequiresSeaAccess INTEGER NOT NULL,
                RequiresPrivateBeach INTEGER NOT NULL,
                RequiresPoolView INTEGER NOT NULL,
                RequiresWaterFilter INTEGER NOT NULL,
                RequiresFurnished INTEGER NOT NULL,
                RequiresBalcony INTEGER NOT NULL,
                RequiresTerrace INTEGER NOT NULL,
                RequiresGarden INTEGER NOT NULL,
                RequiresPool INTEGER NOT NULL,
                Notes TEXT NOT NULL,
                IsActive INTEGER NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_CustomerProfiles_CompanyId_FullName
                ON CustomerProfiles (CompanyId, FullName);
            CREATE TABLE IF NOT EXISTS CustomerPropertySelections (
                Id TEXT NOT NULL CONSTRAINT PK_CustomerPropertySelections PRIMARY KEY,
                CustomerProfileId TEXT NOT NULL,
                PropertyUnitId TEXT NOT NULL,
                Notes TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_CustomerPropertySelections_CustomerProfiles
                    FOREIGN KEY (CustomerProfileId) REFERENCES CustomerProfiles (Id)
                    ON DELETE CASCADE,
                CONSTRAINT FK_CustomerPropertySelections_PropertyUnits
                    FOREIGN KEY (PropertyUnitId) REFERENCES PropertyUnits (Id)
                    ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_CustomerPropertySelections_Customer_Property
                ON CustomerPropertySelections (CustomerProfileId, PropertyUnitId);
            CREATE TABLE IF NOT EXISTS PropertyReservations (
                Id TEXT NOT NULL CONSTRAINT PK_PropertyReservations PRIMARY KEY,
                ReferenceCode TEXT NOT NULL,
                BrokerageCompanyId TEXT NOT NULL,
                CustomerProfileId TEXT NOT NULL,
                PropertyUnitId TEXT NOT NULL,
                RequestedByUserAccountId TEXT NOT NULL,
                Status INTEGER NOT NULL,
                StartsAtUtc TEXT NOT NULL,
                ExpiresAtUtc TEXT NOT NULL,
                AgreedPriceEgp TEXT NOT NULL,
                BrokerageCommissionEgp TEXT NOT NULL,
                AgentCommissionEgp TEXT NOT NULL,
                DownPaymentPercent TEXT NULL,
                InstallmentPeriodMonths INTEGER NULL,
                InstallmentIntervalMonths INTEGER NULL,
                CashDiscountPercent TEXT NULL,
                ContractSignedAtUtc TEXT NULL,
                BrokerageCommissionReceivedAtUtc TEXT NULL,
                AgentCommissionPaidAtUtc TEXT NULL,
                ContractReference TEXT NOT NULL DEFAULT '',
                Notes TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_PropertyReservations_Companies
                    FOREIGN KEY (BrokerageCompanyId) REFERENCES Companies (Id)
                    ON DELETE RESTRICT,
                CONSTRAINT FK_PropertyReservations_Customers
                    FOREIGN KEY (CustomerProfileId) REFERENCES CustomerProfiles (Id)
                    ON DELETE RESTRICT,
                CONSTRAINT FK_PropertyReservations_Properties
                    FOREIGN KEY (PropertyUnitId) REFERENCES PropertyUnits (Id)
                    ON DELETE RESTRICT,
                CONSTRAINT FK_PropertyReservations_Users
                    FOREIGN KEY (RequestedByUserAccountId) REFERENCES UserAccounts (Id)
                    ON DELETE RESTRICT
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_PropertyReservations_ReferenceCode
                ON PropertyReservations (ReferenceCode);
            CREATE INDEX IF NOT EXISTS IX_PropertyReservations_Company_Status
                ON PropertyReservations (BrokerageCompanyId, Status);
            CREATE TABLE IF NOT EXISTS ReservationHistoryEntries (
                Id TEXT NOT NULL CONSTRAINT PK_ReservationHistoryEntries PRIMARY KEY,
                PropertyReservationId TEXT NOT NULL,
                ChangedByUserAccountId TEXT NULL,
                EventCode TEXT NOT NULL,
                OccurredAtUtc TEXT NOT NULL,
                Details TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_ReservationHistory_Reservations
                    FOREIGN KEY (PropertyReservationId) REFERENCES PropertyReservations (Id)
                    ON DELETE CASCADE,
                CONSTRAINT FK_ReservationHistory_Users
                    FOREIGN KEY (ChangedByUserAccountId) REFERENCES UserAccounts (Id)
                    ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_ReservationHistory_Reservation_Date
                ON ReservationHistoryEntries (PropertyReservationId, OccurredAtUtc);
            CREATE TABLE IF NOT EXISTS ReservationDecisionNotifications (
                Id TEXT NOT NULL CONSTRAINT PK_ReservationDecisionNotifications PRIMARY KEY,
                PropertyReservationId TEXT NOT NULL,
                SourceHistoryEntryId TEXT NOT NULL,
                CompanyId TEXT NOT NULL,
                RecipientUserAccountId TEXT NOT NULL,
                DecisionStatus INTEGER NOT NULL,
                DecisionAtUtc TEXT NOT NULL,
                PresentedAtUtc TEXT NULL,
                ReadAtUtc TEXT NULL,
                Reason TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_ReservationDecisionNotifications_Reservations
                    FOREIGN KEY (PropertyReservationId) REFERENCES PropertyReservations (Id)
                    ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ReservationDecisionNotifications_User_History
                ON ReservationDecisionNotifications
                    (RecipientUserAccountId, SourceHistoryEntryId);
            CREATE INDEX IF NOT EXISTS IX_ReservationDecisionNotifications_Company_User_Read
                ON ReservationDecisionNotifications
                    (CompanyId, RecipientUserAccountId, ReadAtUtc);
            CREATE TABLE IF NOT EXISTS ReservationPayments (
                Id TEXT NOT NULL CONSTRAINT PK_ReservationPayments PRIMARY KEY,
                PropertyReservationId TEXT NOT NULL,
                SequenceNumber INTEGER NOT NULL,
                Type INTEGER NOT NULL,
                DueAtUtc TEXT NOT NULL,
                AmountDueEgp TEXT NOT NULL,
                AmountReceivedEgp TEXT NOT NULL,
                ReceivedAtUtc TEXT NULL,
                Notes TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_ReservationPayments_Reservations
                    FOREIGN KEY (PropertyReservationId) REFERENCES PropertyReservations (Id)
                    ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ReservationPayments_Reservation_Sequence
                ON ReservationPayments (PropertyReservationId, SequenceNumber);
            CREATE TABLE IF NOT EXISTS CustomerProtectionRegistrations (
                Id TEXT NOT NULL CONSTRAINT PK_CustomerProtectionRegistrations PRIMARY KEY,
                ReferenceCode TEXT NOT NULL,
                BrokerageCompanyId TEXT NOT NULL,
                CustomerProfileId TEXT NOT NULL,
                RealEstateProjectId TEXT NOT NULL,
                PropertyUnitId TEXT NULL,
                RegisteredByUserAccountId TEXT NOT NULL,
                EventType INTEGER NOT NULL,
                Status INTEGER NOT NULL,
                ContactOccurredAtUtc TEXT NOT NULL,
                ProtectedUntilUtc TEXT NOT NULL,
                ConfirmedByUserAccountId TEXT NULL,
                ConfirmedAtUtc TEXT NULL,
                Notes TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_CustomerProtection_Companies
                    FOREIGN KEY (BrokerageCompanyId) REFERENCES Companies (Id)
                    ON DELETE RESTRICT,
                CONSTRAINT FK_CustomerProtection_Customers
                    FOREIGN KEY (CustomerProfileId) REFERENCES CustomerProfiles (Id)
                    ON DELETE RESTRICT,
                CONSTRAINT FK_CustomerProtection_Projects
                    FOREIGN KEY (RealEstateProjectId) REFERENCES RealEstateProjects (Id)
                    ON DELETE RESTRICT,
                CONSTRAINT FK_CustomerProtection_Properties
                    FOREIGN KEY (PropertyUnitId) REFERENCES PropertyUnits (Id)
                    ON DELETE RESTRICT,
                CONSTRAINT FK_CustomerProtection_Users
                    FOREIGN KEY (RegisteredByUserAccountId) REFERENCES UserAccounts (Id)
                    ON DELETE RESTRICT
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_CustomerProtection_ReferenceCode
                ON CustomerProtectionRegistrations (ReferenceCode);
            CREATE INDEX IF NOT EXISTS IX_CustomerProtection_Project_Expiry_Status
                ON CustomerProtectionRegistrations
                   (RealEstateProjectId, ProtectedUntilUtc, Status);
            CREATE TABLE IF NOT EXISTS PropertyCurrencyPrices (
                Id TEXT NOT NULL CONSTRAINT PK_PropertyCurrencyPrices PRIMARY KEY,
                PropertyUnitId TEXT NOT NULL,
                CompanyId TEXT NOT NULL,
                CurrencyCode TEXT NOT NULL,
                Amount TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_PropertyCurrencyPrices_PropertyUnits
                    FOREIGN KEY (PropertyUnitId) REFERENCES PropertyUnits (Id)
                    ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_PropertyCurrencyPrices_Unit_Company_Currency
                ON PropertyCurrencyPrices (PropertyUnitId, CompanyId, CurrencyCode);
            CREATE TABLE IF NOT EXISTS PropertyResaleOffers (
                Id TEXT NOT NULL CONSTRAINT PK_PropertyResaleOffers PRIMARY KEY,
                PropertyUnitId TEXT NOT NULL,
                BrokerageCompanyId TEXT NOT NULL,
                CreatedByUserAccountId TEXT NOT NULL,
                SellerName TEXT NOT NULL,
                SellerEmail TEXT NOT NULL,
                SellerPhone TEXT NOT NULL,
                SellerAddress TEXT NOT NULL,
                AskingPrice TEXT NOT NULL,
                CurrencyCode TEXT NOT NULL,
                BrokerageCommissionType INTEGER NOT NULL,
                BrokerageCommissionValue TEXT NOT NULL,
                AgentSharePercent TEXT NOT NULL DEFAULT '0',
                IsActive INTEGER NOT NULL,
                IsSharedWithPartnerBrokerages INTEGER NOT NULL DEFAULT 0,
                Notes TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_PropertyResaleOffers_PropertyUnits
                    FOREIGN KEY (PropertyUnitId) REFERENCES PropertyUnits (Id)
                    ON DELETE RESTRICT,
                CONSTRAINT FK_PropertyResaleOffers_Companies
                    FOREIGN KEY (BrokerageCompanyId) REFERENCES Companies (Id)
                    ON DELETE RESTRICT,
                CONSTRAINT FK_PropertyResaleOffers_Users
                    FOREIGN KEY (CreatedByUserAccountId) REFERENCES UserAccounts (Id)
                    ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS IX_PropertyResaleOffers_Company_Active
                ON PropertyResaleOffers (BrokerageCompanyId, IsActive);
            CREATE TABLE IF NOT EXISTS ResaleOfferFiles (
                Id TEXT NOT NULL CONSTRAINT PK_ResaleOfferFiles PRIMARY KEY,
                PropertyResaleOfferId TEXT NOT NULL,
                Category INTEGER NOT NULL,
                OriginalFileName TEXT NOT NULL,
                StoredFilePath TEXT NOT NULL,
                ContentType TEXT NOT NULL,
                FileSizeBytes INTEGER NOT NULL,
                IsCoverImage INTEGER NOT NULL DEFAULT 0,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_ResaleOfferFiles_Offers
                    FOREIGN KEY (PropertyResaleOfferId)
                    REFERENCES PropertyResaleOffers (Id) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_ResaleOfferFiles_Offer_Category
                ON ResaleOfferFiles (PropertyResaleOfferId, Category);
            CREATE TABLE IF NOT EXISTS ResaleOfferInterests (
                Id TEXT NOT NULL CONSTRAINT PK_ResaleOfferInterests PRIMARY KEY,
                PropertyResaleOfferId TEXT NOT NULL,
                BrokerageCompanyId TEXT NOT NULL,
                CustomerProfileId TEXT NOT NULL,
                CreatedByUserAccountId TEXT NOT NULL,
                Status INTEGER NOT NULL,
                NextFollowUpAtUtc TEXT NULL,
                FinalSalePrice TEXT NULL,
                CompletedAtUtc TEXT NULL,
                BrokerageCommissionAmount TEXT NULL,
                AgentCommissionAmount TEXT NULL,
                BrokerageCommissionReceivedAtUtc TEXT NULL,
                AgentCommissionPaidAtUtc TEXT NULL,
                Notes TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_ResaleOfferInterests_Offers
                    FOREIGN KEY (PropertyResaleOfferId)
                    REFERENCES PropertyResaleOffers (Id) ON DELETE CASCADE,
                CONSTRAINT FK_ResaleOfferInterests_Companies
                    FOREIGN KEY (BrokerageCompanyId)
                    REFERENCES Companies (Id) ON DELETE RESTRICT,
                CONSTRAINT FK_ResaleOfferInterests_Customers
                    FOREIGN KEY (CustomerProfileId)
                    REFERENCES CustomerProfiles (Id) ON DELETE RESTRICT,
                CONSTRAINT FK_ResaleOfferInterests_Users
                    FOREIGN KEY (CreatedByUserAccountId)
                    REFERENCES UserAccounts (Id) ON DELETE RESTRICT
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_ResaleOfferInterests_Offer_Customer
                ON ResaleOfferInterests
                   (PropertyResaleOfferId, CustomerProfileId);
            CREATE INDEX IF NOT EXISTS IX_ResaleOfferInterests_Company_Status
                ON ResaleOfferInterests (BrokerageCompanyId, Status);
            CREATE TABLE IF NOT EXISTS ContractTemplates (
                Id TEXT NOT NULL CONSTRAINT PK_ContractTemplates PRIMARY KEY,
                CompanyId TEXT NOT NULL,
                Name TEXT NOT NULL,
                CountryCode TEXT NOT NULL,
                CountryName TEXT NOT NULL,
                LegalLanguageCode TEXT NOT NULL,
                VersionLabel TEXT NOT NULL,
                Status INTEGER NOT NULL,
                IsActive INTEGER NOT NULL,
                OriginalFileName TEXT NOT NULL,
                StoredFilePath TEXT NOT NULL,
                ContentType TEXT NOT NULL,
                FileSizeBytes INTEGER NOT NULL,
                ApprovedAtUtc TEXT NULL,
                ApprovedByUserAccountId TEXT NULL,
                Notes TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_ContractTemplates_Companies
                    FOREIGN KEY (CompanyId) REFERENCES Companies (Id)
                    ON DELETE CASCADE,
                CONSTRAINT FK_ContractTemplates_ApprovedBy
                    FOREIGN KEY (ApprovedByUserAccountId) REFERENCES UserAccounts (Id)
                    ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_ContractTemplates_Company_Country_Active
                ON ContractTemplates (CompanyId, CountryCode, IsActive);
            CREATE TABLE IF NOT EXISTS AuditLogEntries (
                Id TEXT NOT NULL CONSTRAINT PK_AuditLogEntries PRIMARY KEY,
                CompanyId TEXT NOT NULL,
                ChangedByUserAccountId TEXT NULL,
                EntityType TEXT NOT NULL,
                EntityId TEXT NOT NULL,
                EntityName TEXT NOT NULL,
                Action TEXT NOT NULL,
                FieldName TEXT NOT NULL,
                OldValue TEXT NOT NULL,
                NewValue TEXT NOT NULL,
                OccurredAtUtc TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_AuditLogEntries_Companies
                    FOREIGN KEY (CompanyId) REFERENCES Companies (Id)
                    ON DELETE CASCADE,
                CONSTRAINT FK_AuditLogEntries_Users
                    FOREIGN KEY (ChangedByUserAccountId) REFERENCES UserAccounts (Id)
                    ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_AuditLogEntries_Company_Date
                ON AuditLogEntries (CompanyId, OccurredAtUtc);
            CREATE INDEX IF NOT EXISTS IX_AuditLogEntries_Entity
                ON AuditLogEntries (EntityType, EntityId);
            CREATE TABLE IF NOT EXISTS DownloadAccessCodes (
                Id TEXT NOT NULL CONSTRAINT PK_DownloadAccessCodes PRIMARY KEY,
                RecipientName TEXT NOT NULL,
                RecipientEmail TEXT NOT NULL,
                CodeHash TEXT NOT NULL,
                ExpiresAtUtc TEXT NOT NULL,
                MaximumDownloads INTEGER NOT NULL,
                DownloadCount INTEGER NOT NULL,
                LastDownloadedAtUtc TEXT NULL,
                IsActive INTEGER NOT NULL,
                RevokedAtUtc TEXT NULL,
                CreatedByUserAccountId TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_DownloadAccessCodes_Users
                    FOREIGN KEY (CreatedByUserAccountId) REFERENCES UserAccounts (Id)
                    ON DELETE RESTRICT
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_DownloadAccessCodes_CodeHash
                ON DownloadAccessCodes (CodeHash);
            CREATE INDEX IF NOT EXISTS IX_DownloadAccessCodes_Active_Expiry
                ON DownloadAccessCodes (IsActive, ExpiresAtUtc);
            CREATE TABLE IF NOT EXISTS OnboardingImportJobs (
                Id TEXT NOT NULL CONSTRAINT PK_OnboardingImportJobs PRIMARY KEY,
                CompanyId TEXT NOT NULL,
                RealEstateProjectId TEXT NULL,
                AssignedToUserAccountId TEXT NULL,
                CreatedByUserAccountId TEXT NULL,
                Title TEXT NOT NULL,
                SourceDescription TEXT NOT NULL,
                Status INTEGER NOT NULL,
                ReceivedAtUtc TEXT NOT NULL,
                TargetDueAtUtc TEXT NULL,
                CompletedAtUtc TEXT NULL,
                LastReviewedAtUtc TEXT NULL,
                TotalFileCount INTEGER NOT NULL,
                ImportedFileCount INTEGER NOT NULL,
                UnresolvedFileCount INTEGER NOT NULL,
                DataQualityPercent TEXT NOT NULL,
                Notes TEXT NOT NULL,
                ReviewNotes TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_OnboardingImportJobs_Companies
                    FOREIGN KEY (CompanyId) REFERENCES Companies (Id)
                    ON DELETE RESTRICT,
                CONSTRAINT FK_OnboardingImportJobs_Projects
                    FOREIGN KEY (RealEstateProjectId) REFERENCES RealEstateProjects (Id)
                    ON DELETE SET NULL,
                CONSTRAINT FK_OnboardingImportJobs_AssignedUsers
                    FOREIGN KEY (AssignedToUserAccountId) REFERENCES UserAccounts (Id)
                    ON DELETE SET NULL,
                CONSTRAINT FK_OnboardingImportJobs_CreatedUsers
                    FOREIGN KEY (CreatedByUserAccountId) REFERENCES UserAccounts (Id)
                    ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_OnboardingImportJobs_Company_Status
                ON OnboardingImportJobs (CompanyId, Status);
            CREATE INDEX IF NOT EXISTS IX_OnboardingImportJobs_Assignee_Status
                ON OnboardingImportJobs (AssignedToUserAccountId, Status);
            """, cancellationToken);

        DbCommand progressColumns = database.Database.GetDbConnection().CreateCommand();
        await using (progressColumns)
        {
            await database.Database.OpenConnectionAsync(cancellationToken);
            progressColumns.CommandText = "PRAGMA table_info('ProjectMediaFiles');";
            // Set to true when the scan finds IsAssignmentConfirmed. It decides both whether the
            // column is added and whether the one-time backfill UPDATE runs.
            bool hasConfirmationColumn = false;
            // OrdinalIgnoreCase matches SQLite's case-insensitive identifiers, so a column stored
            // as "recognitionsummary" counts as present and is not added a second time, which
            // would fail.
            HashSet<string> mediaColumns =
                new(StringComparer.OrdinalIgnoreCase);
            // The reader is closed at the end of its await using scope, before any ALTER TABLE
            // runs, so no read is still in progress on the connection while the schema changes.
            DbDataReader mediaReader = await progressColumns.ExecuteReaderAsync(cancellationToken);
            await using (mediaReader)
            {
                while (await mediaReader.ReadAsync(cancellationToken))
                {
                    mediaColumns.Add(mediaReader.GetString(1));
                    // Gives the same answer as mediaColumns.Contains after the loop would. It is
                    // tracked separately because it also controls the backfill below.
                    hasConfirmationColumn = hasConfirmationColumn
                        || string.Equals(
                            mediaReader.GetString(1),
                            "IsAssignmentConfirmed",
                            StringComparison.OrdinalIgnoreCase);
                }
            }

            // The column and the backfill are handled together. The UPDATE runs only on the call
            // that adds the column. On later runs the column is found and the block is skipped, so
            // values changed afterwards are never reset by this heuristic.
            if (!hasConfirmationColumn)
            {
                // SQLite fills existing rows with the DEFAULT of a newly added column. Every
                // existing media row therefore starts unconfirmed at 0 until the UPDATE below
                // marks some of them.
                await AddColumnAsync(
                    database,
                    "ProjectMediaFiles",
                    "IsAssignmentConfirmed",
                    "INTEGER NOT NULL DEFAULT 0",
                    cancellationToken);
                // Marks existing rows as confirmed when they are linked to a unit, are in category
                // 7, 8 or 9, or have a path matching a per-category keyword. For example, a row
                // with Category 1 and path "Site/Overview/a.jpg" lowercases to
                // "site/overview/a.jpg" and matches %overview%, giving 1. A Category 3 row at
                // "Phase 2/Live Cam/x.jpg" matches %/live %. Only the shots test turns backslashes
                // into slashes first: "Tower A\Shots\01.jpg" becomes "tower a/shots/01.jpg" and
                // matches %/shots/%. Rows matching nothing keep 0.
                await database.Database.ExecuteSqlRawAsync("""
                    UPDATE ProjectMediaFiles
                    SET IsAssignmentConfirmed = 1
                    WHERE PropertyUnitId IS NOT NULL
                       OR Category IN (7, 8, 9)
                       OR (
                           Category = 1
                           AND lower(SourceRelativePath) LIKE '%overview%'
                       )
                       OR (
                           Category = 2
                           AND (
                               lower(SourceRelativePath) LIKE '%render%'
                               OR lower(replace(SourceRelativePath, '\', '/'))
                                   LIKE '%/shots/%'
                           )
                       )
                       OR (
                           Category = 3
                           AND (
                               lower(SourceRelativePath) LIKE '%construction%'
                               OR lower(SourceRelativePath) LIKE '%progress%'
                               OR lower(SourceRelativePath) LIKE '%/live %'
                               OR lower(SourceRelativePath) LIKE '%/live/%'
                               OR lower(SourceRelativePath) LIKE '%bldg%'
                               OR lower(SourceRelativePath) LIKE '%building%'
                           )
                       );
                    """, cancellationToken);
            }

            // Text columns added to existing media tables. SQLite rejects ADD COLUMN with NOT NULL
            // unless a non-NULL default is given, so each NOT NULL entry carries DEFAULT ''.
            var mediaAdditions = new Dictionary<string, string>
            {
                ["RecognitionSummary"] = "TEXT NOT NULL DEFAULT ''",
                ["RecognizedDataJson"] = "TEXT NOT NULL DEFAULT ''"
            };
            foreach ((string columnName, string definition) in mediaAdditions)
            {
                // Checked against the snapshot taken before this block's ALTERs. These names
                // differ from IsAssignmentConfirmed, so the snapshot is still accurate for them.
                if (!mediaColumns.Contains(columnName))
                {
                    await AddColumnAsync(
                        database,
                        "ProjectMediaFiles",
                        columnName,
                        definition,
                        cancellationToken);
                }
            }

            // Added as a plain nullable TEXT column, so existing media rows start with NULL and no
            // progress report link.
            if (!mediaColumns.Contains("ProjectProgressReportId"))
            {
                await AddColumnAsync(
                    database,
                    "ProjectMediaFiles",
                    "ProjectProgressReportId",
                    "TEXT NULL",
                    cancellationToken);
            }
            // Existing rows receive an empty string, which keeps them valid under NOT NULL.
            if (!mediaColumns.Contains("ProgressPlanAreaName"))
            {
                await AddColumnAsync(
                    database,
                    "ProjectMediaFiles",
                    "ProgressPlanAreaName",
                    "TEXT NOT NULL DEFAULT ''",
                    cancellationToken);
            }
            // Must come after the column check above. On a database whose table predates
            // ProjectProgressReportId, creating the index earlier would fail on the missing
            // column. IF NOT EXISTS makes reruns no-ops.
            await database.Database.ExecuteSqlRawAsync(
                "CREATE INDEX IF NOT EXISTS IX_ProjectMediaFiles_ProjectProgressReportId ON ProjectMediaFiles (ProjectProgressReportId);",
                cancellationToken);
        }

        // Reuses the connection opened in the media block, so no OpenConnectionAsync call is
        // needed here or in any later block.
        DbCommand progressReportColumns =
            database.Database.GetDbConnection().CreateCommand();
        await using (progressReportColumns)
        {
            progressReportColumns.CommandText =
                "PRAGMA table_info('ProjectProgressReports');";
            // Case-insensitive for the same reason as the media column set, so differently cased
            // existing names are not added again.
            HashSet<string> reportColumns =
                new(StringComparer.OrdinalIgnoreCase);
            DbDataReader reportReader = await progressReportColumns.ExecuteReaderAsync(cancellationToken);
            await using (reportReader)
            {
                while (await reportReader.ReadAsync(cancellationToken))
                {
                    reportColumns.Add(reportReader.GetString(1));
                }
            }

            // ProgressBreakdownJson is not in the CREATE TABLE script above. When that script
            // creates the table, the column is still missing at this point, so it is added here on
            // new and old databases alike.
            if (!reportColumns.Contains("ProgressBreakdownJson"))
            {
                await AddColumnAsync(
                    database,
                    "ProjectProgressReports",
                    "ProgressBreakdownJson",
                    "TEXT NOT NULL DEFAULT ''",
                    cancellationToken);
            }
            // Nullable, so existing reports start without a linked user account.
            if (!reportColumns.Contains("ReportedByUserAccountId"))
            {
                await AddColumnAsync(
                    database,
                    "ProjectProgressReports",
                    "ReportedByUserAccountId",
                    "TEXT NULL",
                    cancellationToken);
            }
            // Existing reports receive an empty display name.
            if (!reportColumns.Contains("ReportedByDisplayName"))
            {
                await AddColumnAsync(
                    database,
                    "ProjectProgressReports",
                    "ReportedByDisplayName",
                    "TEXT NOT NULL DEFAULT ''",
                    cancellationToken);
            }
            // Placed after the ReportedByUserAccountId check because the index needs that column
            // to exist. The column may have been added only a few lines earlier.
            await database.Database.ExecuteSqlRawAsync(
                "CREATE INDEX IF NOT EXISTS IX_ProjectProgressReports_ReportedByUserAccountId ON ProjectProgressReports (ReportedByUserAccountId);",
                cancellationToken);
        }

        // UserAccounts gets the same check-then-add treatment. Its column names are collected
        // before any additions.
        DbCommand accountColumns = database.Database.GetDbConnection().CreateCommand();
        await using (accountColumns)
        {
            accountColumns.CommandText = "PRAGMA table_info('UserAccounts');";
            HashSet<string> accountColumnNames =
                new(StringComparer.OrdinalIgnoreCase);
            DbDataReader accountReader = await accountColumns.ExecuteReaderAsync(cancellationToken);
            await using (accountReader)
            {
                while (await accountReader.ReadAsync(cancellationToken))
                {
                    accountColumnNames.Add(accountReader.GetString(1));
                }
            }

            // Defaults that existing accounts receive when these columns are added: an empty
            // PasswordHash and PasswordSalt, 210000 in PasswordIterations, 1 in MustSetPassword, 0
            // in EmailConfirmed, and NULL for PreferredThemeId. These match the defaults in the
            // CREATE TABLE script, so old and new rows start alike.
            var additions = new Dictionary<string, string>
            {
                ["PasswordHash"] = "TEXT NOT NULL DEFAULT ''",
                ["PasswordSalt"] = "TEXT NOT NULL DEFAULT ''",
                ["PasswordIterations"] = "INTEGER NOT NULL DEFAULT 210000",
                ["MustSetPassword"] = "INTEGER NOT NULL DEFAULT 1",
                ["EmailConfirmed"] = "INTEGER NOT NULL DEFAULT 0",
                ["PreferredThemeId"] = "TEXT NULL"
            };
            foreach ((string columnName, string definition) in additions)
            {
                if (!accountColumnNames.Contains(columnName))
                {
                    // Only absent columns reach ALTER TABLE. SQLite reports a duplicate column
                    // name error if one is added twice.
                    await AddColumnAsync(database, "UserAccounts", columnName, definition, cancellationToken);
                }
            }
        }

        // Companies columns are added with inline ALTER statements rather than AddColumnAsync. The
        // effect is the same: one ALTER per missing column.
        DbCommand companyColumns = database.Database.GetDbConnection().CreateCommand();
        await using (companyColumns)
        {
            companyColumns.CommandText = "PRAGMA table_info('Companies');";
            HashSet<string> companyColumnNames =
                new(StringComparer.OrdinalIgnoreCase);
            DbDataReader companyReader = await companyColumns.ExecuteReaderAsync(cancellationToken);
            await using (companyReader)
            {
                while (await companyReader.ReadAsync(cancellationToken))
                {
                    companyColumnNames.Add(companyReader.GetString(1));
                }
            }

            // Existing companies receive 0 here.
            if (!companyColumnNames.Contains("IsDemoEnvironment"))
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE Companies ADD COLUMN IsDemoEnvironment INTEGER NOT NULL DEFAULT 0;
                    """, cancellationToken);
            }
            // Nullable, so existing companies get NULL for DemoExpiresAtUtc.
            if (!companyColumnNames.Contains("DemoExpiresAtUtc"))
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE Companies ADD COLUMN DemoExpiresAtUtc TEXT NULL;
                    """, cancellationToken);
            }
            // Nullable, so existing companies get NULL for EnforcedThemeId.
            if (!companyColumnNames.Contains("EnforcedThemeId"))
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE Companies ADD COLUMN EnforcedThemeId TEXT NULL;
                    """, cancellationToken);
            }
            // Existing companies receive 0, the same default the CREATE TABLE script declares.
            if (!companyColumnNames.Contains("BrandingMode"))
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE Companies ADD COLUMN BrandingMode INTEGER NOT NULL DEFAULT 0;
                    """, cancellationToken);
            }
            // Declared as BLOB so raw logo bytes can be stored. Existing companies get NULL.
            if (!companyColumnNames.Contains("CustomLogoData"))
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE Companies ADD COLUMN CustomLogoData BLOB NULL;
                    """, cancellationToken);
            }
            // Nullable, so existing companies get NULL for CustomLogoContentType.
            if (!companyColumnNames.Contains("CustomLogoContentType"))
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE Companies ADD COLUMN CustomLogoContentType TEXT NULL;
                    """, cancellationToken);
            }
        }

        // CompanyLicenses follows the same pattern.
        DbCommand licenseColumns = database.Database.GetDbConnection().CreateCommand();
        await using (licenseColumns)
        {
            licenseColumns.CommandText = "PRAGMA table_info('CompanyLicenses');";
            HashSet<string> licenseColumnNames =
                new(StringComparer.OrdinalIgnoreCase);
            DbDataReader licenseReader = await licenseColumns.ExecuteReaderAsync(cancellationToken);
            await using (licenseReader)
            {
                while (await licenseReader.ReadAsync(cancellationToken))
                {
                    licenseColumnNames.Add(licenseReader.GetString(1));
                }
            }

            // All four feature flags share one definition. Each existing license row receives 1 in
            // every feature column added here.
            string[] featureColumns =
            [
                "IncludesPdfImport", "IncludesCustomerManagement",
                "IncludesAdvancedSearch", "IncludesForeignCurrencyPrices"
            ];
            foreach (string columnName in featureColumns)
            {
                if (!licenseColumnNames.Contains(columnName))
                {
                    // Uses the same definition string for each of the four flags, with DEFAULT 1.
                    await AddColumnAsync(database, "CompanyLicenses", columnName,
                        "INTEGER NOT NULL DEFAULT 1", cancellationToken);
                }
            }
            // Also defaults to 1 for existing license rows. That matches the CREATE TABLE default,
            // so old and new licenses start with the same value.
            if (!licenseColumnNames.Contains("MaximumBrandingMode"))
            {
                await AddColumnAsync(database, "CompanyLicenses", "MaximumBrandingMode",
                    "INTEGER NOT NULL DEFAULT 1", cancellationToken);
            }
        }

        // Declared outside the using block because the technical-column loop after the
        // broker-access block reads it again. It must be filled by this block before that loop
        // runs.
        HashSet<string> projectColumns =
            new(StringComparer.OrdinalIgnoreCase);
        DbCommand projectSourceColumns =
            database.Database.GetDbConnection().CreateCommand();
        await using (projectSourceColumns)
        {
            projectSourceColumns.CommandText =
                "PRAGMA table_info('RealEstateProjects');";
            // Each flag is true once the scan meets its column name. The flags carry the same
            // information as projectColumns and decide the ALTER statements below.
            bool hasOwnerCompanyId = false;
            bool hasCurrencyCode = false;
            bool hasOrigin = false;
            bool hasSynchronizationMode = false;
            bool hasIsPrivate = false;
            bool hasIsVisibleToAllBrokerages = false;
            bool hasSourceDocumentPath = false;
            DbDataReader projectReader =
                await projectSourceColumns.ExecuteReaderAsync(cancellationToken);
            await using (projectReader)
            {
                while (await projectReader.ReadAsync(cancellationToken))
                {
                    // Fills the shared snapshot with every RealEstateProjects column that exists
                    // before this block changes the table.
                    projectColumns.Add(projectReader.GetString(1));
                    // Case-insensitive comparison, matching how SQLite treats identifiers.
                    hasOwnerCompanyId = hasOwnerCompanyId
                        || string.Equals(projectReader.GetString(1), "OwnerCompanyId",
                            StringComparison.OrdinalIgnoreCase);
                    hasCurrencyCode = hasCurrencyCode
                        || string.Equals(projectReader.GetString(1), "CurrencyCode",
                            StringComparison.OrdinalIgnoreCase);
                    hasOrigin = hasOrigin
                        || string.Equals(projectReader.GetString(1), "Origin",
                            StringComparison.OrdinalIgnoreCase);
                    hasSynchronizationMode = hasSynchronizationMode
                        || string.Equals(projectReader.GetString(1), "SynchronizationMode",
                            StringComparison.OrdinalIgnoreCase);
                    hasIsPrivate = hasIsPrivate
                        || string.Equals(projectReader.GetString(1), "IsPrivate",
                            StringComparison.OrdinalIgnoreCase);
                    hasIsVisibleToAllBrokerages = hasIsVisibleToAllBrokerages
                        || string.Equals(projectReader.GetString(1), "IsVisibleToAllBrokerages",
                            StringComparison.OrdinalIgnoreCase);
                    hasSourceDocumentPath = hasSourceDocumentPath
                        || string.Equals(projectReader.GetString(1), "SourceDocumentPath",
                            StringComparison.OrdinalIgnoreCase);
                }
            }

            // Nullable, so existing projects get NULL for OwnerCompanyId.
            if (!hasOwnerCompanyId)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE RealEstateProjects ADD COLUMN OwnerCompanyId TEXT NULL;
                    """, cancellationToken);
            }
            // Existing projects receive 'EGP' as their currency code.
            if (!hasCurrencyCode)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE RealEstateProjects ADD COLUMN CurrencyCode TEXT NOT NULL DEFAULT 'EGP';
                    """, cancellationToken);
            }
            // Existing projects receive 1 in Origin.
            if (!hasOrigin)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE RealEstateProjects ADD COLUMN Origin INTEGER NOT NULL DEFAULT 1;
                    """, cancellationToken);
            }
            // Existing projects receive 1 in SynchronizationMode.
            if (!hasSynchronizationMode)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE RealEstateProjects ADD COLUMN SynchronizationMode INTEGER NOT NULL DEFAULT 1;
                    """, cancellationToken);
            }
            // Existing projects receive 0 in IsPrivate.
            if (!hasIsPrivate)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE RealEstateProjects ADD COLUMN IsPrivate INTEGER NOT NULL DEFAULT 0;
                    """, cancellationToken);
            }
            // Existing projects receive 0 in IsVisibleToAllBrokerages.
            if (!hasIsVisibleToAllBrokerages)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE RealEstateProjects ADD COLUMN IsVisibleToAllBrokerages INTEGER NOT NULL DEFAULT 0;
                    """, cancellationToken);
            }
            // Existing projects receive an empty string in SourceDocumentPath.
            if (!hasSourceDocumentPath)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE RealEstateProjects ADD COLUMN SourceDocumentPath TEXT NOT NULL DEFAULT '';
                    """, cancellationToken);
            }

            // Blocking columns for projects. Existing rows start unblocked with an empty reason.
            // GlobalBlockReasonLanguageCode defaults to 'und', the ISO 639 code for an
            // undetermined language.
            var globalTemplateAdditions = new Dictionary<string, string>
            {
                ["IsGloballyBlocked"] = "INTEGER NOT NULL DEFAULT 0",
                ["GlobalBlockReason"] = "TEXT NOT NULL DEFAULT ''",
                ["GlobalBlockReasonLanguageCode"] = "TEXT NOT NULL DEFAULT 'und'",
                ["GloballyBlockedAtUtc"] = "TEXT NULL",
                ["GloballyBlockedByCompanyId"] = "TEXT NULL"
            };
            foreach ((string columnName, string definition) in globalTemplateAdditions)
            {
                // Checked against the snapshot taken before this block's ALTERs. None of these
                // names is added earlier in the block, so the snapshot is still accurate for them.
                if (!projectColumns.Contains(columnName))
                {
                    await AddColumnAsync(
                        database, "RealEstateProjects", columnName,
                        definition, cancellationToken);
                }
            }
        }

        // ProjectBrokerAccesses follows the same pattern.
        DbCommand accessColumnCommand =
            database.Database.GetDbConnection().CreateCommand();
        await using (accessColumnCommand)
        {
            accessColumnCommand.CommandText =
                "PRAGMA table_info('ProjectBrokerAccesses');";
            HashSet<string> accessColumns =
                new(StringComparer.OrdinalIgnoreCase);
            DbDataReader accessReader =
                await accessColumnCommand.ExecuteReaderAsync(cancellationToken);
            await using (accessReader)
            {
                while (await accessReader.ReadAsync(cancellationToken))
                {
                    accessColumns.Add(accessReader.GetString(1));
                }
            }
            // Per-brokerage blocking columns, with the same defaults as the project-wide block
            // columns: 0, an empty reason, 'und' and NULL.
            var accessAdditions = new Dictionary<string, string>
            {
                ["IsBlockedByBrokerage"] = "INTEGER NOT NULL DEFAULT 0",
                ["BrokerageBlockReason"] = "TEXT NOT NULL DEFAULT ''",
                ["BrokerageBlockReasonLanguageCode"] = "TEXT NOT NULL DEFAULT 'und'",
                ["BrokerageBlockedAtUtc"] = "TEXT NULL"
            };
            foreach ((string columnName, string definition) in accessAdditions)
            {
                if (!accessColumns.Contains(columnName))
                {
                    // Adds only the broker-access columns reported as missing.
                    await AddColumnAsync(database, "ProjectBrokerAccesses",
                        columnName, definition, cancellationToken);
                }
            }
        }

        var technicalUnitAdditions = new Dictionary<string, string>
        {
            ["MaintenanceFeePercent"] = "TEXT NULL",
            ["MaintenanceFeeFrequency"] = "INTEGER NOT NULL DEFAULT 0",
            ["ElectricityMeterStatus"] = "INTEGER NOT NULL DEFAULT 0",
            ["ElectricityMeterInstallationCost"] = "TEXT NULL",
            ["WaterMeterStatus"] = "INTEGER NOT NULL DEFAULT 0",
            ["WaterMeterInstallationCost"] = "TEXT NULL"
        };
        foreach ((string columnName, string definition) in technicalUnitAdditions)
        {
            // If projectColumns is ever filled later or from another table, these checks would
            // compare against the wrong columns.
            if (!projectColumns.Contains(columnName))
            {
                await AddColumnAsync(
                    database, "RealEstateProjects", columnName,
                    definition, cancellationToken);
            }
        }

        // PropertyUnits follows the same pattern, with three columns tracked by flags and the rest
        // through the name set.
        DbCommand propertyColumns = database.Database.GetDbConnection().CreateCommand();
        await using (propertyColumns)
        {
            propertyColumns.CommandText = "PRAGMA table_info('PropertyUnits');";
            // Like the project flags, these three repeat what propertyColumnNames holds after the
            // loop, and each controls one ALTER below.
            bool hasTypedInstallmentInterval = false;
            bool hasCashDiscountPercent = false;
            bool hasPoolView = false;
            HashSet<string> propertyColumnNames =
                new(StringComparer.OrdinalIgnoreCase);
            DbDataReader propertyReader = await propertyColumns.ExecuteReaderAsync(cancellationToken);
            await using (propertyReader)
            {
                while (await propertyReader.ReadAsync(cancellationToken))
                {
                    propertyColumnNames.Add(propertyReader.GetString(1));
                    hasTypedInstallmentInterval = hasTypedInstallmentInterval
                        || string.Equals(
                            propertyReader.GetString(1),
                            "InstallmentIntervalMonths",
                            StringComparison.OrdinalIgnoreCase);
                    hasCashDiscountPercent = hasCashDiscountPercent
                        || string.Equals(
                            propertyReader.GetString(1),
                            "CashDiscountPercent",
                            StringComparison.OrdinalIgnoreCase);
                    hasPoolView = hasPoolView
                        || string.Equals(
                            propertyReader.GetString(1),
                            "HasPoolView",
                            StringComparison.OrdinalIgnoreCase);
                }
            }

            // Nullable, so existing units get NULL for the installment interval.
            if (!hasTypedInstallmentInterval)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE PropertyUnits ADD COLUMN InstallmentIntervalMonths INTEGER NULL;
                    """, cancellationToken);
            }
            // Nullable, so existing units get NULL for the cash discount.
            if (!hasCashDiscountPercent)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE PropertyUnits ADD COLUMN CashDiscountPercent TEXT NULL;
                    """, cancellationToken);
            }
            // The flag tests the name HasPoolView. Existing units receive 0.
            if (!hasPoolView)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE PropertyUnits ADD COLUMN HasPoolView INTEGER NOT NULL DEFAULT 0;
                    """, cancellationToken);
            }

            // Unit columns added when absent. Boolean-style INTEGER flags default to 0, and money
            // and area values start as NULL. ViewDescription and ProjectPhase default to ''.
            var unitAdditions = new Dictionary<string, string>
            {
                ["HasSeaAccess"] = "INTEGER NOT NULL DEFAULT 0",
                ["HasPrivateBeach"] = "INTEGER NOT NULL DEFAULT 0",
                ["HasElevator"] = "INTEGER NOT NULL DEFAULT 0",
                ["IsTopFloor"] = "INTEGER NOT NULL DEFAULT 0",
                ["HasWaterFilter"] = "INTEGER NOT NULL DEFAULT 0",
                ["MaintenanceFee"] = "TEXT NULL",
                ["MaintenanceFeeFrequency"] = "INTEGER NOT NULL DEFAULT 0",
                ["ElectricityMeterStatus"] = "INTEGER NOT NULL DEFAULT 0",
                ["ElectricityMeterInstallationCost"] = "TEXT NULL",
                ["WaterMeterStatus"] = "INTEGER NOT NULL DEFAULT 0",
                ["WaterMeterInstallationCost"] = "TEXT NULL",
                ["GardenAreaSquareMeters"] = "TEXT NULL",
                ["RoofAreaSquareMeters"] = "TEXT NULL",
                ["ViewDescription"] = "TEXT NOT NULL DEFAULT ''",
                ["ProjectPhase"] = "TEXT NOT NULL DEFAULT ''"
            };
            foreach ((string columnName, string definition) in unitAdditions)
            {
                if (!propertyColumnNames.Contains(columnName))
                {
                    // Uses the set collected before this block's ALTERs. None of these names is
                    // added by the three flag checks above, so the set is still accurate for them.
                    await AddColumnAsync(database, "PropertyUnits", columnName, definition, cancellationToken);
                }
            }
        }

        // PropertyResaleOffers needs only one possible addition.
        DbCommand resaleColumns = database.Database.GetDbConnection().CreateCommand();
        await using (resaleColumns)
        {
            resaleColumns.CommandText = "PRAGMA table_info('PropertyResaleOffers');";
            HashSet<string> resaleColumnNames =
                new(StringComparer.OrdinalIgnoreCase);
            DbDataReader resaleReader = await resaleColumns.ExecuteReaderAsync(cancellationToken);
            await using (resaleReader)
            {
                while (await resaleReader.ReadAsync(cancellationToken))
                {
                    resaleColumnNames.Add(resaleReader.GetString(1));
                }
            }
            // Existing offers receive the text '0' as their agent share. That is the same default
            // the CREATE TABLE script declares.
            if (!resaleColumnNames.Contains("AgentSharePercent"))
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE PropertyResaleOffers ADD COLUMN AgentSharePercent TEXT NOT NULL DEFAULT '0';
                    """, cancellationToken);
            }
        }

        // ResaleOfferInterests follows the same pattern.
        DbCommand resaleInterestColumns = database.Database.GetDbConnection().CreateCommand();
        await using (resaleInterestColumns)
        {
            resaleInterestColumns.CommandText = "PRAGMA table_info('ResaleOfferInterests');";
            HashSet<string> resaleInterestColumnNames =
                new(StringComparer.OrdinalIgnoreCase);
            DbDataReader resaleInterestReader = await resaleInterestColumns.ExecuteReaderAsync(cancellationToken);
            await using (resaleInterestReader)
            {
                while (await resaleInterestReader.ReadAsync(cancellationToken))
                {
                    resaleInterestColumnNames.Add(resaleInterestReader.GetString(1));
                }
            }
            // Nullable, so existing interests start without a final sale price.
            if (!resaleInterestColumnNames.Contains("FinalSalePrice"))
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE ResaleOfferInterests ADD COLUMN FinalSalePrice TEXT NULL;
                    """, cancellationToken);
            }
            // Nullable, so existing interests start without a completion time.
            if (!resaleInterestColumnNames.Contains("CompletedAtUtc"))
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE ResaleOfferInterests ADD COLUMN CompletedAtUtc TEXT NULL;
                    """, cancellationToken);
            }
            // All four commission columns are nullable, so existing interests start with no
            // recorded amounts or payment times.
            var resaleCommissionColumns = new Dictionary<string, string>
            {
                ["BrokerageCommissionAmount"] = "TEXT NULL",
                ["AgentCommissionAmount"] = "TEXT NULL",
                ["BrokerageCommissionReceivedAtUtc"] = "TEXT NULL",
                ["AgentCommissionPaidAtUtc"] = "TEXT NULL"
            };
            foreach ((string columnName, string definition) in resaleCommissionColumns)
            {
                if (!resaleInterestColumnNames.Contains(columnName))
                {
                    await AddColumnAsync(
                        database,
                        "ResaleOfferInterests",
                        columnName,
                        definition,
                        cancellationToken);
                }
            }
        }

        // CustomerProfiles follows the same pattern, with PreferredFloor tracked by its own flag.
        DbCommand customerColumns = database.Database.GetDbConnection().CreateCommand();
        await using (customerColumns)
        {
            customerColumns.CommandText = "PRAGMA table_info('CustomerProfiles');";
            bool hasPreferredFloor = false;
            HashSet<string> customerColumnNames =
                new(StringComparer.OrdinalIgnoreCase);
            DbDataReader customerReader = await customerColumns.ExecuteReaderAsync(
                cancellationToken);
            await using (customerReader)
            {
                while (await customerReader.ReadAsync(cancellationToken))
                {
                    customerColumnNames.Add(customerReader.GetString(1));
                    hasPreferredFloor = hasPreferredFloor
                        || string.Equals(
                            customerReader.GetString(1),
                            "PreferredFloor",
                            StringComparison.OrdinalIgnoreCase);
                }
            }

            // Nullable, so existing profiles get NULL for PreferredFloor.
            if (!hasPreferredFloor)
            {
                await database.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE CustomerProfiles ADD COLUMN PreferredFloor INTEGER NULL;
                    """, cancellationToken);
            }

            // Existing profiles receive an empty CurrentAddress, 'en' as PreferredLanguageCode, 0
            // for the yes/no requirements, and NULL for the floor limits.
            var customerAdditions = new Dictionary<string, string>
            {
                ["CurrentAddress"] = "TEXT NOT NULL DEFAULT ''",
                ["PreferredLanguageCode"] = "TEXT NOT NULL DEFAULT 'en'",
                ["MinimumFloor"] = "INTEGER NULL",
                ["MaximumFloor"] = "INTEGER NULL",
                ["ExcludesTopFloor"] = "INTEGER NOT NULL DEFAULT 0",
                ["RequiresElevator"] = "INTEGER NOT NULL DEFAULT 0",
                ["MaximumFloorWithoutElevator"] = "INTEGER NULL",
                ["RequiresSeaAccess"] = "INTEGER NOT NULL DEFAULT 0",
                ["RequiresPrivateBeach"] = "INTEGER NOT NULL DEFAULT 0",
                ["RequiresWaterFilter"] = "INTEGER NOT NULL DEFAULT 0"
            };
            foreach ((string columnName, string definition) in customerAdditions)
            {
                if (!customerColumnNames.Contains(columnName))
                {
                    // Adds only the customer columns absent from the snapshot taken above.
                    await AddColumnAsync(
                        database,
                        "CustomerProfiles",
                        columnName,
                        definition,
                        cancellationToken);
                }
            }
        }

        // PropertyReservations is the last table checked. All of its additions go through
        // AddColumnAsync.
        DbCommand reservationColumns = database.Database.GetDbConnection().CreateCommand();
        await using (reservationColumns)
        {
            reservationColumns.CommandText = "PRAGMA table_info('PropertyReservations');";
            HashSet<string> reservationColumnNames =
                new(StringComparer.OrdinalIgnoreCase);
            DbDataReader reservationReader = await reservationColumns.ExecuteReaderAsync(cancellationToken);
            await using (reservationReader)
            {
                while (await reservationReader.ReadAsync(cancellationToken))
                {
                    reservationColumnNames.Add(reservationReader.GetString(1));
                }
            }
            // Apart from ContractReference, which defaults to '', every column here is nullable.
            // Existing reservations therefore keep their rows unchanged except for NULLs and the
            // empty reference.
            var additions = new Dictionary<string, string>
            {
                ["ContractSignedAtUtc"] = "TEXT NULL",
                ["BrokerageCommissionReceivedAtUtc"] = "TEXT NULL",
                ["AgentCommissionPaidAtUtc"] = "TEXT NULL",
                ["ContractReference"] = "TEXT NOT NULL DEFAULT ''",
                ["DownPaymentPercent"] = "TEXT NULL",
                ["InstallmentPeriodMonths"] = "INTEGER NULL",
                ["InstallmentIntervalMonths"] = "INTEGER NULL",
                ["CashDiscountPercent"] = "TEXT NULL"
            };
            foreach ((string columnName, string definition) in additions)
            {
                if (!reservationColumnNames.Contains(columnName))
                {
                    // Adds only the reservation columns that are missing.
                    await AddColumnAsync(database, "PropertyReservations", columnName,
                        definition, cancellationToken);
                }
            }
        }
    }

    private static async Task AddColumnAsync(
        ImmobilienDbContext database,
        string tableName,
        string columnName,
        string definition,
        CancellationToken cancellationToken)
    {
        // For example, ("CompanyLicenses", "MaximumBrandingMode", "INTEGER NOT NULL DEFAULT 1")
        // produces "ALTER TABLE CompanyLicenses ADD COLUMN MaximumBrandingMode INTEGER NOT NULL
        // DEFAULT 1;".
        await database.Database.ExecuteSqlRawAsync(
            $"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition};",
            cancellationToken);
    }
}
