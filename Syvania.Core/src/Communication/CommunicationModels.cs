namespace Syvania.Core.Communication;

/// <summary>Summary data for the communication workspace.</summary>
public sealed record CommunicationOverview(
    Guid CompanyId,
    string CompanyName,
    bool CanManageConnections,
    bool CanUseCompanyChat,
    bool IsSupportOperator,
    int UnreadThreads,
    int PendingInvitations);

/// <summary>The compact company card a business sees for one connection.</summary>
public sealed record CommunicationCompany(Guid Id, string Name);

/// <summary>One row on the connection screen.</summary>
public sealed record ConnectionRow(
    Guid Id,
    Guid OtherCompanyId,
    string OtherCompanyName,
    ConnectionStatus Status,
    bool Incoming,
    long Revision,
    bool CanAccept,
    bool CanInvite,
    bool CanBlock);

/// <summary>A command for changing one connection.</summary>
public sealed record ConnectionCommand(
    Guid CommandId,
    ConnectionAction Action,
    Guid OtherCompanyId,
    long ExpectedRevision = 0);

/// <summary>Acknowledges one item by its id.</summary>
public sealed record CommunicationAck(Guid Id);
