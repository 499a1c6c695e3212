using Microsoft.Win32;
using UglyToad.PdfPig;
using Syvania.Core.Entities;
using Syvania.Client.Localization;
using ExcelDataReader;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;

namespace Syvania.Client;


public partial class PdfImportWindow : Window
{
#if false // SpreadsheetColumns is declared in full in PdfImportWindow.Matching.cs.
    private sealed partial record SpreadsheetColumns;
#endif

    /// <summary>
    /// Result of reading one PDF or spreadsheet. UnresolvedRows stays null unless a caller supplies
    /// it, and RepeatedRows defaults to zero, so a plain extraction reports no problem rows.
    /// </summary>
    private sealed record DocumentExtraction(
        string Text,
        List<DetectedPrice> Prices,
        string SourceLabel,
        string SuggestedProjectName,
        bool IsPaymentPlan,
        IReadOnlyList<string>? UnresolvedRows = null,
        int RepeatedRows = 0);

    /// <summary>
    /// Pairs a detected price with the unit number it will be imported under.
    /// </summary>
    private sealed record ImportRow(DetectedPrice Price, string UnitNumber);

    /// <summary>
    /// Chooses what happens when an imported unit matches an existing one.
    /// </summary>
    private enum ImportExistingMode
    {
        CreateNew,
        UpdateExisting,
        SkipExisting
    }
}
