using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvania.Core.Diagnostics;

/// <summary>
/// Authenticated diagnostic shipment and support-side report retrieval.
/// </summary>
public interface IDiagnosticTransport
{
    Task<DiagnosticSubmitAck> SubmitDiagnosticAsync(
        DiagnosticSubmitCommand command, CancellationToken ct = default);

    /// <summary>
    /// Reports are looked up by the support message they were attached to.
    /// </summary>
    Task<DiagnosticReport> GetSupportDiagnosticAsync(
        Guid messageId, CancellationToken ct = default);
}
