/*
 * Covers client workflow helpers: dashboard widget layouts stored as JSON under a temporary
 * folder, the order in which media quality issues are checked, and how onboarding import results
 * update a job's counters and status. Non-public methods are fetched through Internals.Method by
 * class and method name and called as typed delegates. The import tests seed a fresh TestDatabase,
 * open a separate context and compare a tuple read back from the job after each Apply call.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;
using Xunit;
using M = Syvania.Core.Enums.ProjectMediaCategory;

namespace Syvania.Tests.Client;

public sealed class WorkflowTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder, and
    /// Dispose deletes it recursively afterwards.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("syvania-workflow-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void Widget_layout_keeps_known_ids_once_and_falls_back_to_the_defaults()
    {
        var preferences = new DashboardWidgetPreferences(folder);
        Guid user = Guid.NewGuid(), company = Guid.NewGuid();
        // The saved list holds an unknown id and a duplicate. Load returns the known ids once each
        // and in their first order, so the passed defaults are not what decides which ids are
        // known.
        preferences.Save(user, company, "Agent", false, ["tasks", "bogus", "search", "tasks"]);

        Assert.Equal(["tasks", "search"], preferences.Load(user, company, "Agent", false, ["help"]));
        // With the fourth argument true, Load returns the defaults instead of the saved layout and
        // still drops the unknown "nope".
        Assert.Equal(["help"], preferences.Load(user, company, "Agent", true, ["help", "nope"]));
        // Save wrote exactly one JSON file, or Single would throw. Overwriting it with a bare
        // brace makes Load fall back to the defaults instead of failing.
        File.WriteAllText(Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).Single(), "{");
        Assert.Equal(["help"], preferences.Load(user, company, "Agent", false, ["help"]));
    }

    [Fact]
    public void Moving_a_widget_puts_it_where_the_target_was()
    {
        List<string> ids = ["a", "b", "c"];
        // The moved id takes the target's old index: removing "a" from a,b,c leaves b,c, and
        // inserting at index 2 gives b,c,a. The next move puts "a" at index 0, where "b" was,
        // which restores a,b,c.
        Assert.True(DashboardWidgetPreferences.Move(ids, "a", "c"));
        Assert.Equal(["b", "c", "a"], ids);
        Assert.True(DashboardWidgetPreferences.Move(ids, "a", "b"));
        // The || does not short-circuit here, because the unknown source already returns false and
        // the second call still runs. Moving an item onto itself returns false as well, and
        // neither call changes the list.
        Assert.False(DashboardWidgetPreferences.Move(ids, "x", "a") || DashboardWidgetPreferences.Move(ids, "a", "a"));
        Assert.Equal(["a", "b", "c"], ids);
    }

    [Fact]
    public void Media_issues_are_reported_in_check_order_and_match_the_unresolved_rule()
    {
        var issue = Internals.Method<Func<M, Guid?, PropertyType?, bool, string?, string>>("ProjectMediaQuality", "IssueText");
        // The cases follow the check order: an unconfirmed assignment is reported before a missing
        // unit, and on project floor plans a missing type comes before a phase that is empty or
        // only whitespace. Confirmed documents and confirmed floor plans that have a unit raise no
        // issue.
        var unresolved = Internals.Method<Func<M, Guid?, PropertyType?, bool, string?, bool>>("ProjectMediaQuality", "IsUnresolved");
        (M, Guid?, PropertyType?, bool, string?, string)[] cases =
        [
            (M.FloorPlan, null, null, false, null, "Zuordnung prüfen"),
            (M.UnitPhoto, null, null, true, null, "Unit fehlt"),
            (M.FloorPlan, Guid.NewGuid(), null, true, null, ""),
            (M.ProjectFloorPlans, null, null, true, "1", "Typ fehlt"),
            (M.ProjectFloorPlans, null, PropertyType.Villa, true, " ", "Phase fehlt"),
            (M.ProjectFloorPlans, null, PropertyType.Villa, true, "1", ""),
            (M.Document, null, null, true, null, "")
        ];
        foreach (var (category, unit, type, confirmed, phase, expected) in cases)
        {
            Assert.Equal(expected, issue(category, unit, type, confirmed, phase));
            // IsUnresolved must be true exactly when IssueText is non-empty, so the two rules
            // cannot drift apart.
            Assert.Equal(expected != "", unresolved(category, unit, type, confirmed, phase));
        }
    }

    /// <summary>
    /// Arguments are the context, the job id, an optional project id and three counts; the delegate
    /// returns false for an unknown job.
    /// </summary>
    static readonly Func<ImmobilienDbContext, Guid, Guid?, int, int, int, Task<bool>> Apply =
        Internals.Method<Func<ImmobilienDbContext, Guid, Guid?, int, int, int, Task<bool>>>("OnboardingImportWorkflow", "ApplyResultAsync");

    static async Task<(int, int, int, decimal, OnboardingJobStatus)> StateAsync(ImmobilienDbContext context, Guid id) =>
        await context.OnboardingImportJobs.Where(j => j.Id == id)
            .Select(j => ValueTuple.Create(j.TotalFileCount, j.ImportedFileCount, j.UnresolvedFileCount, j.DataQualityPercent, j.Status)).SingleAsync();

    [Fact]
    public async Task Import_results_without_a_project_accumulate_counts_and_set_the_review_status()
    {
        await using var db = await TestDatabase.CreateAsync();
        var company = new Company { Name = "Dev" };
        OnboardingImportJob job = new() { CompanyId = company.Id, Title = "J", TotalFileCount = 10 },
            cancelled = new() { CompanyId = company.Id, Title = "C", Status = OnboardingJobStatus.Cancelled };
        await db.SeedAsync(company, job, cancelled);
        await using var context = db.Open();

        Assert.True(await Apply(context, job.Id, null, 5, 4, 9));
        // The numbers fit quality = (imported − unresolved) / imported: 4 imported with 4
        // unresolved gives 0, and after a further 4 imported with 4 still unresolved, 4 of 8 gives
        // 50. The total stays at the seeded 10.
        Assert.Equal((10, 4, 4, 0m, OnboardingJobStatus.InReview), await StateAsync(context, job.Id));
        await Apply(context, job.Id, null, 0, 4, -3);
        Assert.Equal((10, 8, 4, 50m, OnboardingJobStatus.InReview), await StateAsync(context, job.Id));
        await Apply(context, cancelled.Id, null, 2, 2, 0);
        // A cancelled job still gets its counts, here 2 of 2 with quality 100, but it keeps the
        // Cancelled status.
        Assert.Equal((2, 2, 0, 100m, OnboardingJobStatus.Cancelled), await StateAsync(context, cancelled.Id));
        Assert.False(await Apply(context, Guid.NewGuid(), null, 1, 1, 0));
    }

    [Fact]
    public async Task Project_import_quality_averages_stored_media_and_master_data_and_completes_only_at_full_data()
    {
        await using var db = await TestDatabase.CreateAsync();
        var company = new Company { Name = "Dev" };
        var project = new RealEstateProject { Name = "Sol", City = "Hurghada", Country = "EG" };
        var unit = new PropertyUnit { RealEstateProjectId = project.Id, UnitNumber = "A1", Building = "B", PropertyType = PropertyType.Villa, Floor = 0, LivingAreaSquareMeters = 200 };
        var job = new OnboardingImportJob { CompanyId = company.Id, Title = "J" };
        // Confirmed Document media raise no issue in the cases above, so both files count as
        // resolved.
        ProjectMediaFile Media(string name) => new() { RealEstateProjectId = project.Id, Category = M.Document, IsAssignmentConfirmed = true, OriginalFileName = name, StoredFilePath = name, ContentHash = name };
        await db.SeedAsync(company, project, unit, job, Media("a"), Media("b"));
        await using var context = db.Open();

        // Every file is assigned, but the unit has no price: master data 85 of 100.
        Assert.True(await Apply(context, job.Id, project.Id, 0, 99, 5));
        Assert.Equal((2, 2, 0, 92.5m, OnboardingJobStatus.InReview), await StateAsync(context, job.Id));
        // ExecuteUpdateAsync writes straight to the database without going through the change
        // tracker, so only the next Apply can see the new price.
        await context.PropertyUnits.ExecuteUpdateAsync(u => u.SetProperty(x => x.Price, 1m));
        // A call without a project still reports 2 of 2 and now reaches 100 from the priced unit,
        // and only full data quality sets Completed.
        await Apply(context, job.Id, null, 0, 0, 0);
        Assert.Equal((2, 2, 0, 100m, OnboardingJobStatus.Completed), await StateAsync(context, job.Id));
    }
}
