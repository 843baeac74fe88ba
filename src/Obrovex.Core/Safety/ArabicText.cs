using System.Text;

namespace Obrovex.Core.Safety
{
    /// <summary>
    /// The one form in which spoken or typed names are compared: hamza forms of alef become a
    /// bare alef, ta marbuta becomes ha, alef maqsura becomes ya; tashkeel and tatweel go; Latin
    /// is lower-cased; white space is trimmed and each run made one space.
    /// </summary>
    public static class ArabicText
    {
        public static string Normalize(string? text)
        {
            var sb = new StringBuilder();
            foreach (var ch in text ?? "")
            {
                switch (ch)
                {
                    case 'أ' or 'إ' or 'آ' or 'ٱ': sb.Append('ا'); break;
                    case 'ة': sb.Append('ه'); break;
                    case 'ى': sb.Append('ي'); break;
                    case 'ـ' or (>= '\u064B' and <= '\u065F') or '\u0670': break;
                    default: sb.Append(char.ToLowerInvariant(ch)); break;
                }
            }
            return string.Join(' ', sb.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
