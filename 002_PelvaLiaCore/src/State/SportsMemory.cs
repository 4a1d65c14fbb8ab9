using System;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.State
{
    public static class SportsMemory
    {
        /// <summary>
        /// The replay memory budget, planned from the memory the GC reports as available.
        /// </summary>
        public static long Budget() => ReplayBufferMath.DefaultMemoryBudget(
            GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
    }
}
