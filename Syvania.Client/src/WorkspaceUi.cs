/*
 * Helpers shared by the workspace windows: they build buttons, read-only single-selection grids
 * and bound text columns, give windows a common size and theme, guard a window against session
 * changes, and turn inventory units into localized text. Setup and Guard are applied to a window
 * before it is shown. Guard relies on that window's Loaded and Closed events to start and stop its
 * timer. Details reads a unit and its payment plans through reflection and passes each property
 * value to Format.
 */
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Syvania.Core.Synchronization;
using Syvania.Core.Services;

namespace Syvania.Client;

internal static class WorkspaceUi
{
    public static Button Button(string text, Action action)
    {
        var b = new Button { Content = text, Margin = new(0, 0, 8, 8), Padding = new(12, 7, 12, 7) };
        // An async lambda passed as this Action runs fire-and-forget; the click handler returns at
        // its first await.
        b.Click += (_, _) => action();
        return b;
    }

    public static DataGrid Grid() => new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        SelectionMode = DataGridSelectionMode.Single
    };

    public static void Column(DataGrid grid, string title, string path, double width = 160) =>
        grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(path), Width = width });

    public static void Setup(Window w, string title, string language)
    {
        w.Title = title;
        // Caps at 1280 but keeps a 40-pixel margin on small screens; a 1000-wide work area gives
        // 960.
        w.Width = Math.Min(1280, SystemParameters.WorkArea.Width - 40);
        w.Height = Math.Min(800, SystemParameters.WorkArea.Height - 40);
        w.MinWidth = 580;
        w.MinHeight = 400;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.FlowDirection = language.StartsWith("ar") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Resource references, not fixed brushes, so the window follows a theme change made while
        // it is open.
        w.SetResourceReference(Control.BackgroundProperty, "AppBackgroundBrush");
        w.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
    }

    public static void Guard(Window window, Guid actor, Action clear)
    {
        // Polls once a second, so clear runs on every tick while access stays lost and must be
        // safe to repeat.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => { if (!AppSession.HasCurrentAccess || AppSession.UserId != actor) clear(); };
        window.Loaded += (_, _) => timer.Start();
        window.Closed += (_, _) => timer.Stop();
    }

    public static string Format(object? value, string language) => value switch
    {
        null => "—",
        DateTime date => date.ToShortDateString(),
        decimal amount => amount.ToString("N2"),
        bool flag => flag ? "✓" : "—",
        Enum e => PrivateInventoryFieldText.Get($"{e.GetType().Name}.{e}", language),
        _ => value.ToString() ?? ""
    };

    public static string Details(PrivateUnitData unit, string language)
    {
        // Id is never shown, and PaymentPlans is left out here because each plan is listed below
        // with its own heading.
        var parts = typeof(PrivateUnitData).GetProperties().Where(p => p.Name is not ("Id" or "PaymentPlans"))
            .Select(p => PrivateInventoryFieldText.Get(p.Name, language) + ": " + Format(p.GetValue(unit), language)).ToList();
        var i = 0;
        foreach (var plan in unit.PaymentPlans)
        {
            // Pre-increment numbers plans from 1; the leading newline plus the join separator puts
            // a blank line before each plan heading.
            parts.Add("\n" + PrivateInventoryFieldText.Get("PaymentPlans", language) + " " + ++i);
            parts.AddRange(typeof(PrivatePlanData).GetProperties().Where(p => p.Name != "Id")
                .Select(p => PrivateInventoryFieldText.Get(p.Name, language) + ": " + Format(p.GetValue(plan), language)));
        }
        return string.Join("\n", parts);
    }
}
