namespace Obrovex.Core.Tools
{
    /// <summary>
    /// In AgentRunner only Sensitive triggers confirmation, while Safe and Reversible run directly.
    /// </summary>
    public enum RiskLevel
    {
        /// <summary>قراءة/بحث — لا إذن.</summary>
        Safe,

        /// <summary>تغيير قابل للتراجع — لا إذن.</summary>
        Reversible,

        /// <summary>يُسأل المستخدم قبل التنفيذ — لا تعمل الأداة إلا بموافقته.</summary>
        Sensitive
    }
}
