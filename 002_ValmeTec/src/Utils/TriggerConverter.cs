/*
 * Turns the values of several bound WPF controls into one combined TriggerState, for
 * multi-bindings whose triggers depend on more than one control.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ValmeTec.Utils
{
    /// <summary>
    /// This class takes the value of 2 checkboxes and converts it into 1 string.
    /// Useful when you want 1 string that describe the state of one or more other controls.
    ///
    /// It often comes in handy when you want multi triggering.
    /// </summary>
    public class TriggerConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Each value is matched by its text. A bool gives "True" or "False", which ORs the
            // matching TriggerState flag into the result, and values with any other text leave it
            // unchanged. A null value throws on ToString. The result is a TriggerState, not a
            // string.
            var result = TriggerState.None;
            foreach (var item in values)
                switch (item.ToString())
                {
                    case "True":
                        result = result | TriggerState.True;
                        break;
                    case "False":
                        result = result | TriggerState.False;
                        break;
                    case "{DependencyProperty.UnsetValue}":
                        result = result | TriggerState.None;
                        break;
                }

            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            //Not used, but required due to interface description/obligation
            return null;
        }
    }
}
