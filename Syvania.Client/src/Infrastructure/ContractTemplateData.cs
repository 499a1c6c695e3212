namespace Syvania.Client.Infrastructure;

/// <summary>
/// The texts a reservation contract is filled with, already formatted for the document.
/// </summary>
public sealed record ContractTemplateData(
    string ContractReference,
    string ReservationReference,
    string DeveloperName,
    string CustomerName,
    string CustomerAddress,
    string CustomerEmail,
    string CustomerPhone,
    string ProjectName,
    string UnitNumber,
    string Location,
    string PropertyType,
    string PropertyFacts,
    string AgreedPrice,
    string PaymentPlan,
    string Handover,
    string BrokerageName,
    string AgentName,
    string CreatedAt,
    string BuyerLanguageCode);
