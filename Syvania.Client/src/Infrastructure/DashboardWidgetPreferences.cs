/*
 * Stores each user's ordered list of dashboard widget ids as a small JSON file, one per user,
 * company, role and preview flag under a root folder. Load and Save both pass ids through
 * Normalize, so unknown ids and repeats are dropped on the way in and out. Save writes a temporary
 * file and then moves it over the target. Move reorders an in-memory list before it is saved.
 */
namespace Syvania.Client.Infrastructure;
using System.Text.Json;
using Syvania.Core.Enums;

public sealed partial class DashboardWidgetPreferences
{
    static public readonly string[] KnownIds = ["search","projects","properties","newProject","customers","import","reservations","tasks","users","companies","help","exchangeCalculator","communication"];
    string _root;
    public DashboardWidgetPreferences(string root) => _root=root;
    /// <summary>
    /// The role name is parsed to UserRole and stored as its number, so an unknown name throws
    /// ArgumentException. The path looks like root/{user as 32 hex}/{company as 32 hex}-{role
    /// number}-True.json.
    /// </summary>
    string PathFor(Guid user, Guid company, string role, bool preview) => Path.Combine(_root,user.ToString("N"),$"{company:N}-{(int)Enum.Parse<UserRole>(role)}-{preview}.json");
    public List<string> Load(Guid user, Guid company, string role, bool preview, IEnumerable<string> defaults)
    {
        try {
            string path = PathFor(user,company,role,preview);
            // A file holding JSON null becomes an empty list, not the defaults; defaults are used
            // only when the file is missing or cannot be read or parsed.
            if (File.Exists(path)) return Normalize(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path))??[]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        return Normalize(defaults);
    }
    public void Save(Guid user, Guid company, string role, bool preview, IEnumerable<string> ids)
    {
        // A new GUID in the temp name keeps concurrent saves from sharing one temporary file.
        string path=PathFor(user,company,role,preview),temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The overwriting move replaces an existing file, and the finally block removes the temp
        // file if writing or moving failed.
        try { File.WriteAllText(temp,JsonSerializer.Serialize(Normalize(ids))); File.Move(temp,path,true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>Keeps the known widget ids, each once, in the given order.</summary>
    static List<string> Normalize(IEnumerable<string> ids) => ids.Where(id => KnownIds.Contains(id)).Distinct().ToList();
    /// <summary>
    /// The moved id takes the target's old index: for [a,b,c], moving a to c gives [b,c,a], and
    /// moving c to a gives [c,a,b]. It returns false if either id is absent or both are the same.
    /// </summary>
    public static bool Move(List<string> ids, string source, string target)
    {
        int sourceIndex=ids.IndexOf(source),targetIndex=ids.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex) return false;
        ids.RemoveAt(sourceIndex); ids.Insert(targetIndex,source);
        return true;
    }
}
