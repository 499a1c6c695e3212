/*
 * A brokerage's published resale of a unit, holding asking price, currency, seller name, audience,
 * revision and an owner record reference with its revision. Grants name brokerages linked to the
 * publication.
 */
using System;
using System.Collections.Generic;
using Syvania.Core.Common;
using Syvania.Core.Synchronization;

namespace Syvania.Core.Entities;
public sealed class ResalePublication : EntityBase
{
    public Guid BrokerageCompanyId { get; set; } public Guid PropertyUnitId { get; set; }
    /// <summary>
    /// Currency defaults to EGP but, unlike CurrencyCode in the other entities, has no length limit
    /// here.
    /// </summary>
    public decimal AskingPrice { get; set; } public string Currency { get; set; } = "EGP"; public string SellerName { get; set; } = "";
    /// <summary>
    /// Revision starts at 0 here, unlike ResaleDraft and PropertyOwnership, which start at 1.
    /// </summary>
    public ResaleAudience Audience { get; set; } public long Revision { get; set; }
    public Guid OwnerRecordId { get; set; }
    public long OwnershipRevision { get; set; }
    public ICollection<ResalePublicationGrant> Grants { get; set; } = new List<ResalePublicationGrant>();
}
/// <summary>
/// A plain pair of ids that links a publication to a brokerage; it does not derive from EntityBase.
/// </summary>
public sealed class ResalePublicationGrant { public Guid ResalePublicationId { get; set; } public Guid BrokerageCompanyId { get; set; } }
