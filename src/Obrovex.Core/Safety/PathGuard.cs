using Obrovex.Core.Tools;

namespace Obrovex.Core.Safety
{
    /// <summary>
    /// The one set of places the file tools may touch: the roots, and the files the employee
    /// attached. Paths compare case-insensitively, as on Windows.
    /// </summary>
    public sealed class PathGuard
    {
        private readonly Attachments? attachments;

        public PathGuard(IEnumerable<string> roots, Attachments? attachments = null)
        {
            // A special folder that Windows doesn't have comes back as "", so it is no root.
            Roots = roots.Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r)))
                .ToList();
            this.attachments = attachments;
        }

        /// <summary>Full paths, without a trailing separator.</summary>
        public IReadOnlyList<string> Roots { get; }

        /// <summary>The first root: where relative paths and results go.</summary>
        public string Workspace => Roots[0];

        /// <summary>
        /// The full path, a relative one taken inside the workspace and ".." collapsed. Throws when
        /// it is inside no root and is not an attached file.
        /// </summary>
        public string Resolve(string path)
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim().Trim('"'), Workspace));
            if (Roots.Any(root => IsInside(full, root))
                || attachments?.Files.Contains(full, StringComparer.OrdinalIgnoreCase) == true)
                return full;
            throw new ToolArgumentException(
                $"«{path}» بره الأماكن المسموحة: مجلد العمل وسطح المكتب والمستندات والتنزيلات والملفات المرفقة. سند ما يلمس أي شي بره.");
        }

        /// <summary>On folder boundaries: Documents2 is not inside Documents.</summary>
        private static bool IsInside(string path, string root) =>
            path.Equals(root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }
}
