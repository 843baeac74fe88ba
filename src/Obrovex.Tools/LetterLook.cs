using DocumentFormat.OpenXml.Wordprocessing;

namespace Obrovex.Tools;

/// <summary>Everything a letter needs for its look, beyond the shared core.</summary>
internal sealed record LetterLook(
    string Font,
    int BodySize,          // half-points
    int HeadSize,
    int SmallSize,
    bool BoldBody,
    string? RecipientPrefix = null,
    string? SubjectPrefix = null,
    string CopiesHeading = "نسخة منه إلى:",
    string CopiesBullet = "- ",
    bool SignatureDate = false,
    bool? Basmala = null,
    Paragraph? Trailer = null)
{
    /// <summary>The everyday official style.</summary>
    public static readonly LetterLook Standard = new(WordDocuments.FontName, WordDocuments.BodySize, WordDocuments.HeadSize, WordDocuments.SmallSize, false);
}
