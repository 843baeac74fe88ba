namespace Obrovex.Core.Agent
{
    // AgentEventKind, IConfirmer: في مساحة الاسم Obrovex.Core.Agent
}
