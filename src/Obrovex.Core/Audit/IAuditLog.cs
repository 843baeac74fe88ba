/*
 * AgentRunner records one status per tool call, for example ok, failed, rejected or cancelled.
 */
namespace Obrovex.Core.Audit
{
    public interface IAuditLog
    {
        void Record(string toolName, string status);
    }
}
