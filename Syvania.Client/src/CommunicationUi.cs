/*
 * Shared helpers that build and size the communication windows' controls. Every visible label is
 * resolved through T against the main window's language code at the moment of the call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Syvania.Core.Communication;

namespace Syvania.Client;

internal static class CommunicationUi
{
    public static string T(string key) => CommunicationUiText.Get(key, MainWindow.CurrentLanguageCode);

    public static TextBlock Text(string value, double size = 14) => CrmUi.Text(value, size);

    public static Button Button(string key, RoutedEventHandler click)
    {
        Button button = new()
        {
            Content = T(key), MinHeight = 38, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 4, 8, 4)
        };
        button.Click += click;
        return button;
    }

    public static DataGrid Grid(params (string Header, string Binding)[] columns)
    {
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow, MinRowHeight = 38, MinColumnWidth = 100, Margin = new Thickness(0, 8, 0, 8) };
        // Resource references let the grid pick up later changes to these brush resources.
        grid.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "PrimaryTextBrush");
        grid.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "SurfaceBrush");
        // Each tuple's Header is a text key translated here, and Binding is a property path. All
        // columns share the width equally.
        foreach (var column in columns) grid.Columns.Add(new DataGridTextColumn { Header = T(column.Header), Binding = new Binding(column.Binding), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        return grid;
    }

    public static void Style(Window window, double width = 1100, double height = 760)
    {
        CrmUi.Style(window);
        // Uses the requested size unless the work area less 40 is smaller, and that bound never
        // drops below 440 by 400. A 1100 request on a 1000-wide work area gives 960, and MinWidth
        // then becomes 620.
        window.Width = Math.Min(width, Math.Max(440, SystemParameters.WorkArea.Width - 40));
        window.Height = Math.Min(height, Math.Max(400, SystemParameters.WorkArea.Height - 40));
        window.MinWidth = Math.Min(620, window.Width);
        window.MinHeight = Math.Min(460, window.Height);
    }

    public static string Date(DateTime value) => CrmUi.Date(value);
    /// <summary>
    /// A CommunicationException's message is looked up as a text key, and any other exception shows
    /// the connection text.
    /// </summary>
    public static string Error(Exception ex) => T(ex is CommunicationException error ? error.Message : "connection");
}
