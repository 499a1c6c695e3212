using System.Linq;

namespace Syvania.Core.Communication;

/// <summary>
/// Text-only helpers for the recent-communication pop-up.
/// </summary>
public static class RecentCommunicationPresentation
{
    /// <summary>
    /// Combines the thread kind, its title, the company name for support threads and the unread
    /// count into one localized heading.
    /// </summary>
    public static string Heading(RecentCommunicationMessage item, string language)
    {
        // The company name is added only for support threads, and the unread segment only when the
        // count is above zero.
        return CommunicationUiText.Get(item.Thread.IsSupport ? "support" : "companies", language)
            + " · " + item.Thread.Title
            + (item.Thread.IsSupport ? " · " + item.Thread.CompanyName : "")
            + (item.Thread.UnreadCount > 0
                ? " · " + CommunicationUiText.Get("unread", language) + ": " + item.Thread.UnreadCount
                : "");
    }

    /// <summary>
    /// Normalizes whitespace and appends localized markers for attachments and diagnostics.
    /// </summary>
    public static string Preview(RecentCommunicationMessage item, string language)
    {
        var parts = new System.Collections.Generic.List<string>();
        // Splitting on a null separator array splits on any whitespace, and dropping empty entries
        // collapses runs, tabs and line breaks into single spaces.
        var body = string.Join(" ", item.Preview.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries));
        // A body that is empty or only whitespace is left out, so the result never starts with a
        // separator.
        if (body.Length > 0)
        {
            parts.Add(body);
        }
        if (item.HasImage)
        {
            parts.Add(CommunicationUiText.Get("recent_image", language));
        }
        if (item.HasDiagnostic)
        {
            parts.Add(CommunicationUiText.Get("diagnostics_open", language));
        }
        // With no body and no markers, this returns an empty string.
        return string.Join(" · ", parts);
    }
}
