/*
 * Applies the app's theme by swapping a merged WPF resource dictionary, choosing the theme from
 * saved preferences filtered through the current company's design access. ThemeManager keeps
 * process-wide state: the company id and access set by SetCompanyContext, which every
 * selectability check reads, and the active selection, which changes only after a dictionary
 * loads. The Resolve methods read ThemePreferences and choose between a company override and the
 * user's own theme. Apply marshals onto the UI thread, swaps the dictionary and restyles open
 * windows through UiTheme. The Try methods persist a choice only after it has been applied.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using Microsoft.Extensions.DependencyInjection;
using Syvania.Core.Appearance;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Sets the JSON shape of the preference file. Both maps are keyed by a Guid in "N" format (32 hex
/// digits, no hyphens), and UserThemeId is the fallback for users without an entry.
/// </summary>
public sealed class ThemePreferenceDocument
{
    public string? UserThemeId { get; set; }
    public Dictionary<string, string> UserThemeOverrides { get; set; } = [];
    public Dictionary<string, string> CompanyThemeOverrides { get; set; } = [];
}

public static class ThemeManager
{
    /// <summary>
    /// These are set only by SetCompanyContext. Themes, IsKnownTheme and the Try methods check
    /// selectability against them, so the context must be set before those are called.
    /// </summary>
    private static Guid _companyId;
    private static CompanyDesignAccess? _designAccess;

    public static CompanyDesignProfile? PersonalizationFor(Guid companyId) =>
        CompanyDesignCatalog.Authorized(companyId, _designAccess);

    /// <summary>
    /// Hands out the stored access only when it is authorized for the requested company; a
    /// different company id gets null.
    /// </summary>
    public static CompanyDesignAccess? PersonalizationAccessFor(Guid companyId) =>
        PersonalizationFor(companyId) is null ? null : _designAccess;

    public static void SetCompanyContext(Guid companyId, CompanyDesignAccess? access)
    {
        _companyId = companyId;
        // The access is kept only if CompanyDesignCatalog.Authorized accepts it for this company;
        // otherwise later checks run with null access. The company id is stored either way.
        _designAccess = CompanyDesignCatalog.Authorized(companyId, access) is null ? null : access;
    }

    private static string Resolve(string? id, Guid companyId) =>
        CompanyDesignCatalog.ResolveTheme(id, companyId, _designAccess);

    public static string ActiveThemeId => _activeSelection.ThemeId;
    public static bool IsCompanyThemeLocked => _activeSelection.IsCompanyEnforced;
    public static ThemeSelection ActiveSelection => _activeSelection;
    /// <summary>
    /// Rebuilt on each read: the catalog filtered by CanSelect for the current context, in catalog
    /// order.
    /// </summary>
    public static IReadOnlyList<SyvaniaThemeDefinition> Themes => SyvaniaThemeCatalog.Themes
        .Where(theme => CompanyDesignCatalog.CanSelect(theme.Id, _companyId, _designAccess)).ToArray();

    public static void ApplyStartupTheme()
    {
        // Resets the context to an empty company with no access, so the startup theme comes from
        // the saved global UserThemeId alone.
        SetCompanyContext(Guid.Empty, null);
        Apply(ResolveThemeSelectionForUser());
    }

    public static ThemeSelection ResolveThemeSelectionForCompany(Guid companyId)
    {
        var document = ThemePreferences.Load();

        // A saved company override wins only if it is still selectable for this company under the
        // current access. Otherwise the global UserThemeId is used, and the selection is not
        // enforced.
        if (document.CompanyThemeOverrides.GetValueOrDefault(companyId.ToString("N")) is { } companyThemeId
            && CompanyDesignCatalog.CanSelect(companyThemeId, companyId, _designAccess))
        {
            return new ThemeSelection(Resolve(companyThemeId, companyId), IsCompanyEnforced: true);
        }

        return new ThemeSelection(
            ThemeId: Resolve(document.UserThemeId, companyId),
            IsCompanyEnforced: false);
    }

    public static ThemeSelection ResolveThemeSelectionForAccount(Guid userId, Guid companyId)
    {
        var document = ThemePreferences.Load();
        if (document.CompanyThemeOverrides.GetValueOrDefault(companyId.ToString("N")) is { } companyThemeId
            && CompanyDesignCatalog.CanSelect(companyThemeId, companyId, _designAccess))
        {
            return new ThemeSelection(Resolve(companyThemeId, companyId), true);
        }

        // Unlike the company variant, this falls back first to the per-user entry for userId and
        // only then to the global UserThemeId.
        return new ThemeSelection(
            ThemeId: Resolve(
                ThemePreferences.TryGetUserTheme(userId),
                companyId),
            IsCompanyEnforced: false);
    }

    public static void ApplyForAccount(Guid userId, Guid companyId)
    {
        Apply(ResolveThemeSelectionForAccount(userId, companyId));
    }

    public static void ApplyForCompany(Guid companyId)
    {
        Apply(ResolveThemeSelectionForCompany(companyId));
    }

    public static ThemeSelection ResolveThemeSelectionForUser()
    {
        return new ThemeSelection(
            ThemeId: Resolve(ThemePreferences.Load().UserThemeId, Guid.Empty),
            IsCompanyEnforced: false);
    }

    public static bool TryApplyUserTheme(string? themeId)
    {
        if (!CompanyDesignCatalog.CanSelect(themeId, _companyId, _designAccess)) return false;
        themeId = SyvaniaThemeCatalog.ResolveThemeIdOrDefault(themeId);
        // The theme is saved only after Apply succeeds, and it is stored in catalog casing, so
        // "desertgold" is saved as "DesertGold".
        if (!Apply(new ThemeSelection(themeId, IsCompanyEnforced: false)))
        {
            return false;
        }

        ThemePreferences.SetUserTheme(themeId);
        return true;
    }

    public static bool TryApplyUserTheme(Guid userId, string themeId)
    {
        if (!CompanyDesignCatalog.CanSelect(themeId, _companyId, _designAccess)) return false;
        themeId = SyvaniaThemeCatalog.ResolveThemeIdOrDefault(themeId);
        if (!Apply(new ThemeSelection(themeId, IsCompanyEnforced: false)))
        {
            return false;
        }

        ThemePreferences.SetUserTheme(userId, themeId);
        return true;
    }

    public static bool TryApplyCompanyTheme(Guid companyId, string? themeId)
    {
        // Only the company in the current context can set an override, and the selection is
        // applied as enforced before it is saved.
        if (companyId != _companyId || !CompanyDesignCatalog.CanSelect(themeId, companyId, _designAccess)) return false;
        themeId = SyvaniaThemeCatalog.ResolveThemeIdOrDefault(themeId);
        if (!Apply(new ThemeSelection(themeId, IsCompanyEnforced: true)))
        {
            return false;
        }

        ThemePreferences.SetCompanyTheme(companyId, themeId);
        return true;
    }

    /// <summary>
    /// Applies the theme without saving anything and always as non-enforced. The &amp;&amp; chain
    /// stops before Apply if either the company or the theme is rejected.
    /// </summary>
    public static bool TryPreviewTheme(Guid companyId, string? themeId)
    {
        return companyId == _companyId
            && CompanyDesignCatalog.CanSelect(themeId, companyId, _designAccess)
            && Apply(new ThemeSelection(SyvaniaThemeCatalog.ResolveThemeIdOrDefault(themeId), false));
    }

    /// <summary>
    /// Clears the override first, so the re-resolve that follows falls back to the saved global
    /// UserThemeId and applies it.
    /// </summary>
    public static void RemoveCompanyTheme(Guid companyId)
    {
        ThemePreferences.ClearCompanyTheme(companyId);
        ApplyForCompany(companyId);
    }

    /// <summary>
    /// Checks the filtered Themes list, so an id that is in the catalog but not selectable for the
    /// current company returns false.
    /// </summary>
    public static bool IsKnownTheme(string? themeId)
    {
        return Themes.Any(theme => string.Equals(theme.Id, themeId, StringComparison.OrdinalIgnoreCase));
    }

    private static bool Apply(ThemeSelection selection)
    {
        // Off the UI thread, the call is re-entered synchronously through Dispatcher.Invoke and
        // its result is passed back. With no Application, this test is not false, so control
        // continues and ApplyThemeDictionary returns false.
        if (Application.Current?.Dispatcher.CheckAccess() == false)
        {
            return Application.Current?.Dispatcher.Invoke(() => Apply(selection)) == true;
        }

        if (!ApplyThemeDictionary(selection.ThemeId))
        {
            return false;
        }

        // The active selection changes only after the dictionary swap succeeds, so a failed load
        // leaves the previous theme and selection in place.
        _activeSelection = selection;
        ApplyToOpenWindows();
        ApplicationDiagnostics.Log($"Theme applied: {selection.ThemeId}");
        return true;
    }

    private static bool ApplyThemeDictionary(string? themeId)
    {
        if (Application.Current is null)
        {
            return false;
        }

        // An unknown id still loads the first catalog entry rather than failing.
        if (!SyvaniaThemeCatalog.TryGetTheme(themeId, out var theme))
        {
            theme = SyvaniaThemeCatalog.Themes[0];
        }

        try
        {
            // The pack URI is built from this assembly's name plus the catalog's relative path. A
            // failure while loading is logged below and reported as false.
            var dictionary = new ResourceDictionary
            {
                Source = new Uri(
                    $"pack://application:,,,/{typeof(ThemeManager).Assembly.GetName().Name};component/{theme.ResourceDictionaryPath}",
                    UriKind.Absolute)
            };

            var merged = Application.Current.Resources.MergedDictionaries;
            // Earlier theme dictionaries are recognized by a "ThemeId" key and captured before the
            // insert, so the new dictionary is not removed along with them. Inserting before
            // removing keeps theme resources merged throughout the swap.
            var previous = merged.Where(dictionary => dictionary.Contains("ThemeId")).ToArray();

            merged.Insert(0, dictionary);
            foreach (var oldDictionary in previous)
            {
                merged.Remove(oldDictionary);
            }

            return true;
        }
        catch (Exception ex)
        {
            ApplicationDiagnostics.LogException($"Theme load failed: {themeId}", ex);
            return false;
        }
    }

    private static void ApplyToOpenWindows()
    {
        if (Application.Current is null)
        {
            return;
        }

        // Iterates a snapshot of the window list and skips windows that have not loaded yet.
        foreach (var window in Application.Current.Windows.Cast<Window>().ToArray())
        {
            if (window is not null && window.IsLoaded)
            {
                UiTheme.Apply(window);
            }
        }
    }

    /// <summary>
    /// Holds the state before any Apply: the default theme, not enforced.
    /// </summary>
    private static ThemeSelection _activeSelection = new(
    ThemeId: SyvaniaThemeCatalog.DefaultThemeId,
    IsCompanyEnforced: false);
}

/// <summary>
/// Every setter loads the whole file, changes one value and saves it back. Errors are swallowed on
/// both sides, so a missing or unreadable file reads as an empty document, and the next save
/// replaces it with one holding only the new value.
/// </summary>
public static class ThemePreferences
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static ThemePreferenceDocument Load()
    {
        try
        {
            if (!File.Exists(ApplicationPaths.ThemePreferencePath))
            {
                return new ThemePreferenceDocument();
            }

            return JsonSerializer.Deserialize<ThemePreferenceDocument>(
                File.ReadAllText(ApplicationPaths.ThemePreferencePath),
                JsonOptions) ?? new ThemePreferenceDocument();
        }
        catch
        {
            // ignored
            return new ThemePreferenceDocument();
        }
    }

    public static void Save(ThemePreferenceDocument document)
    {
        try
        {
            // Creates the parent folder on the first save; an empty directory name, as with a bare
            // file name, skips that step.
            var directory = Path.GetDirectoryName(ApplicationPaths.ThemePreferencePath) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(document, JsonOptions);
            File.WriteAllText(ApplicationPaths.ThemePreferencePath, json);
        }
        catch
        {
            // ignored
        }
    }

    public static string? TryGetUserTheme()
    {
        return Load().UserThemeId;
    }

    public static void SetUserTheme(string themeId)
    {
        var document = Load();
        document.UserThemeId = themeId;
        Save(document);
    }

    public static string? TryGetUserTheme(Guid userId)
    {
        var document = Load();
        // Checks the per-user entry first, then the global UserThemeId, and returns null when
        // neither exists.
        return document.UserThemeOverrides.TryGetValue(userId.ToString("N"), out var userTheme) ? userTheme : document.UserThemeId;
    }

    public static void SetUserTheme(Guid userId, string themeId)
    {
        var document = Load();
        document.UserThemeOverrides[userId.ToString("N")] = themeId;
        Save(document);
    }

    /// <summary>
    /// Applies the server-stored theme selection to this PC's preferences: stores the user's
    /// preferred theme and sets the company override, or clears it when none is given.
    /// </summary>
    public static void ApplyServerSelection(
        Guid userId,
        Guid companyId,
        string preferredThemeId,
        string? companyThemeId)
    {
        var document = Load();
        document.UserThemeOverrides[userId.ToString("N")] = preferredThemeId;

        // Null or whitespace removes the company override, so resolution falls back to the user's
        // theme. The global UserThemeId is not changed here.
        if (string.IsNullOrWhiteSpace(companyThemeId))
        {
            document.CompanyThemeOverrides.Remove(companyId.ToString("N"));
        }
        else
        {
            document.CompanyThemeOverrides[companyId.ToString("N")] = companyThemeId;
        }

        Save(document);
    }

    public static string? TryGetCompanyTheme(Guid companyId)
    {
        var document = Load();
        return document.CompanyThemeOverrides.TryGetValue(companyId.ToString("N"), out var companyTheme)
            ? companyTheme
            : null;
    }

    public static void SetCompanyTheme(Guid companyId, string themeId)
    {
        var document = Load();
        document.CompanyThemeOverrides[companyId.ToString("N")] = themeId;
        Save(document);
    }

    public static void ClearCompanyTheme(Guid companyId)
    {
        var document = Load();
        document.CompanyThemeOverrides.Remove(companyId.ToString("N"));
        Save(document);
    }
}

public sealed record ThemeSelection(
    string ThemeId, bool IsCompanyEnforced);

public static class UiTheme
{
    public static void Apply(Window? window)
    {
        if (window is null)
        {
            return;
        }

        // These are resource references rather than fixed values, so the brushes follow later
        // dictionary swaps. LoginWindow keeps its own background and only gets the foreground.
        if (window is not LoginWindow)
        {
            window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AppBackgroundBrush");
        }

        window.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "PrimaryTextBrush");
    }
}
