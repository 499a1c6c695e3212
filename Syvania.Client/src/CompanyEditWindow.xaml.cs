/*
 * Implements a WPF dialog that creates or edits a company together with its branding mode and
 * optional custom logo, reading and writing through the injected EF Core context. The constructor
 * fills the type list and assumes the most restrictive branding until LoadCompany, run on Loaded
 * for an existing company, reads the company and its license and rebuilds the branding choices.
 * The logo handlers keep pending logo bytes in fields that only Save_Click writes back, after
 * checking for a duplicate name and clamping the branding mode to the license maximum.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Syvania.Client;

public partial class CompanyEditWindow
{
    /// <summary>
    /// The shared context tracks the entity Save_Click modifies, so edits persist through its
    /// SaveChangesAsync.
    /// </summary>
    private readonly Syvania.Data.Persistence.ImmobilienDbContext _database;
    /// <summary>
    /// Null means create mode; a value means the dialog edits that existing company.
    /// </summary>
    private readonly Guid? _companyId;
    /// <summary>
    /// Pending logo bytes and content type, held here until Save_Click copies them onto the entity;
    /// null means no custom logo.
    /// </summary>
    private byte[]? _customLogoData;
    private string? _customLogoContentType;
    /// <summary>
    /// Highest branding mode the license allows, set by ConfigureBrandingOptions and used by
    /// Save_Click to clamp the chosen mode.
    /// </summary>
    private Syvania.Core.Enums.CompanyBrandingMode _maximumBrandingMode;

    public CompanyEditWindow(Syvania.Data.Persistence.ImmobilienDbContext database, Guid? companyId = null)
    {
        _database = database;
        _companyId = companyId;
        InitializeComponent();
        Syvania.Client.Localization.UiTranslator.Apply(this);
        TypeComboBox.ItemsSource = new[]
        {
            new CompanyTypeOption(Syvania.Core.Enums.CompanyType.Developer, Syvania.Client.Localization.UiTranslator.Text("Bauträger")),
            new CompanyTypeOption(Syvania.Core.Enums.CompanyType.Brokerage, Syvania.Client.Localization.UiTranslator.Text("Maklerbüro")),
            new CompanyTypeOption(Syvania.Core.Enums.CompanyType.DeveloperAndBrokerage, Syvania.Client.Localization.UiTranslator.Text("Bauträger und Maklerbüro"))
        };
        // New companies start with the first type option preselected.
        TypeComboBox.SelectedIndex = 0;
        // Until a license is read, only Syvania is treated as allowed, so create mode offers no
        // custom branding and disables the logo buttons.
        ConfigureBrandingOptions(Syvania.Core.Enums.CompanyBrandingMode.Syvania);
        if (_companyId.HasValue)
        {
            // Loading waits for the Loaded event, so only edit mode queries the database and fills
            // the controls.
            Loaded += LoadCompany;
        }
    }

    private async void LoadCompany(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_companyId == null)
        {
            return;
        }

        // SingleAsync throws unless exactly one row matches, so the company and exactly one
        // license row for it are required.
        var company = await _database.Companies.SingleAsync(item => item.Id == _companyId.Value);
        var license = await _database.CompanyLicenses.SingleAsync(item => item.CompanyId == _companyId.Value);
        NameTextBox.Text = company.Name;
        // Single throws if the stored type matches none of the three options built in the
        // constructor.
        TypeComboBox.SelectedItem = TypeComboBox.ItemsSource.Cast<CompanyTypeOption>().Single(item => item.Type == company.Type);
        ActiveCheckBox.IsChecked = company.IsActive;
        ConfigureBrandingOptions(license.MaximumBrandingMode);
        // If the stored mode is above the license maximum, no option matches, the selection
        // becomes empty, and Save_Click falls back to Syvania.
        BrandingModeComboBox.SelectedItem = BrandingModeComboBox.ItemsSource.Cast<BrandingModeOption>().SingleOrDefault(item => item.Mode == company.BrandingMode);
        _customLogoData = company.CustomLogoData;
        _customLogoContentType = company.CustomLogoContentType;
        UpdateLogoPreview();
    }

    private async void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        // Trimming first means a name of only spaces is rejected like an empty one.
        if (string.IsNullOrWhiteSpace(name) || TypeComboBox.SelectedItem is not CompanyTypeOption type)
        {
            System.Windows.MessageBox.Show("Bitte Firmenname und Unternehmensart angeben.", "Pflichtfelder fehlen", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Case-insensitive name check; comparing against _companyId excludes the company being
        // edited, and in create mode (null) no company is excluded.
        var duplicate = await _database.Companies.AnyAsync(company =>
            company.Id != _companyId && company.Name.ToLower() == name.ToLower());
        if (duplicate)
        {
            System.Windows.MessageBox.Show("Ein Unternehmen mit diesem Namen ist bereits vorhanden.", "Unternehmen", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        Syvania.Core.Entities.Company company;
        // In create mode the new entity is added to the context; in edit mode it is reloaded and
        // tracked, so both paths share the assignments below.
        if (_companyId == null)
        {
            company = new Syvania.Core.Entities.Company
            {
                Type = type.Type,
                CreatedAtUtc = System.DateTime.UtcNow
            };
            _database.Companies.Add(company);
        }
        else
        {
            company = await _database.Companies.SingleAsync(item => item.Id == _companyId.Value);
        }

        company.Name = name;
        company.Type = type.Type;
        company.IsActive = ActiveCheckBox.IsChecked == true;
        // An empty selection counts as Syvania.
        var requestedBranding = (BrandingModeComboBox.SelectedItem as BrandingModeOption)?.Mode
            ?? Syvania.Core.Enums.CompanyBrandingMode.Syvania;
        // Clamps by enum order, so with a CoBranding license a requested WhiteLabel is saved as
        // CoBranding.
        company.BrandingMode = _maximumBrandingMode < requestedBranding ? _maximumBrandingMode : requestedBranding;
        company.CustomLogoData = _customLogoData;
        company.CustomLogoContentType = _customLogoContentType;
        company.UpdatedAtUtc = System.DateTime.UtcNow;

        await _database.SaveChangesAsync();
        // Setting DialogResult closes the dialog and reports success to the caller of ShowDialog.
        DialogResult = true;
    }

    /// <summary>
    /// Rebuilds the branding list from the license maximum, keeping only modes whose enum value is
    /// at or below it. Because GetValues returns values in ascending order, index 0 selects the
    /// lowest mode.
    /// </summary>
    private void ConfigureBrandingOptions(Syvania.Core.Enums.CompanyBrandingMode maximum)
    {
        _maximumBrandingMode = maximum;
        BrandingModeComboBox.ItemsSource = System.Enum.GetValues<Syvania.Core.Enums.CompanyBrandingMode>()
            .Where(mode => mode <= maximum)
            .Select(mode => new BrandingModeOption(mode, BrandingModeLabel(mode)))
            .ToList();
        BrandingModeComboBox.SelectedIndex = 0;
        BrandingLicenseText.Text = BrandingLicenseLabel(maximum);
        // Without any custom branding in the license, both logo buttons stay disabled.
        SelectLogoButton.IsEnabled = maximum != Syvania.Core.Enums.CompanyBrandingMode.Syvania;
        RemoveLogoButton.IsEnabled = maximum != Syvania.Core.Enums.CompanyBrandingMode.Syvania;
    }

    private void SelectLogo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Kundenlogo auswählen",
            Filter = "Bilddateien (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The size check runs on the bytes read, so a 2,097,152-byte file passes and one byte more
        // is rejected.
        var bytes = System.IO.File.ReadAllBytes(dialog.FileName);
        if (bytes.Length > 2 * 1024 * 1024)
        {
            System.Windows.MessageBox.Show("Das Logo darf höchstens 2 MB groß sein.", "Kundenlogo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            using var stream = new System.IO.MemoryStream(bytes, writable: false);
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            // The first frame must be at least 120 by 40 pixels; throwing here lets the catch show
            // one message for both an undecodable file and a too-small image.
            if (decoder.Frames.Count == 0 || decoder.Frames[0].PixelWidth < 120 || decoder.Frames[0].PixelHeight < 40)
            {
                throw new System.IO.InvalidDataException();
            }
        }
        catch (System.Exception)
        {
            System.Windows.MessageBox.Show("Das Bild konnte nicht als Logo gelesen werden oder ist zu klein (mindestens 120 × 40 Pixel).", "Kundenlogo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The logo is only stored in the fields; nothing reaches the database until Save_Click.
        _customLogoData = bytes;
        var extension = System.IO.Path.GetExtension(dialog.FileName);
        // Any extension other than .png, such as .jpg or .jpeg from the filter, is recorded as
        // image/jpeg.
        _customLogoContentType = extension.Equals(".png", System.StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
        UpdateLogoPreview();
    }

    /// <summary>
    /// Clearing the logo also resets the branding selection to the first, lowest mode.
    /// </summary>
    private void RemoveLogo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _customLogoData = null;
        _customLogoContentType = null;
        BrandingModeComboBox.SelectedIndex = 0;
        UpdateLogoPreview();
    }

    private void UpdateLogoPreview()
    {
        // A null or empty logo shows the bundled Syvania logo instead.
        if (_customLogoData is null || _customLogoData.Length == 0)
        {
            LogoPreviewImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri("pack://application:,,,/Assets/Syvania-Logo.png"));
            return;
        }

        // OnLoad caching makes EndInit read the whole stream, so disposing it when the method
        // returns does not affect the image.
        using var stream = new System.IO.MemoryStream(_customLogoData, writable: false);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap immutable so it can be shared across threads.
        image.Freeze();
        LogoPreviewImage.Source = image;
    }

    /// <summary>
    /// Chooses a label by the current language code; "ar" and "ar-EG" share texts, and any other
    /// code, including none, falls back to German. Within each language, any mode other than
    /// CoBranding or WhiteLabel is labelled as the Syvania standard.
    /// </summary>
    private static string BrandingModeLabel(Syvania.Core.Enums.CompanyBrandingMode mode) => MainWindow.CurrentLanguageCode switch
    {
        "en" => mode switch
        {
            Syvania.Core.Enums.CompanyBrandingMode.CoBranding => "Syvania + customer logo",
            Syvania.Core.Enums.CompanyBrandingMode.WhiteLabel => "Customer logo · Powered by Syvania",
            _ => "Syvania standard"
        },
        "es" => mode switch
        {
            Syvania.Core.Enums.CompanyBrandingMode.CoBranding => "Syvania + logotipo del cliente",
            Syvania.Core.Enums.CompanyBrandingMode.WhiteLabel => "Logotipo del cliente · Powered by Syvania",
            _ => "Estándar Syvania"
        },
        "ru" => mode switch
        {
            Syvania.Core.Enums.CompanyBrandingMode.CoBranding => "Syvania + логотип клиента",
            Syvania.Core.Enums.CompanyBrandingMode.WhiteLabel => "Логотип клиента · Powered by Syvania",
            _ => "Стандарт Syvania"
        },
        "ar" or "ar-EG" => mode switch
        {
            Syvania.Core.Enums.CompanyBrandingMode.CoBranding => "Syvania + شعار العميل",
            Syvania.Core.Enums.CompanyBrandingMode.WhiteLabel => "شعار العميل · Powered by Syvania",
            _ => "Syvania القياسي"
        },
        _ => mode switch
        {
            Syvania.Core.Enums.CompanyBrandingMode.CoBranding => "Syvania + Kundenlogo",
            Syvania.Core.Enums.CompanyBrandingMode.WhiteLabel => "Kundenlogo · Powered by Syvania",
            _ => "Syvania-Standard"
        }
    };

    /// <summary>
    /// Describes what the license allows, using the same language fallback as BrandingModeLabel;
    /// any maximum other than WhiteLabel or CoBranding gets the no-custom-branding text.
    /// </summary>
    private static string BrandingLicenseLabel(Syvania.Core.Enums.CompanyBrandingMode maximum) => MainWindow.CurrentLanguageCode switch
    {
        "en" => maximum switch
        {
            Syvania.Core.Enums.CompanyBrandingMode.WhiteLabel => "The license includes co-branding and white-label branding.",
            Syvania.Core.Enums.CompanyBrandingMode.CoBranding => "The license includes Syvania together with the customer logo.",
            _ => "The current license does not include custom company branding."
        },
        "es" => maximum switch
        {
            Syvania.Core.Enums.CompanyBrandingMode.WhiteLabel => "La licencia incluye marca compartida y marca blanca.",
            Syvania.Core.Enums.CompanyBrandingMode.CoBranding => "La licencia incluye Syvania junto con el logotipo del cliente.",
            _ => "La licencia actual no incluye marca corporativa propia."
        },
        "ru" => maximum switch
        {
            Syvania.Core.Enums.CompanyBrandingMode.WhiteLabel => "Лицензия включает совместный и white-label брендинг.",
            Syvania.Core.Enums.CompanyBrandingMode.CoBranding => "Лицензия включает Syvania вместе с логотипом клиента.",
            _ => "Текущая лицензия не включает собственный брендинг компании."
        },
        "ar" or "ar-EG" => maximum switch
        {
            Syvania.Core.Enums.CompanyBrandingMode.WhiteLabel => "يشمل الترخيص العلامة المشتركة والعلامة البيضاء.",
            Syvania.Core.Enums.CompanyBrandingMode.CoBranding => "يشمل الترخيص Syvania مع شعار العميل.",
            _ => "لا يشمل الترخيص الحالي علامة تجارية مخصصة للشركة."
        },
        _ => maximum switch
        {
            Syvania.Core.Enums.CompanyBrandingMode.WhiteLabel => "Die Lizenz erlaubt Co-Branding und White-Label.",
            Syvania.Core.Enums.CompanyBrandingMode.CoBranding => "Die Lizenz erlaubt Syvania zusammen mit dem Kundenlogo.",
            _ => "Die aktuelle Lizenz enthält kein eigenes Firmenbranding."
        }
    };

    /// <summary>
    /// The combo boxes hold these records; LoadCompany finds the matching option by comparing their
    /// Type or Mode values.
    /// </summary>
    private sealed record CompanyTypeOption(Syvania.Core.Enums.CompanyType Type, string Label);
    private sealed record BrandingModeOption(Syvania.Core.Enums.CompanyBrandingMode Mode, string Label);
}
