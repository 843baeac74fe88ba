/*
 * Appends one JSON line per tool outcome to a per-day file in the given folder. Writes are
 * serialized through a lock, and IO or permission failures become trace warnings.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Obrovex.Core.Audit;

public sealed class FileAuditLog : IAuditLog
{
    private string _directory;
    private readonly object _gate;

    public FileAuditLog(string directory)
    {
        _directory = directory;
        _gate = new object();
    }

    public void Record(string toolName, string status)
    {
        var line = JsonSerializer.Serialize(
            new { time = DateTimeOffset.Now, tool = toolName, status });
        // The file name comes from the local date, so entries roll over to a new file at local
        // midnight.
        var path = Path.Combine(_directory, $"audit-{DateTime.Now:yyyyMMdd}.jsonl");

        try
        {
            // The lock is per instance, so it stops interleaved appends only within one log
            // object.
            lock (_gate)
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch (IOException ex)
        {
            // The log must never take the app down with it.
            Trace.TraceWarning("Audit log write failed: " + ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            Trace.TraceWarning("Audit log write failed: " + ex.Message);
        }
    }
}
