/*
 * Classifies a diagnostic report by component, by platform, and by severity numbered from Warning
 * to Fatal.
 */
namespace Syvania.Core.Diagnostics;

public enum DiagnosticComponent
{
    Startup = 0,
    Authentication = 1,
    Synchronization = 2,
    UserInterface = 3,
    Media = 4,
    Communication = 5,
    Crm = 6,
}

public enum DiagnosticPlatform
{
    Windows = 0,
    Android = 1,
}

public enum DiagnosticSeverity
{
    Warning = 0,
    Error = 1,
    Fatal = 2,
}
