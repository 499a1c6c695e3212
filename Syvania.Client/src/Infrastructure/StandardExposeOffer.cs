/*
 * Immutable record for one expose offer, made of text fields plus lists of facts, pictures, media
 * pages and plan columns; each member is set once through an object initializer and defaults to
 * empty rather than null.
 */
namespace Syvania.Client.Infrastructure;

public sealed record StandardExposeOffer
{
    public string Project { get; init; } = "";

    public string Unit { get; init; } = "";

    public string Location { get; init; } = "";

    public string Brokerage { get; init; } = "";

    public string Contact { get; init; } = "";

    public string Price { get; init; } = "";

    public string Summary { get; init; } = "";

    public string Features { get; init; } = "";

    public string ProjectDescription { get; init; } = "";

    public string Developer { get; init; } = "";

    public string AdditionalCosts { get; init; } = "";

    public string Status { get; init; } = "";

    /// <summary>
    /// Empty collection defaults let readers enumerate every list without null checks. Record
    /// equality compares these list references, not their items.
    /// </summary>
    public IReadOnlyList<ExposeFact> Facts { get; init; } = [];

    public IReadOnlyList<ExposePicture> Pictures { get; init; } = [];

    public IReadOnlyList<ExposeMediaPage> FloorPlans { get; init; } = [];

    public IReadOnlyList<ExposeMediaPage> ProjectPlans { get; init; } = [];

    public IReadOnlyList<ExposeMediaPage> PaymentOriginals { get; init; } = [];

    public IReadOnlyList<ExposePlanColumn> PaymentOptions { get; init; } = [];
}
