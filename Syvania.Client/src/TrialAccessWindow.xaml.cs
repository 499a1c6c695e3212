/*
 * Lets a user create an isolated, time-limited trial environment: a company flagged as demo, its
 * first administrator account, a trial license and sample data, all written in one database
 * transaction. Create_Click validates the form, rejects e-mail addresses already in use, builds
 * the entities and saves them together, then reports the login and end date and closes the dialog
 * with a positive result. The combo box options pair a German label with a CompanyType, and that
 * type decides the administrator role, whether customer management is licensed, the sample
 * project's origin and whether a sample customer is added.
 */
using System.Net.Mail;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class TrialAccessWindow
{
    /// <summary>
    /// Pairs the text shown in the combo box with the company type it selects.
    /// </summary>
    private sealed record EnvironmentTypeOption(string Label, CompanyType CompanyType);

    private readonly ImmobilienDbContext _database;

    public TrialAccessWindow(ImmobilienDbContext database)
    {
        _database = database;
        InitializeComponent();

        EnvironmentTypeComboBox.ItemsSource = new[]
        {
            new EnvironmentTypeOption("Maklerbüro / Agentur", CompanyType.Brokerage),
            new EnvironmentTypeOption("Bauträger / Baufirma", CompanyType.Developer)
        };
        // Preselects the first option so SelectedItem is never null unless the user clears it.
        EnvironmentTypeComboBox.SelectedIndex = 0;

        Loaded += (_, _) => DisplayNameTextBox.Focus();
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // Clears the message from any earlier failed attempt before validating again.
        ErrorText.Text = string.Empty;

        var displayName = DisplayNameTextBox.Text.Trim();
        // Lower-cased so the duplicate check and the stored login use one form.
        var email = EmailTextBox.Text.Trim().ToLowerInvariant();
        var companyName = CompanyNameTextBox.Text.Trim();

        // Any failure shows one combined message; for example "0", "366" or "abc" in the days box
        // is rejected, while "30" passes.
        if (string.IsNullOrWhiteSpace(displayName) ||
            string.IsNullOrWhiteSpace(companyName) ||
            !IsValidEmail(email) ||
            EnvironmentTypeComboBox.SelectedItem is not EnvironmentTypeOption environment ||
            !int.TryParse(TrialDaysTextBox.Text, out var trialDays) ||
            trialDays is < 1 or > 365)
        {
            ErrorText.Text = "Bitte alle Pflichtfelder ausfüllen. Die Testdauer muss zwischen 1 und 365 Tagen liegen.";
            return;
        }

        if (await _database.UserAccounts.AnyAsync(user => user.Email.ToLower() == email))
        {
            ErrorText.Text = "Für diese E-Mail-Adresse besteht bereits ein Benutzerkonto.";
            return;
        }

        var now = DateTime.UtcNow;
        // With 30 trial days the company, license and message all use now plus 30 days as the end.
        var expiresAt = now.AddDays(trialDays);

        // Groups every insert below so the company, user, license and sample data are committed
        // together.
        await using var transaction = await _database.Database.BeginTransactionAsync();

        var company = new Company
        {
            Name = companyName,
            Type = environment.CompanyType,
            IsActive = true,
            IsDemoEnvironment = true,
            DemoExpiresAtUtc = expiresAt,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        _database.Companies.Add(company);

        // Created without a password; MustSetPassword makes the user choose one on first login, as
        // the confirmation message says.
        var user = new UserAccount
        {
            CompanyId = company.Id,
            DisplayName = displayName,
            Email = email,
            Role = environment.CompanyType == CompanyType.Brokerage ? UserRole.BrokerageAdministrator : UserRole.DeveloperAdministrator,
            IsActive = true,
            MustSetPassword = true,
            EmailConfirmed = false,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        _database.UserAccounts.Add(user);

        _database.CompanyLicenses.Add(new CompanyLicense
        {
            CompanyId = company.Id,
            PlanName = "Isolierte Testversion",
            Status = LicenseStatus.Active,
            StartsAtUtc = now,
            EndsAtUtc = expiresAt,
            MaximumUsers = 5,
            IncludesPdfImport = true,
            IncludesCustomerManagement = environment.CompanyType == CompanyType.Brokerage,
            IncludesAdvancedSearch = true,
            IncludesForeignCurrencyPrices = true,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });

        var project = CreateSampleProject(company, environment.CompanyType, now);
        _database.RealEstateProjects.Add(project);

        // Only brokerages receive a sample customer profile.
        if (environment.CompanyType == CompanyType.Brokerage)
        {
            _database.CustomerProfiles.Add(new CustomerProfile
            {
                CompanyId = company.Id,
                FullName = "Beispielkunde",
                Email = "kunde@beispiel.test",
                CurrencyCode = "EUR",
                PreferredLocation = "Hurghada",
                PropertyType = PropertyType.Apartment,
                MaximumBudget = 150000m,
                MinimumBedrooms = 2,
                RequiresSeaView = true,
                IsActive = true,
                Notes = "Beispieldatensatz der isolierten Testumgebung",
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            });
        }

        // Inserts everything in one save; the commit follows so a failed save leaves nothing
        // committed.
        await _database.SaveChangesAsync();
        await transaction.CommitAsync();

        MessageBox.Show(
            $"Der Testzugang wurde angelegt.\n\n" +
            $"Anmeldung: {email}\n" +
            $"Testende: {expiresAt.ToLocalTime():dd.MM.yyyy}\n\n" +
            "Beim ersten Start legt der Benutzer sein eigenes Passwort fest.",
            "Testzugang",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // Setting DialogResult closes the dialog and signals success to the caller.
        DialogResult = true;
    }

    /// <summary>
    /// Builds a private, non-synchronized demo project owned by the new company, with three sample
    /// units in Egyptian pounds.
    /// </summary>
    private static RealEstateProject CreateSampleProject(Company company, CompanyType companyType, DateTime now)
    {
        // Completion is June 1 two calendar years after the current UTC year.
        var completion = new DateTime(DateTime.UtcNow.Year + 2, 6, 1);

        return new RealEstateProject
        {
            OwnerCompanyId = company.Id,
            Origin = companyType == CompanyType.Developer ? ProjectOrigin.DeveloperManaged : ProjectOrigin.BrokeragePrivate,
            SynchronizationMode = SynchronizationMode.Disabled,
            IsPrivate = true,
            Name = "Sunrise Bay – Demo",
            DeveloperName = company.Name,
            Country = "Egypt",
            CurrencyCode = "EGP",
            City = "Hurghada",
            District = "Promenade",
            Description = "Lokales Beispielprojekt dieser Testumgebung. Es wird nicht synchronisiert.",
            Status = ProjectStatus.UnderConstruction,
            ExpectedCompletionDate = completion,
            ConstructionProgressPercent = 35m,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            PropertyUnits =
            {
                CreateSampleUnit("DEMO-A101", PropertyType.Apartment, 86m, 2, 1, 4_200_000m, 1, true, false, now),
                CreateSampleUnit("DEMO-A204", PropertyType.Apartment, 112m, 3, 2, 5_900_000m, 2, true, true, now),
                CreateSampleUnit("DEMO-S005", PropertyType.Studio, 48m, 0, 1, 2_750_000m, 0, false, true, now)
            }
        };
    }

    /// <summary>
    /// Builds one available demo unit; features not passed in are fixed to true and handover uses
    /// the same date rule as the project completion.
    /// </summary>
    private static PropertyUnit CreateSampleUnit(
        string unitNumber,
        PropertyType propertyType,
        decimal area,
        int bedrooms,
        int bathrooms,
        decimal price,
        int floor,
        bool seaView,
        bool furnished,
        DateTime now)
    {
        // Every sample unit uses a 20 percent down payment with 48 monthly installments.
        const int downPaymentPercent = 20;

        return new PropertyUnit
        {
            UnitNumber = unitNumber,
            Building = "Demo Building",
            Floor = floor,
            PropertyType = propertyType,
            Status = PropertyStatus.Available,
            LivingAreaSquareMeters = area,
            Bedrooms = bedrooms,
            Bathrooms = bathrooms,
            HasBalcony = floor > 0,
            HasSeaView = seaView,
            HasPoolView = true,
            HasSeaAccess = true,
            HasSharedPool = true,
            HasElevator = true,
            IsFurnished = furnished,
            Price = price,
            CurrencyCode = "EGP",
            DownPaymentPercent = downPaymentPercent,
            InstallmentPeriodMonths = 48,
            InstallmentIntervalMonths = 1,
            HandoverDate = new DateTime(DateTime.UtcNow.Year + 2, 6, 1),
            Notes = "Beispielimmobilie – nur lokal sichtbar",
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
    }

    private static bool IsValidEmail(string value)
    {
        try
        {
            var address = new MailAddress(value);
            return address.Address == value;
        }
        catch
        {
            // A parse failure means the text is not an address.
            return false;
        }
    }
}
