/*
 * Converts a boolean binding value to a WPF Visibility and back. Inverted swaps which boolean
 * means Visible. PreserveLayout picks Hidden, which keeps the element's space, over Collapsed for
 * the non-visible case.
 */
#region

using System;
using System.Windows;
using System.Windows.Data;

#endregion

namespace ValmeTec.Utils
{
    [Localizability(global::System.Windows.LocalizationCategory.NeverLocalize)]
    public sealed class BooleanToVisibilityConverter : IValueConverter
    {
        /// <summary>
        ///     Gets or sets if visibility should be inverted.
        /// </summary>
        public Boolean Inverted { get; set; }

        public Boolean PreserveLayout { get; set; }


        /// <summary>
        /// A null or non-boolean value counts as false. With Inverted off, true gives Visible and
        /// false gives the hidden form; with Inverted on, true gives the hidden form and false
        /// gives Visible.
        /// </summary>
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
          var boolValue = false;
            if (value is Boolean) {
                boolValue = (Boolean)value;
            }

            if(Inverted == true) {
              return boolValue ? VisibilityFromBoolValue() : System.Windows.Visibility.Visible;
            } else {
              return boolValue ? System.Windows.Visibility.Visible : VisibilityFromBoolValue();
            }
        }

        private Visibility VisibilityFromBoolValue() {
            if (PreserveLayout)
                return System.Windows.Visibility.Hidden;
            return System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Only Visible maps to true, or to false when Inverted is on, so Hidden and Collapsed both
        /// convert back the same way. A value that is not a Visibility returns Inverted itself.
        /// </summary>
        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
          if (value is Visibility) {
            if(Inverted==true) {
              return ((Visibility)value == System.Windows.Visibility.Visible) == false;
            } else {
              return ((Visibility)value == System.Windows.Visibility.Visible);
            }
          } else {
            return Inverted;
          }
        }
    }
}
