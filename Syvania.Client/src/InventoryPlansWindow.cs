/*
 * Edits a list of inventory plans as text rows in a modal dialog. Each plan becomes an editable
 * PlanDraft shown in a DataGrid, and the footer buttons add, remove, apply or cancel. On apply,
 * every row is parsed and checked with InventoryPricingPolicy.ValidPlan. Only when all rows pass
 * are Result and DialogResult set, so callers should read Result after ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
namespace Syvania.Client;

internal sealed partial class InventoryPlansWindow : Window
{
    private sealed partial class PlanDraft
    {
        /// <summary>
        /// Starts from an existing plan's values, or blank for a new row when plan is null.
        /// </summary>
        public PlanDraft(InventoryPlan? plan)
        {
            if (plan is null) return;
            Down = plan.DownPaymentPercent.ToString(CultureInfo.CurrentCulture);
            // A missing discount is shown as an empty string, and Parse turns an empty or
            // whitespace value back into null.
            Discount = plan.DiscountPercent?.ToString(CultureInfo.CurrentCulture) ?? "";
            Months = plan.Months.ToString(CultureInfo.CurrentCulture);
            Interval = plan.IntervalMonths.ToString(CultureInfo.CurrentCulture);
        }
        public string Down { get; set; } = "";
        public string Discount { get; set; } = "";
        public string Months { get; set; } = "";
        public string Interval { get; set; } = "";
        /// <summary>
        /// Returns null if Down, Months or Interval fail to parse, or if Discount is not blank and
        /// also fails to parse. For example, Down "10", Months "12", Interval "1" and Discount ""
        /// give InventoryPlan(10, 12, 1, null).
        /// </summary>
        public InventoryPlan? Parse()
            => decimal.TryParse(Down, NumberStyles.Number, CultureInfo.CurrentCulture, out var d)
            && int.TryParse(Months, out var m) && int.TryParse(Interval, out var i)
            && (string.IsNullOrWhiteSpace(Discount) || decimal.TryParse(Discount, NumberStyles.Number, CultureInfo.CurrentCulture, out _))
                ? new InventoryPlan(d, m, i, string.IsNullOrWhiteSpace(Discount) ? null : decimal.Parse(Discount, NumberStyles.Number, CultureInfo.CurrentCulture))
                : null;
    }
    /// <summary>
    /// Stays null unless apply succeeds, so cancelling or closing the window leaves it null.
    /// </summary>
    public IReadOnlyList<InventoryPlan>? Result { get; private set; }
    public InventoryPlansWindow(IReadOnlyList<InventoryPlan> plans, string language)
    {
        string T(string key) => InventoryText.Get(key, language);
        Title = T("plans"); Width = 850; Height = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        // Language codes starting with "ar" mirror the whole layout.
        FlowDirection = language.StartsWith("ar") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The grid edits these drafts, so the passed-in plans are never modified.
        var rows = new ObservableCollection<PlanDraft>(plans.Select(p => new PlanDraft(p)));
        var panel = new DockPanel { Margin = new Thickness(18) }; Content = panel;
        var intro = new TextBlock { Text = T("replacePlans"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(intro, Dock.Top);
        panel.Children.Add(intro);
        var footer = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = rows, MinRowHeight = 44 };
        // The style builds on the application's TextBox style when one exists, so edit cells keep
        // the theme.
        var editStyle = new Style(typeof(TextBox), Application.Current?.TryFindResource(typeof(TextBox)) as Style);
        editStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6)));
        editStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        // PropertyChanged pushes each keystroke into the draft instead of waiting for focus to
        // leave the cell.
        foreach (var (header, path) in new[] { ("down", nameof(PlanDraft.Down)), ("discount", nameof(PlanDraft.Discount)), ("months", nameof(PlanDraft.Months)), ("interval", nameof(PlanDraft.Interval)) })
            grid.Columns.Add(new DataGridTextColumn { Header = T(header), Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, EditingElementStyle = editStyle, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Added last so the DockPanel fills the remaining space with the grid.
        panel.Children.Add(grid);
        void AddButton(string key, Action action)
        {
            var button = new Button { Content = T(key), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 0) };
            button.Click += (_, _) => action();
            footer.Children.Add(button);
        }
        // At most 20 rows are allowed, and extra clicks do nothing.
        AddButton("add", () => { if (rows.Count < 20) rows.Add(new PlanDraft(null)); });
        AddButton("remove", () => { if (grid.SelectedItem is PlanDraft row) rows.Remove(row); });
        AddButton("apply", () =>
        {
            // Commits the cell being edited and then its row, so typed text reaches the drafts
            // before parsing. If a commit fails, the dialog stays open.
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) return;
            var parsed = rows.Select(x => x.Parse()).ToArray();
            // One bad row blocks the whole result and keeps the dialog open.
            if (parsed.Any(x => x == null || !InventoryPricingPolicy.ValidPlan(x!))) { MessageBox.Show(this, T("inventory_invalid")); return; }
            Result = parsed.Select(x => x!).ToArray(); DialogResult = true;
        });
        AddButton("cancel", () => DialogResult = false);
    }
}
