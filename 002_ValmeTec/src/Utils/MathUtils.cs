/*
 * Clamps a number into a range and gives its position within a range as a fraction.
 */
namespace ValmeTec.Utils {
    public class MathUtils {
        public static double ClipToRange(double value, double min, double max) {
            if (value > max)
                return max;

            if (value < min)
                return min;

            return value;
        }

        public static double ProportionBetween(double value, double min, double max) {
            // Equal bounds return 0 instead of dividing by zero; otherwise 15 between 10 and 20
            // gives 0.5, and values outside the range give results below 0 or above 1.
            if (max == min)
                return 0;

            return (value - min)/(max - min);
        }
    }
}
