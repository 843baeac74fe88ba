using System.Text.RegularExpressions;

namespace Obrovex.Core.Safety
{
    /// <summary>
    /// What the employee said while an approval waits. Only a clear yes approves; a no-word wins
    /// over a yes-word («لا ما موافق»), and anything else is Unclear.
    /// </summary>
    public static partial class ApprovalPhrases
    {
        private static readonly string[] Yes =
            ["وافقت", "موافق", "موافقة", "نعم", "اي", "ايه", "ايوه", "تمام", "اوكي", "اكيد", "yes", "ok", "okay"];

        private static readonly string[] No =
            ["لا", "كلا", "ارفض", "رافض", "الغي", "الغيها", "لا تسوي", "ما موافق", "مو موافق", "ما اريد", "no", "cancel"];

        public static SpokenAnswer Classify(string heard)
        {
            // Each run of punctuation and space becomes one space, so «نعم.» is the word نعم; padding
            // lets whole words match at either end.
            var text = " " + NotWord().Replace(ArabicText.Normalize(heard), " ") + " ";
            if (No.Any(p => text.Contains(" " + ArabicText.Normalize(p) + " "))) return SpokenAnswer.Reject;
            if (Yes.Any(p => text.Contains(" " + ArabicText.Normalize(p) + " "))) return SpokenAnswer.Approve;
            return SpokenAnswer.Unclear;
        }

        [GeneratedRegex(@"[^\p{L}\p{N}]+")]
        private static partial Regex NotWord();
    }
}
