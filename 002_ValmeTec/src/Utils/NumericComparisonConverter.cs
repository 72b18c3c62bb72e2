/*
 * WPF value converter that compares a bound double with a fixed CompareTo value using the chosen
 * Comparison and yields the result as a bool, one-way only.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;

namespace ValmeTec.Utils {
    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
    [SuppressMessage("ReSharper", "SwitchStatementHandlesSomeKnownEnumValuesWithDefault")]
    public class NumericComparisonConverter : IValueConverter {
        /// <summary>
        /// Both settings are plain fields behind properties, so XAML can set them on the converter
        /// instance.
        /// </summary>
        private double _compareTo;
        private NumericComparisonType _comparison;

        public double CompareTo {
            get { return _compareTo; }
            set { _compareTo = value; }
        }

        public NumericComparisonType Comparison {
            get { return _comparison; }
            set { _comparison = value; }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Unboxing needs a boxed double: an int, a string or null throws here instead of being
            // converted.
            double source = (double) value;

            switch (_comparison) {
                case NumericComparisonType.IsEqual:
                    // Exact equality on doubles, so a value such as 0.1 + 0.2 does not equal 0.3.
                    return source == _compareTo;
                case NumericComparisonType.IsLessThan:
                    return source < _compareTo;
                case NumericComparisonType.IsLessThanOrEqual:
                    return source <= _compareTo;
                case NumericComparisonType.IsGreaterThan:
                    return source > _compareTo;
                case NumericComparisonType.IsGreaterThanOrEqual:
                    return source >= _compareTo;
                // A Comparison outside the five listed values throws.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// There is no way back from a bool to the number, so ConvertBack is unsupported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
