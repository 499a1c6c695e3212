/*
 * Lets the user attach a floor-plan file to one property unit. On load it fetches the units the
 * user's role may see, runs local text recognition on the file, and scores each unit by whether
 * its unit number and building code appear in the recognized text. It then sorts the list by score
 * and preselects a single clear winner. A search box filters the list, and assigning copies the
 * file into a per-unit folder and records a PropertyFile row, ending the dialog with a true result
 * on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class FloorPlanAssignmentWindow : Window
{
	private readonly ImmobilienDbContext _database;
	private readonly Guid _companyId;
	private readonly UserRole _role;
	private readonly string _sourcePath;
	/// <summary>
	/// Full candidate list: recognition replaces it with a scored, reordered copy, while search
	/// only filters from it and never changes it.
	/// </summary>
	private List<UnitCandidate> _units = [];

	public FloorPlanAssignmentWindow(ImmobilienDbContext database, Guid companyId, UserRole role, string sourcePath)
	{
		_database = database;
		_companyId = companyId;
		_role = role;
		_sourcePath = sourcePath;
		InitializeComponent();
		FileNameText.Text = Path.GetFileName(sourcePath);
		Loaded += InitializeWindow;
	}

	/// <summary>
	/// Units must load before recognition because scoring reads _units; a failure in either step
	/// shows one error box and leaves the window open for manual use.
	/// </summary>
	private async void InitializeWindow(object sender, RoutedEventArgs e)
	{
		try
		{
			await LoadUnitsAsync();
			await RecognizeAndSuggestAsync();
		}
		catch (Exception exception)
		{
			MessageBox.Show(
				Syvania.Client.Localization.UiTranslator.Text("Die Zuordnung konnte nicht vorbereitet werden.") + "\n\n" + exception.Message,
				Syvania.Client.Localization.UiTranslator.Text("Bauplan zuordnen"),
				MessageBoxButton.OK,
				MessageBoxImage.Error);
		}
	}

	private async Task LoadUnitsAsync()
	{
		IQueryable<PropertyUnit> query = _database.PropertyUnits
			.AsNoTracking()
			.Include(unit => unit.RealEstateProject);
		// Only platform and super administrators see units of every company; other roles see only
		// units whose project belongs to their company.
		if (_role is not UserRole.PlatformAdministrator and not UserRole.SuperAdministrator)
		{
			query = query.Where(unit => unit.RealEstateProject!.OwnerCompanyId == _companyId);
		}

		// MatchScore starts at 0 for every unit and stays 0 unless recognition yields text.
		_units = await query
			.OrderBy(unit => unit.RealEstateProject!.Name)
			.ThenBy(unit => unit.UnitNumber)
			.Select(unit => new UnitCandidate(
				unit.Id,
				unit.RealEstateProject!.Name,
				unit.UnitNumber,
				unit.Building,
				unit.RealEstateProject.City,
				0))
			.ToListAsync();
		UnitsGrid.ItemsSource = _units;
	}

	private async Task RecognizeAndSuggestAsync()
	{
		RecognitionStatusText.Text = Syvania.Client.Localization.UiTranslator.Text("Unit-Nummer und Gebäudecode werden lokal erkannt.");
		string document;
		try
		{
			using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(45));
			// Recognition gets 45 seconds; a timeout or any other exception is handled like empty
			// text, so the user falls back to manual search.
			document = await Infrastructure.LocalDocumentTextRecognizer.RecognizeAsync(_sourcePath, timeout.Token);
		}
		catch
		{
			document = string.Empty;
		}

		if (string.IsNullOrWhiteSpace(document))
		{
			RecognitionStatusText.Text = Syvania.Client.Localization.UiTranslator.Text("Die automatische Erkennung war nicht eindeutig. Bitte suchen und wählen Sie die Immobilie manuell aus.");
			return;
		}
		string normalizedDocument = Normalize(document);
		string comparableDocument = NormalizeConfusable(document);
		// Each record is rebuilt with its score, and ties are ordered by project name, then unit
		// number.
		_units = _units
			.Select(unit => unit with { MatchScore = CalculateScore(unit, normalizedDocument, comparableDocument) })
			.OrderByDescending(unit => unit.MatchScore)
			.ThenBy(unit => unit.ProjectName)
			.ThenBy(unit => unit.UnitNumber)
			.ToList();
		UnitsGrid.ItemsSource = _units;
		// The list is sorted descending, so the first entry holds the top score; an empty list
		// gives 0.
		int highestScore = _units.FirstOrDefault()?.MatchScore ?? 0;
		// A suggestion needs a score of at least 80 and must be unique: two units both scoring 100
		// give no preselection, while a lone 85 does.
		List<UnitCandidate> bestCandidates = _units
			.Where(unit => unit.MatchScore == highestScore && unit.MatchScore >= 80)
			.ToList();
		if (bestCandidates.Count == 1)
		{
			UnitsGrid.SelectedItem = bestCandidates[0];
			UnitsGrid.ScrollIntoView(bestCandidates[0]);
			RecognitionStatusText.Text = string.Format(Syvania.Client.Localization.UiTranslator.Text("Vorschlag: {0} · {1}. Bitte prüfen und bestätigen."), bestCandidates[0].ProjectName, bestCandidates[0].UnitNumber);
		}
		else
		{
			RecognitionStatusText.Text = Syvania.Client.Localization.UiTranslator.Text("Mehrere oder keine eindeutigen Treffer erkannt. Bitte suchen und wählen Sie die richtige Immobilie aus.");
		}
	}

	private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
	{
		// Every space-separated term must occur somewhere in SearchText, ignoring case, so "Nord
		// 12" keeps only units containing both; an empty box restores the full list in its
		// current, possibly scored, order.
		string[] terms = SearchTextBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		UnitsGrid.ItemsSource = terms.Length == 0
			? _units
			: _units.Where(unit => terms.All(term => unit.SearchText.Contains(term, StringComparison.CurrentCultureIgnoreCase))).ToList();
	}

	private void UnitsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AssignSelected();
	private void Assign_Click(object sender, RoutedEventArgs e) => AssignSelected();

	private async void AssignSelected()
	{
		if (UnitsGrid.SelectedItem is not UnitCandidate selected)
		{
			MessageBox.Show(Syvania.Client.Localization.UiTranslator.Text("Bitte zuerst eine Immobilie auswählen."), Syvania.Client.Localization.UiTranslator.Text("Bauplan zuordnen"), MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		MessageBoxResult confirmation = MessageBox.Show(
			string.Format(Syvania.Client.Localization.UiTranslator.Text("Soll der Bauplan der Immobilie {0} · {1} zugeordnet werden?"), selected.ProjectName, selected.UnitNumber),
			Syvania.Client.Localization.UiTranslator.Text("Bauplan zuordnen"),
			MessageBoxButton.YesNo,
			MessageBoxImage.Question);
		if (confirmation != MessageBoxResult.Yes)
		{
			return;
		}

		// Disabled while copying and saving so a second click cannot start another assignment; it
		// is re-enabled only on failure, since success ends the dialog.
		AssignButton.IsEnabled = false;
		try
		{
			FileInfo source = new(_sourcePath);
			string folder = Path.Combine(Infrastructure.ApplicationPaths.FilesFolder, selected.Id.ToString("N"));
			Directory.CreateDirectory(folder);
			// A new GUID name plus the lowercased extension keeps stored files from colliding, and
			// the original name is kept in OriginalFileName instead.
			string storedPath = Path.Combine(folder, $"{Guid.NewGuid():N}{source.Extension.ToLowerInvariant()}");
			File.Copy(_sourcePath, storedPath, overwrite: false);
			_database.PropertyFiles.Add(new PropertyFile
			{
				PropertyUnitId = selected.Id,
				Category = PropertyFileCategory.FloorPlan,
				OriginalFileName = source.Name,
				StoredFilePath = storedPath,
				ContentType = ContentType(source.Extension),
				FileSizeBytes = source.Length
			});
			await _database.SaveChangesAsync();
			MessageBox.Show(
				string.Format(Syvania.Client.Localization.UiTranslator.Text("Der Bauplan wurde {0} · {1} zugeordnet."), selected.ProjectName, selected.UnitNumber),
				Syvania.Client.Localization.UiTranslator.Text("Bauplan zugeordnet"),
				MessageBoxButton.OK,
				MessageBoxImage.Information);
			DialogResult = true;
		}
		catch (Exception exception)
		{
			MessageBox.Show(Syvania.Client.Localization.UiTranslator.Text("Der Bauplan konnte nicht gespeichert werden.") + "\n\n" + exception.Message, Syvania.Client.Localization.UiTranslator.Text("Importfehler"), MessageBoxButton.OK, MessageBoxImage.Error);
			AssignButton.IsEnabled = true;
		}
	}

	/// <summary>
	/// Scoring gives 100 for an exact unit-number hit, 85 for a hit only after confusable-letter
	/// mapping, and 0 otherwise, plus 20 for a building code of at least two characters. For
	/// example, unit "B-12" in building "Haus A" against text containing "B12" and "HAUS A" scores
	/// 100 + 20 = 120. A building hit alone gives only 20, below the suggestion threshold, and unit
	/// numbers shorter than two characters always score 0.
	/// </summary>
	private static int CalculateScore(UnitCandidate unit, string normalizedDocument, string comparableDocument)
	{
		string normalizedUnitNumber = Normalize(unit.UnitNumber);
		if (normalizedUnitNumber.Length < 2) return 0;
		int score = normalizedDocument.Contains(normalizedUnitNumber)
			? 100
			: comparableDocument.Contains(NormalizeConfusable(unit.UnitNumber))
				? 85
				: 0;
		string building = Normalize(unit.Building ?? string.Empty);
		if (building.Length >= 2 && (normalizedDocument.Contains(building) || comparableDocument.Contains(NormalizeConfusable(unit.Building!))))
		{
			score += 20;
		}
		return score;
	}

	/// <summary>
	/// Uppercases invariantly and keeps only letters and digits, so "whg. 3/a" becomes "WHG3A";
	/// spacing and punctuation differences between recognized text and stored values then do not
	/// matter.
	/// </summary>
	private static string Normalize(string value)
	{
		StringBuilder builder = new(value.Length);
		string upper = value.ToUpperInvariant();
		for (int index = 0; index < upper.Length; index++)
		{
			char character = upper[index];
			if (char.IsLetterOrDigit(character))
			{
				builder.Append(character);
			}
		}
		return builder.ToString();
	}

	private static string NormalizeConfusable(string value) =>
		Normalize(value).Replace('I', '1').Replace('L', '1').Replace('O', '0');

	/// <summary>
	/// Extension matching ignores case, and unknown extensions fall back to the generic binary
	/// type.
	/// </summary>
	private static string ContentType(string extension) => extension.ToLowerInvariant() switch
	{
		".jpg" or ".jpeg" => "image/jpeg",
		".png" => "image/png",
		".bmp" => "image/bmp",
		".tif" or ".tiff" => "image/tiff",
		".pdf" => "application/pdf",
		_ => "application/octet-stream"
	};

	private sealed record UnitCandidate(
		Guid Id,
		string ProjectName,
		string UnitNumber,
		string? Building,
		string City,
		int MatchScore)
	{
		/// <summary>
		/// A null Building contributes nothing, so terms still match against the other fields.
		/// </summary>
		public string SearchText => $"{ProjectName} {UnitNumber} {Building} {City}";
	}
}
