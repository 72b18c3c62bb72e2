using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace ValmeTec.Utils
{
    /// <summary>
    /// Multi-value converter that returns the first bound value. Used with a 
    /// MultiBinding so that changes to any of the other bindings force the 
    /// binding to be recalculated.
    /// </summary>
    public class TriggerConverter : IMultiValueConverter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 1)
            {
                return Binding.DoNothing;//design time?
            }

            return values[0];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
