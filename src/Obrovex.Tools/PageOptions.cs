namespace Obrovex.Tools;

/// <summary>
/// Page decorations: a decorative border and page numbers.
/// </summary>
public sealed record PageOptions(bool Border, bool PageNumbers);
