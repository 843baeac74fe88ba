namespace Obrovex.Core.Safety
{
    /// <summary>
    /// The files the employee attached for this session, by button or by dropping them on the
    /// window. The window changes the list while the agent reads it on its own thread, so every
    /// read and write goes through one lock.
    /// </summary>
    public sealed class Attachments
    {
        private readonly object gate = new();
        private readonly List<string> files = [];

        /// <summary>Raised after every change, outside the lock.</summary>
        public event EventHandler? Changed;

        /// <summary>Full paths in the order attached; a copy, safe to enumerate.</summary>
        public IReadOnlyList<string> Files
        {
            get { lock (gate) return files.ToArray(); }
        }

        /// <summary>False when the file is already attached.</summary>
        public bool Add(string path)
        {
            var full = Path.GetFullPath(path);
            lock (gate)
            {
                if (files.Contains(full, StringComparer.OrdinalIgnoreCase)) return false;
                files.Add(full);
            }
            Changed?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void Clear()
        {
            lock (gate) files.Clear();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
