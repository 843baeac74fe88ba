namespace Obrovex.Core.Profile;

/// <summary>
/// One employee's details. Enough to fill a letterhead once, so this stops
/// being re-typed at every turn.
/// </summary>
public sealed record EmployeeProfile(
    string FullName,
    string JobTitle,
    string Ministry,
    Sector Sector = Sector.Civil,
    string? Rank = null,
    string? Directorate = null,
    string? Unit = null)
{
    /// <summary>
    /// How a letter is signed: «رتبة + الاسم». Never «الموظف» — the actual
    /// employee's name.
    /// </summary>
    public string SignerName =>
        string.IsNullOrWhiteSpace(Rank) ? FullName.Trim() : $"{Rank!.Trim()} {FullName.Trim()}";

    /// <summary>The letterhead block — every non-empty part, one per line.</summary>
    public string Organization => string.Join("\n",
        new[] { Ministry, Directorate, Unit }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim()));

    /// <summary>
    /// Returns Arabic reason if incomplete; null if fine. Rejects rank/title
    /// mixups and empty required fields.
    /// </summary>
    public string? Validate()
    {
        // The name is checked first, so an empty name is reported before any other problem.
        if (string.IsNullOrWhiteSpace(FullName)) return "اكتب الاسم الكامل.";
        // Trimmed, so surrounding spaces don't hide a «موظف» rank.
        var r = Rank?.Trim();
        // This comes before the empty-title check, so «موظف» typed as a rank gets the "move it to
        // the title" message instead of the generic one. With a title filled in, the same rank
        // passes.
        if (r is "موظف" or "موظفة" && string.IsNullOrWhiteSpace(JobTitle))
            return $"«{Rank!.Trim()}» عنوان وظيفي مو رتبة: انقلها لحقل العنوان الوظيفي، مثل «{Rank.Trim()} إدارية»، وخلي حقل الرتبة فارغ.";
        if (string.IsNullOrWhiteSpace(JobTitle)) return "اكتب العنوان الوظيفي أو المنصب.";
        if (string.IsNullOrWhiteSpace(Ministry)) return "اكتب اسم الوزارة أو الجهة.";
        return null;
    }
}
