/*
 * Pairs an employee's id with a name; equality compares both values.
 */
namespace Syvania.Core.Synchronization;

public sealed record WorkspaceEmployee(
    Guid Id,
    string Name);
