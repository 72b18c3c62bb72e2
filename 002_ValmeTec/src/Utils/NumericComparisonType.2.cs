/*
 * Selects the relation a numeric comparison tests; IsEqual is zero and the default.
 */
namespace ValmeTec.Utils
{
    public enum NumericComparisonType
    {
        IsEqual,
        IsLessThan,
        IsLessThanOrEqual,
        IsGreaterThan,
        IsGreaterThanOrEqual
    }
}
