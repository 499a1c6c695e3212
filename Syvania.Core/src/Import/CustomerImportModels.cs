/*
 * Carry imported customer rows as numbered lists of cells, each flagged numeric.
 */
namespace Syvania.Core.Import;

public sealed record CustomerImportSourceRow(int Number, IReadOnlyList<CustomerImportCell> Cells);
public sealed record CustomerImportCell(string Text, bool IsNumber = false);
