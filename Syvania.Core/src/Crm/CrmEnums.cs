/*
 * Numeric codes for CRM activities, commands and task states.
 */
namespace Syvania.Core.Crm;

public enum CrmActivityKind
{
    Note = 0,
    Call = 1,
    Email = 2,
    Message = 3,
    Visit = 4,
    Offer = 5,
    /// <summary>
    /// Values from 100 form a separate range after the kinds numbered 0 to 5.
    /// </summary>
    AssignmentChanged = 100,
    TaskCreated = 101,
    TaskChanged = 102,
    ContactPreferencesChanged = 103,
}

public enum CrmCommandKind
{
    AssignCustomer = 0,
    AddActivity = 1,
    CreateTask = 2,
    UpdateTask = 3,
    SetContactPreferences = 4,
}

public enum CrmTaskStatus
{
    Open = 0,
    Completed = 1,
    Cancelled = 2,
}
