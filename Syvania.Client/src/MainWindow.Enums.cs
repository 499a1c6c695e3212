/*
 * Adds two private enums to the main window's partial class, so only code inside that class can
 * use them.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Syvania.Core.Communication;
using Syvania.Core.Entities;
using Syvania.Core.Import;
using Syvania.Data;

namespace Syvania.Client;

public partial class MainWindow : Window
{
    private enum CatalogSynchronizationPendingArea
    {
        /// <summary>
        /// None is the first member, so it has the value zero and is this enum's default value.
        /// </summary>
        None,
        General,
        ServerConnection,
        Catalog,
        Licenses,
        Media,
        Reservations,
        Customers,
        PrivateInventory,
        Ownership
    }

    private enum HeaderBadgeTone
    {
        /// <summary>
        /// Neutral is the first member, so it is the default value.
        /// </summary>
        Neutral,
        Info,
        Success,
        Warning,
        Error
    }
}
