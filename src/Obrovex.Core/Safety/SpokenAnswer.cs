namespace Obrovex.Core.Safety
{
    /// <summary>
    /// Unclear comes first, so the default value is Unclear, never Approve.
    /// </summary>
    public enum SpokenAnswer
    {
        /// <summary>لا جواب مفهوم.</summary>
        Unclear,

        /// <summary>جواب موافق.</summary>
        Approve,

        /// <summary>جواب رافض.</summary>
        Reject,
    }
}
