/*
 * Declares immutable records for labelled facts, captioned images and titled plan columns with an
 * optional warning.
 */
namespace Syvania.Client.Infrastructure;

public sealed record ExposeFact(string Label, string Value);
public sealed record ExposePicture(System.Windows.Media.ImageSource Image, string Caption);
public sealed record ExposePlanColumn(string Title, IReadOnlyList<ExposeFact> Rows, string Warning = "");
