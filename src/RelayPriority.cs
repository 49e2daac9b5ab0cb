/*
 * Two-value setting naming which relay priority applies.
 */
namespace PriveVex
{
    public enum RelayPriority
    {
        /// <summary>
        /// Zero, so the default when unset.
        /// </summary>
        Stability,
        LowestPing
    }
}
