/*
 * Handles three jobs for the main window: sorting changed entities into catalog-sync,
 * private-inventory or local-only groups; a delayed automatic catalog sync; and the language,
 * theme and view-mode pickers. Theme changes run through a guarded flow: RefreshThemeComboItems
 * rebuilds the list and selects the active theme, RefreshThemeComboState sets the checkbox,
 * enabled state and tooltip, and ThemeComboBox_SelectionChanged applies a choice through the
 * server and ThemeManager. The flags _themeSelectionInitialized and _themeChangeInProgress are
 * shared by these methods so that programmatic selection changes and re-entrant events are
 * ignored.
 */
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Microsoft.Win32;
using Syvania.Client.Infrastructure;
using Syvania.Data.Persistence;
using System.Windows;
using Syvania.Core.Common;
using Syvania.Core.Synchronization;
using System.Windows.Threading;
using Syvania.Core.Enums;
using System.Net.Mail;
using System.Net.Http;
using System.Linq;
using Syvania.Core.Import;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using Microsoft.Win32;
using System;
using Syvania.Shared;
using System.Threading.Tasks;
using System.Threading;
using Syvania.Client.Security;
using System.Security.Cryptography;

namespace Syvania.Client;

public partial class MainWindow
{
    private async Task RunScheduledAutomaticSynchronizationAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Waits 750 ms before syncing. If the token is cancelled during the wait, Task.Delay
            // throws OperationCanceledException, which the empty catch absorbs, so a cancelled
            // schedule ends quietly instead of faulting.
            await Task.Delay(750, cancellationToken);
            // Cancellation can also land just after the delay completes. This second check keeps a
            // late cancel from starting the sync.
            if (!cancellationToken.IsCancellationRequested)
            {
                await TryAutomaticCatalogSynchronizationAsync(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static bool IsCatalogSynchronizationEntity(object entity)
    {
        // Six entity types count as catalog data. IsLocalOnlyBusinessEntity reuses this list, so
        // adding a type here also removes it from the local-only set.
        return entity is RealEstateProject
            or PropertyUnit
            or PropertyPaymentPlan
            or ProjectBrokerAccess
            or PropertyFile
            or ProjectMediaFile;
    }

    private bool IsPrivateInventoryChange(object entity)
    {
        // Finds the owning project for each entity type. A payment plan uses its loaded
        // PropertyUnit navigation if present, and otherwise queries the unit's project id without
        // tracking. PropertyFile and ProjectBrokerAccess fall to the default arm and give null.
        Guid? projectId = entity switch
        {
            RealEstateProject realEstateProject => realEstateProject.Id,
            PropertyUnit propertyUnit => propertyUnit.RealEstateProjectId,
            PropertyPaymentPlan paymentPlan => paymentPlan.PropertyUnit?.RealEstateProjectId
                ?? _database.PropertyUnits
                    .AsNoTracking()
                    .Where(unit => unit.Id == paymentPlan.PropertyUnitId)
                    .Select(unit => (Guid?)unit.RealEstateProjectId)
                    .FirstOrDefault(),
            ProjectMediaFile mediaFile => mediaFile.RealEstateProjectId,
            _ => null
        };

        // No project id, either from an unmatched type or a payment plan whose unit is not found,
        // means the change is not private inventory.
        if (!projectId.HasValue)
        {
            return false;
        }

        // Looks the project up in three places, in order. First the entity itself if it is a
        // project. Next the context's Local set, which also holds added but unsaved projects. Last
        // the database without tracking.
        var project = entity as RealEstateProject
            ?? _database.RealEstateProjects.Local.FirstOrDefault(p => p.Id == projectId)
            ?? _database.RealEstateProjects.AsNoTracking().FirstOrDefault(p => p.Id == projectId);

        // Returns false when the project cannot be found at all. Otherwise
        // PrivateInventoryRules.Managed decides, given the project and the session's company id.
        return project is not null
            && PrivateInventoryRules.Managed(project, Syvania.Client.Security.AppSession.CompanyId);
    }

    private static bool IsLocalOnlyBusinessEntity(object entity)
    {
        // This is a blacklist. Any entity type not named here and not a catalog type counts as
        // local-only. For example, a CustomerProfile or a PropertyUnit gives false, and a type
        // missing from both lists gives true.
        return entity is not AuditLogEntry
            && entity is not CustomerProfile
            && entity is not CustomerSyncState
            && entity is not PrivateInventorySyncState
            && entity is not CurrencyExchangeRate
            && entity is not LocalizedTextTranslation
            && entity is not ReservationDecisionNotification
            && !IsCatalogSynchronizationEntity(entity);
    }

    private void InitializeThemeSelection()
    {
        // While the flag is false, the selection changes caused by rebuilding the list are ignored
        // by ThemeComboBox_SelectionChanged, so building the list never applies a theme.
        _themeSelectionInitialized = false;
        RefreshThemeComboItems();
        _themeSelectionInitialized = true;
    }

    private async void LanguageComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // _languageInitialized blocks the events raised while the language list is first filled.
        // The type pattern also drops a null or foreign selection.
        if (!_languageInitialized ||
            LanguageComboBox.SelectedItem is not LanguageOption selectedLanguage)
        {
            return;
        }

        // The preference is saved first. The view-mode labels are rebuilt in the new language
        // before the dashboard reloads.
        ApplyLanguage(selectedLanguage.Code, selectedLanguage.IsRightToLeft, persistPreference: true);
        UpdateViewModeLabels();
        await RefreshDashboardAsync();
    }

    private async void ThemeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores events raised while the list is rebuilt or while a change is already running.
        // Without the second check, the RefreshThemeComboItems call in finally, or the Click
        // handler, could start a second concurrent change.
        if (!_themeSelectionInitialized ||
            _themeChangeInProgress ||
            ThemeComboBox.SelectedItem is not ThemeComboItem selectedTheme)
        {
            return;
        }

        // A user who cannot manage a locked company theme only gets the combo reset, through
        // RefreshThemeComboItems, to the theme that is still active.
        if (!IsCompanyDesignPreview &&
            ThemeManager.IsCompanyThemeLocked &&
            !CanManageCompanyTheme())
        {
            RefreshThemeComboItems();
            return;
        }

        // Both flags are set before the await. Selection events raised meanwhile are then dropped
        // until the finally block rebuilds the list and turns them back on.
        _themeChangeInProgress = true;
        _themeSelectionInitialized = false;
        ThemeComboBox.IsDropDownOpen = false;
        try
        {
            // Let the ComboBox close completely before the new theme is applied.
            await Dispatcher.InvokeAsync(
                static () => { },
                System.Windows.Threading.DispatcherPriority.ContextIdle);

            // Read after the dispatcher yield, so it reflects the checkbox state at the moment the
            // theme is applied.
            var managesCompanyTheme = CanManageCompanyTheme()
                && CompanyThemeEnforcementCheckBox.IsChecked == true;
            // Preview mode only tries the theme for the current company and stores the preview
            // ids. It makes no server call and saves no preference.
            if (IsCompanyDesignPreview)
            {
                if (!ThemeManager.TryPreviewTheme(_currentCompanyId, selectedTheme.ThemeId))
                {
                    throw new InvalidOperationException("Design preview is not authorized.");
                }

                _testPreviewThemeId = selectedTheme.ThemeId;
                _testPreviewCompanyId = _currentCompanyId;
            }
            else if (selectedTheme.ThemeId == UserThemeChoiceId)
            {
                // For the no-company-default entry, an authenticated session asks the server to
                // drop the preferred theme, then stores whatever preference the server returns.
                // Offline, only the local company theme is cleared.
                if (Syvania.Client.Security.AppSession.IsServerAuthenticated)
                {
                    var serverResult = await _serverClient.UpdateThemePreferenceAsync(
                        preferredThemeId: null,
                        useCompanyTheme: true,
                        companyId: _currentCompanyId,
                        activeRole: _currentRole);
                    if (!serverResult.IsSuccessful || serverResult.Preference is null)
                    {
                        // A failed server result is turned into an exception, so the shared catch
                        // logs it and shows the warning. No local theme change happens in that
                        // case.
                        throw new InvalidOperationException(serverResult.Detail);
                    }

                    // The user id is passed only when the company shown is the session's own
                    // company. For another company, Guid.Empty is passed, so no user preference is
                    // tied to it.
                    Syvania.Client.Infrastructure.ThemePreferences.ApplyServerSelection(
                        _currentCompanyId == Syvania.Client.Security.AppSession.CompanyId ? Syvania.Client.Security.AppSession.UserId : Guid.Empty,
                        _currentCompanyId,
                        serverResult.Preference.PreferredThemeId,
                        serverResult.Preference.CompanyThemeId);
                }
                else
                {
                    Syvania.Client.Infrastructure.ThemePreferences.ClearCompanyTheme(_currentCompanyId);
                }

                Syvania.Client.Infrastructure.ThemeManager.ApplyForAccount(
                    _currentCompanyId == Syvania.Client.Security.AppSession.CompanyId ? Syvania.Client.Security.AppSession.UserId : Guid.Empty,
                    _currentCompanyId);
            }
            else
            {
                if (Syvania.Client.Security.AppSession.IsServerAuthenticated)
                {
                    // The company flag sent to the server matches the one used for the local apply
                    // below: true only for a manager with the checkbox ticked.
                    var serverResult = await _serverClient.UpdateThemePreferenceAsync(
                        selectedTheme.ThemeId,
                        companyId: _currentCompanyId,
                        useCompanyTheme: managesCompanyTheme,
                        activeRole: _currentRole);
                    if (!serverResult.IsSuccessful || serverResult.Preference is null)
                    {
                        throw new InvalidOperationException(serverResult.Detail);
                    }

                    Syvania.Client.Infrastructure.ThemePreferences.ApplyServerSelection(
                        _currentCompanyId == Syvania.Client.Security.AppSession.CompanyId ? Syvania.Client.Security.AppSession.UserId : Guid.Empty,
                        _currentCompanyId,
                        serverResult.Preference.PreferredThemeId,
                        serverResult.Preference.CompanyThemeId);
                }

                // A manager with the checkbox ticked applies the theme as the company theme.
                // Everyone else applies it as a personal theme for the session user.
                var applied = managesCompanyTheme
                    ? Syvania.Client.Infrastructure.ThemeManager.TryApplyCompanyTheme(_currentCompanyId, selectedTheme.ThemeId)
                    : Syvania.Client.Infrastructure.ThemeManager.TryApplyUserTheme(Syvania.Client.Security.AppSession.UserId, selectedTheme.ThemeId);

                // A false result is not an exception. The user sees the warning and the previous
                // theme stays active.
                if (!applied)
                {
                    System.Windows.MessageBox.Show(
                        "Das ausgewählte Design konnte nicht geladen werden. Das bisherige Design bleibt aktiv.",
                        "Designwechsel",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception exception)
        {
            Syvania.Client.Infrastructure.ApplicationDiagnostics.LogException("Theme selection failed", exception);
            System.Windows.MessageBox.Show(
                "Das ausgewählte Design konnte nicht geladen werden. Das bisherige Design bleibt aktiv.",
                "Designwechsel",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Rebuilding the list selects whatever theme is really active now and sets
            // _themeSelectionInitialized back to true. After a failure, the combo therefore shows
            // the old theme again, not the rejected choice.
            RefreshThemeComboItems();
            _themeChangeInProgress = false;
        }
    }

    private void RefreshThemeComboItems()
    {
        _themeSelectionInitialized = false;
        // Each definition from ThemeManager.Themes becomes one item, labelled in the current
        // language.
        var themes = ThemeManager.Themes
            .Select(theme => new ThemeComboItem(theme.Id, GetThemeDisplayName(theme, _languageCode)))
            .ToList();

        // The extra no-company-default entry is offered only to theme managers outside preview
        // mode.
        if (CanManageCompanyTheme() && !IsCompanyDesignPreview)
        {
            themes.Add(new ThemeComboItem(
                UserThemeChoiceId,
                UserThemeChoiceText()));
        }

        ThemeComboBox.ItemsSource = themes;
        // Selects the active theme's item, or falls back to the first item if no item matches. An
        // empty list gives a null selection.
        ThemeComboBox.SelectedItem =
            themes.Cast<ThemeComboItem>()
                .FirstOrDefault(item => item.ThemeId == ThemeManager.ActiveThemeId)
            ?? themes.Cast<ThemeComboItem>().FirstOrDefault();
        _themeSelectionInitialized = true;
        RefreshThemeComboState();
    }

    private void RefreshThemeComboState()
    {
        // The company-wide checkbox appears only for managers outside preview. Its checked state
        // always mirrors the current lock, so a ticked box means a company theme is in force.
        CompanyThemeEnforcementCheckBox.Visibility = CanManageCompanyTheme() && !IsCompanyDesignPreview
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        CompanyThemeEnforcementCheckBox.IsChecked = ThemeManager.IsCompanyThemeLocked;
        CompanyThemeEnforcementCheckBox.Content = _languageCode switch
        {
            "en" => "Set for everyone",
            "ar" or "ar-EG" => "تطبيق على كل الموظفين",
            "es" => "Aplicar a todos",
            "ru" => "Для всех сотрудников",
            _ => "Für alle festlegen"
        };
        // In preview the combo is always enabled and gets a preview tooltip. The early return
        // skips the lock rules below.
        if (IsCompanyDesignPreview)
        {
            ThemeComboBox.IsEnabled = true;
            ThemeComboBox.ToolTip = _languageCode switch
            {
                "en" => "Design preview only. The company's settings remain unchanged.",
                "ar" or "ar-EG" => "معاينة التصميم بس. إعدادات الشركة مش هتتغير.",
                _ => "Nur Designvorschau. Die Einstellungen der Firma bleiben unverändert."
            };
            return;
        }

        var locked = ThemeManager.IsCompanyThemeLocked;
        var canManage = CanManageCompanyTheme();
        // Enabled when no company lock exists or the user can manage it. Viewing another company
        // also disables it for non-managers. For example, locked plus non-manager gives disabled,
        // while unlocked plus non-manager on another company also gives disabled.
        ThemeComboBox.IsEnabled = !locked || canManage;
        if (_currentCompanyId != Syvania.Client.Security.AppSession.CompanyId && !canManage)
        {
            ThemeComboBox.IsEnabled = false;
        }
        // Four tooltip cases come from the lock state and the manager role, from fixed by the
        // company through to purely personal. Language codes not listed fall back to German.
        if (locked && !canManage)
        {
            ThemeComboBox.ToolTip = _languageCode switch
            {
                "en" => "This theme is fixed by company administration and cannot be changed.",
                "es" => "Este tema ha sido fijado por la administración de la empresa y no se puede cambiar.",
                "ru" => "Эта тема закреплена администратором компании и не может быть изменена.",
                "ar" => "هذا النمط محدد من إدارة الشركة ولا يمكن تغييره.",
                "ar-EG" => "النمط ثابت من إدارة الشركة ولا يمكن تغييره.",
                _ => "Dieses Theme ist durch die Unternehmensvorgabe festgelegt und nicht änderbar."
            };
        }
        else if (locked && canManage)
        {
            ThemeComboBox.ToolTip = _languageCode switch
            {
                "en" => "Theme changes apply company-wide and are saved.",
                "es" => "Los cambios de tema se aplican a toda la empresa y se guardan.",
                "ru" => "Изменения темы применяются ко всей компании и сохраняются.",
                "ar" => "تغييرات النمط تنطبق على الشركة بأكملها ويتم حفظها.",
                "ar-EG" => "تغييرات النمط بتكون على مستوى الشركة وبتتسجل.",
                _ => "Themeänderungen gelten für das komplette Unternehmen und werden gespeichert."
            };
        }
        else if (canManage)
        {
            ThemeComboBox.ToolTip = _languageCode switch
            {
                "en" => "Your personal choice. Enable 'Set for everyone' only to enforce a company-wide design.",
                "es" => "Elección personal. Active 'Aplicar a todos' para imponer el diseño a toda la empresa.",
                "ru" => "Личный выбор. Включите 'Для всех сотрудников', чтобы закрепить дизайн компании.",
                "ar" or "ar-EG" => "ده اختيارك الشخصي. فعّل تطبيق على كل الموظفين لو عايز تلزم الشركة بنفس التصميم.",
                _ => "Deine persönliche Auswahl. Erst ‚Für alle festlegen‘ macht daraus eine verbindliche Firmenvorgabe."
            };
        }
        else
        {
            ThemeComboBox.ToolTip = _languageCode switch
            {
                "en" => "Theme is stored as your personal preference.",
                "es" => "El tema se guarda como preferencia personal.",
                "ru" => "Тема сохраняется как личная настройка.",
                "ar" => "يتم حفظ النمط كتفضيل شخصي.",
                "ar-EG" => "النمط بيتحفظ كاختيار شخصي.",
                _ => "Theme als persönliche Einstellung gespeichert."
            };
        }
    }

    private void CompanyThemeEnforcement_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        // Uses the same guards as the selection handler, plus a role check and a preview check, so
        // only a manager outside preview can change enforcement.
        if (!_themeSelectionInitialized ||
            _themeChangeInProgress ||
            !CanManageCompanyTheme() ||
            IsCompanyDesignPreview)
        {
            return;
        }

        // Unticking selects the no-company-default entry. WPF raises SelectionChanged only if that
        // item differs from the current selection, and the handler then takes its
        // no-company-default branch.
        if (CompanyThemeEnforcementCheckBox.IsChecked != true)
        {
            ThemeComboBox.SelectedItem = ThemeComboBox.Items.Cast<ThemeComboItem>()
                .FirstOrDefault(item => item.ThemeId == UserThemeChoiceId);
            return;
        }

        // Ticking calls the handler directly with empty change arguments. The handler then
        // re-applies the currently selected theme, this time as the company theme, because it
        // reads the checkbox state afresh.
        ThemeComboBox_SelectionChanged(ThemeComboBox, new System.Windows.Controls.SelectionChangedEventArgs(
            System.Windows.Controls.ComboBox.SelectionChangedEvent,
            Array.Empty<object>(),
            Array.Empty<object>()));
    }

    private static string GetThemeDisplayName(SyvaniaThemeDefinition theme, string languageCode)
    {
        // Arm order matters. The two branded ids are named the same in every language. Any other
        // unsupported language code returns the raw id before the per-language arms are reached.
        // For example, ("NordicSlate", "fr") gives "NordicSlate", while ("NordicSlate", "es")
        // falls to the unguarded arm and gives "Nordic Slate".
        var isSupportedLanguage = languageCode is "de" or "en" or "es" or "ru" or "ar" or "ar-EG";
        return theme.Id switch
        {
            "SelsavikSignature" => "Selsavik Property · Trust First",
            "EltaFenSignature" => "Harbor Crest Estates · Signature",
            _ when !isSupportedLanguage => theme.Id,
            "SyvaniaClassic" when languageCode == "en" => "Syvania Classic",
            "SyvaniaClassic" when languageCode == "ru" => "Syvania Классика",
            "SyvaniaClassic" when languageCode is "ar" or "ar-EG" => "فيلتراس كلاسيك",
            "SyvaniaClassic" => "Syvania Classic",
            "ExecutiveMidnight" when languageCode == "ru" => "Тёмная Вечер",
            "ExecutiveMidnight" when languageCode is "ar" or "ar-EG" => "المنتصف التنفيذي",
            "ExecutiveMidnight" => "Executive Midnight",
            "PearlAndSand" when languageCode == "ru" => "Перл и Песок",
            "PearlAndSand" when languageCode is "ar" or "ar-EG" => "لؤلؤ ورمل",
            "PearlAndSand" => "Pearl & Sand",
            "NordicSlate" when languageCode == "ru" => "Северный Слейт",
            "NordicSlate" when languageCode is "ar" or "ar-EG" => "السفلي النوردي",
            "NordicSlate" => "Nordic Slate",
            "MediterraneanAzure" when languageCode == "ru" => "Средиземноморская лазурь",
            "MediterraneanAzure" when languageCode is "ar" or "ar-EG" => "الأزرق المتوسطي",
            "MediterraneanAzure" => "Mediterranean Azure",
            "EmeraldLedger" when languageCode == "ru" => "Изумрудный реестр",
            "EmeraldLedger" when languageCode is "ar" or "ar-EG" => "سجل زمردي",
            "EmeraldLedger" => "Emerald Ledger",
            "GraphiteMonochrome" when languageCode == "ru" => "Графитово-монохром",
            "GraphiteMonochrome" when languageCode is "ar" or "ar-EG" => "رمادي جرافيت",
            "GraphiteMonochrome" => "Graphite Monochrome",
            "DesertGold" when languageCode == "ru" => "Пустынное золото",
            "DesertGold" when languageCode is "ar" or "ar-EG" => "ذهب الصحراء",
            "DesertGold" => "Desert Gold",
            "GlassHorizon" when languageCode == "ru" => "Стеклянный Горизонт",
            "GlassHorizon" when languageCode is "ar" or "ar-EG" => "أفق زجاجي",
            "GlassHorizon" => "Glass Horizon",
            "NeonMirage" when languageCode == "ru" => "Неоновая мираж",
            "NeonMirage" when languageCode is "ar" or "ar-EG" => "وهم نيون",
            "NeonMirage" => "Neon Mirage",
            _ => theme.Id
        };
    }

    private string UserThemeChoiceText()
    {
        // Label for the extra UserThemeChoiceId entry that RefreshThemeComboItems adds for
        // managers.
        return _languageCode switch
        {
            "en" => "No company default – users choose",
            "es" => "Sin diseño de empresa – los usuarios eligen",
            "ru" => "Без темы компании — выбирают пользователи",
            "ar" or "ar-EG" => "بدون تصميم إلزامي للشركة – يختار المستخدمون",
            _ => "Keine Firmenvorgabe – Benutzer wählen"
        };
    }

    /// <summary>
    /// The brokerage and developer administrators are included, so they can also enforce a company-wide theme.
    /// </summary>
    private bool CanManageCompanyTheme()
    {
        // Decided by _currentRole alone. The company being shown plays no part in this check.
        return _currentRole is UserRole.PlatformAdministrator
            or UserRole.SuperAdministrator
            or UserRole.BrokerageAdministrator
            or UserRole.DeveloperAdministrator;
    }

    private void UpdateViewModeLabels()
    {
        // A SelectedIndex of -1, meaning nothing selected, is clamped to 0, so the
        // platform-administrator entry is chosen.
        var selectedIndex = Math.Max(ViewModeComboBox.SelectedIndex, 0);
        // A new ItemsSource drops the current selection. The saved index is restored right after,
        // so a language change keeps the same view mode.
        ViewModeComboBox.ItemsSource = new[]
        {
            new ViewModeOption(
                _languageCode switch
                {
                    "en" => "Platform administrator",
                    "es" => "Administrador de la plataforma",
                    "ru" => "Администратор платформы",
                    "ar" or "ar-EG" => "مسؤول المنصة",
                    _ => "Plattform-Administrator"
                },
                CompanyType.PlatformOperator,
                UserRole.PlatformAdministrator),
            new ViewModeOption(
                _languageCode switch
                {
                    "en" => "Developer / Construction",
                    "es" => "Promotor / constructora",
                    "ru" => "Застройщик",
                    "ar" or "ar-EG" => "المطور / شركة البناء",
                    _ => "Bauträger / Baufirma"
                },
                CompanyType.Developer,
                UserRole.DeveloperAdministrator),
            new ViewModeOption(
                _languageCode switch
                {
                    "en" => "Broker / Agent",
                    "es" => "Agencia / agente",
                    "ru" => "Брокер / Агент",
                    "ar" or "ar-EG" => "وسيط / وكيل",
                    _ => "Makler / Agent"
                },
                CompanyType.Brokerage,
                UserRole.BrokerageAdministrator)
        };
        ViewModeComboBox.SelectedIndex = selectedIndex;
        // ConfigureTestRoles is called with the restored option, so the role setup follows the
        // label rebuild.
        if (ViewModeComboBox.SelectedItem is ViewModeOption option)
        {
            ConfigureTestRoles(option);
        }
    }
}
