/*
 * A saved draft of resale data for a brokerage, kept as JSON text of up to 24000 characters under
 * a source key, with a revision counter that starts at 1.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class ResaleDraft : EntityBase
{
    public Guid BrokerageCompanyId { get; set; }
    [MaxLength(160)] public string SourceKey { get; set; } = "";
    [MaxLength(24000)] public string PayloadJson { get; set; } = "";
    public long Revision { get; set; } = 1;
}
