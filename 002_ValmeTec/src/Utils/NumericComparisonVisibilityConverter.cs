/*
 * Shows or hides an element by a numeric test: the bound value goes through a
 * NumericComparisonConverter, and its bool then goes through a BooleanToVisibilityConverter to
 * become a Visibility. The four properties only forward to those two inner converters, so
 * configuring this class in XAML configures them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValmeTec.Utils {
    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
    [SuppressMessage("ReSharper", "SwitchStatementHandlesSomeKnownEnumValuesWithDefault")]
    public class NumericComparisonVisibilityConverter : IValueConverter {
        /// <summary>
        /// Each instance owns its own pair of inner converters, so settings on one instance don't
        /// reach another.
        /// </summary>
        private readonly BooleanToVisibilityConverter _booleanToVisibilityConverter = new BooleanToVisibilityConverter();
        private readonly NumericComparisonConverter _numericComparisonConverter = new NumericComparisonConverter();

        public bool PreserveLayout {
            get { return _booleanToVisibilityConverter.PreserveLayout; }
            set { _booleanToVisibilityConverter.PreserveLayout = value; }
        }

        public bool Inverted {
            get { return _booleanToVisibilityConverter.Inverted; }
            set { _booleanToVisibilityConverter.Inverted = value; }
        }

        public double CompareTo {
            get { return _numericComparisonConverter.CompareTo; }
            set { _numericComparisonConverter.CompareTo = value; }
        }

        public NumericComparisonType Comparison {
            get { return _numericComparisonConverter.Comparison; }
            set { _numericComparisonConverter.Comparison = value; }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // The inner comparison returns a bool or throws, so this cast holds; its exceptions
            // pass straight up.
            var isConditionMet = (bool) _numericComparisonConverter.Convert(value, targetType, parameter, culture);

            // targetType, parameter and culture are handed on unchanged.
            var visibility = (Visibility) _booleanToVisibilityConverter.Convert(isConditionMet, targetType, parameter,
                culture);

            return visibility;
        }

        /// <summary>
        /// Only forward conversion is supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
