using System;

namespace ValmeTec.Utils
{
    /// <summary>
    /// Enum representing all possible modes of numeric comparison relationships
    /// </summary>
    public enum NumericComparisonType
    {
        /// <summary>
        /// E.g. 3 = 3
        /// </summary>
        IsEqual,
        /// <summary>
        /// E.g. 3 < 4
        /// </summary>
        IsLessThan,
        /// <summary>
        /// E.g. 3 <= 4
        /// </summary>
        IsLessThanOrEqual,
        /// <summary>
        /// E.g. 4 > 3
        /// </summary>
        IsGreaterThan,
        /// <summary>
        /// E.g. 4 >= 3
        /// </summary>
        IsGreaterThanOrEqual,
    }
}
