using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

internal static class AttachedFile
{
    public static string Resolve(Attachments attachments, string requested)
    {
        // Only a file the employee attached may be opened: the requested name is matched
        // against that list, by full path or by file name.
        var name = requested.Trim().Trim('"');
        // A bare file name is enough. If two attachments share a name in different folders, the
        // first in the list is taken.
        return attachments.Files.FirstOrDefault(f =>
                   string.Equals(f, name, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(Path.GetFileName(f), Path.GetFileName(name), StringComparison.OrdinalIgnoreCase))
               ?? throw new ToolArgumentException("هذا الملف مو مرفق. اطلب من الموظف يرفقه بزر «أرفق ملف» حتى أكدر أفتحه.");
    }
}
