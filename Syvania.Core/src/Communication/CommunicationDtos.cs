/*
 * Status and action codes for company connections and support tickets, with every numeric value
 * set explicitly.
 */
namespace Syvania.Core.Communication;

public enum ConnectionStatus
{
    Pending = 0,
    Accepted = 1,
    Declined = 2,
    Revoked = 3,
    Blocked = 4
}

public enum ConnectionAction
{
    Invite = 0,
    Accept = 1,
    Decline = 2,
    Revoke = 3,
    Block = 4
}

public enum SupportStatus
{
    Open = 0,
    InProgress = 1,
    Closed = 2
}
