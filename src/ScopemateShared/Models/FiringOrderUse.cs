using System;

namespace ScopemateShared.Models
{
    /// <summary>One recorded use of a firing order, kept in the history file.</summary>
    public sealed class FiringOrderUse
    {
        /// <summary>The firing order used, with "-" between the numbers.</summary>
        public string FiringOrder { get; set; }

        /// <summary>When it was used (UTC).</summary>
        public DateTime TimestampUtc { get; set; }
    }
}
