using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;

namespace Syvania.Client;

/// <summary>
/// Picks the company and the role a platform administrator works in. Only active customer
/// companies are offered, and only roles that fit the company and that the signed-in
/// administrator may take; the server checks the licence and access again when the workspace
/// opens.
/// </summary>
public sealed class RoleWorkspaceWindow : Window
{
    private sealed record RoleOption(UserRole Role, string Label);

    private readonly ComboBox _companies = new() { DisplayMemberPath = nameof(Company.Name), MinHeight = 34 };
    private readonly ComboBox _roles = new() { DisplayMemberPath = nameof(RoleOption.Label), MinHeight = 34 };
    private readonly Button _enter;

    public Company? SelectedCompany { get; private set; }
    public UserRole? SelectedRole { get; private set; }

    public RoleWorkspaceWindow(List<Company> companies)
    {
        Title = RoleWorkspaceText.Get("title");
        CrmUi.Style(this);
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(CrmUi.Text(Title, 20));
        panel.Children.Add(CrmUi.Text(RoleWorkspaceText.Get("notice")));
        panel.Children.Add(CrmUi.Text(UiTranslator.Text("Unternehmen")));
        panel.Children.Add(_companies);
        panel.Children.Add(CrmUi.Text(UiTranslator.Text("Rolle")));
        panel.Children.Add(_roles);

        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        _enter = new Button { Content = RoleWorkspaceText.Get("enter"), IsDefault = true, MinHeight = 36, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };
        _enter.Click += (_, _) => Enter();
        var cancel = new Button { Content = UiTranslator.Text("Abbrechen"), IsCancel = true, MinHeight = 36, Padding = new Thickness(14, 5, 14, 5) };
        actions.Children.Add(_enter);
        actions.Children.Add(cancel);
        panel.Children.Add(actions);
        Content = panel;

        // The platform operator itself is no company role: working there would only repeat
        // platform privileges, which the role workspace never adds.
        _companies.ItemsSource = companies
            .Where(company => company.IsActive && company.Type != CompanyType.PlatformOperator)
            .OrderBy(company => company.Name)
            .ToList();
        _companies.SelectionChanged += (_, _) => FillRoles();
        _roles.SelectionChanged += (_, _) => _enter.IsEnabled = _roles.SelectedItem is RoleOption;
        _companies.SelectedIndex = _companies.Items.Count > 0 ? 0 : -1;
        FillRoles();
    }

    private void FillRoles()
    {
        // Roles come from the enum in its declared order and are narrowed by the same two
        // policies the server applies: the role must belong to the company type, and the actor
        // may take it (a SuperAdministrator role only for a SuperAdministrator).
        _roles.ItemsSource = _companies.SelectedItem is Company company
            ? Enum.GetValues<UserRole>()
                .Where(role => CompanyRolePolicy.IsValidRole(company.Type, role)
                    && PlatformWorkspacePolicy.MayPreviewRole(AppSession.Role, role))
                .Select(role => new RoleOption(role, UsersWindow.RoleText(role)))
                .ToArray()
            : Array.Empty<RoleOption>();
        _roles.SelectedIndex = _roles.Items.Count > 0 ? 0 : -1;
        _enter.IsEnabled = _roles.SelectedItem is RoleOption;
    }

    private void Enter()
    {
        if (_companies.SelectedItem is not Company company || _roles.SelectedItem is not RoleOption role) return;
        SelectedCompany = company;
        SelectedRole = role.Role;
        DialogResult = true;
    }
}
