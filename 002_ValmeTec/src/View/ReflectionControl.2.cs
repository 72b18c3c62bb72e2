/*
 * Lays out a single child at its own size and, on render, draws a mirrored, fading copy of that
 * child below the control's bounds. The Reflectivity property, coerced into the range 0 to 1, sets
 * the copy's opacity and triggers a redraw. One frozen gradient mask is shared across instances,
 * and each instance keeps its own VisualBrush pointed at its child.
 */
using System.Windows;
using ValmeTec.Utils;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;

namespace ValmeTec.View {
    public class ReflectionControl : Decorator {
        private static LinearGradientBrush gradientBrush;
        /// <summary>
        /// This brush belongs to one instance because its Visual is set to that instance's child.
        /// </summary>
        private VisualBrush visualBrush;

        public readonly static DependencyProperty ReflectivityProperty = DependencyProperty.Register("Reflectivity", typeof(double), typeof(ReflectionControl), new PropertyMetadata(0.3, OnReflectivityPropertyChanged, OnCoerceReflectivityProperty));

        static ReflectionControl() {
            // The reflection fades out downwards; one frozen mask is shared by every control.
            gradientBrush = new LinearGradientBrush(Colors.Black, Colors.Transparent, new Point(0, 0), new Point(0, 1));
            gradientBrush.Freeze();
        }

        public ReflectionControl() {
            visualBrush = new VisualBrush();
        }

        protected override Size MeasureOverride(Size constraint) {
            if (Child != null) {
                Child.Measure(constraint);
                var desiredSize = Child.DesiredSize;
                // The reflected copy is not included in the size, so it takes no layout space and
                // is drawn outside the arranged bounds.
                return new Size(desiredSize.Width, Child.DesiredSize.Height);
            }
            return new Size(0, 0);
        }

        protected override Size ArrangeOverride(Size arrangeBounds) {
            if (Child == null) {
                return new Size(0, 0);
            }
            Child.Arrange(new Rect(0, 0, arrangeBounds.Width, arrangeBounds.Height));
            return arrangeBounds;
        }

        protected override void OnRender(DrawingContext drawingContext) {
            base.OnRender(drawingContext);
            // The four pushes are undone by the four pops below in reverse order; the last
            // transform pushed acts first on the rectangle.
            drawingContext.PushOpacityMask(gradientBrush);
            drawingContext.PushOpacity(Reflectivity);
            // Setting this on every render picks up a child that has been replaced.
            visualBrush.Visual = Child;
            // With ActualHeight 100, the rectangle spans y 2 to 102, mirroring about y 150 maps it
            // to 198 to 298, and this shift moves it to 98 to 198, just below the child.
            drawingContext.PushTransform(new TranslateTransform(0, -ActualHeight));
            drawingContext.PushTransform(new ScaleTransform(1, -1, 0, ActualHeight * 1.5));
            drawingContext.DrawRectangle(visualBrush, null, new Rect(0, 2, ActualWidth, ActualHeight));
            drawingContext.Pop();
            drawingContext.Pop();
            drawingContext.Pop();
            drawingContext.Pop();
        }

        private static void OnReflectivityPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var reflectionControl = (ReflectionControl)d;
            reflectionControl.OnReflectivityChanged();
        }

        private void OnReflectivityChanged() {
            // Only a redraw is needed, because opacity does not change the measured size.
            InvalidateVisual();
        }

        private static object OnCoerceReflectivityProperty(DependencyObject d, object value) {
            if (value is double) {
                // The bounds 0 and 1 are passed to MathUtils.ClipToRange, which produces the
                // stored value.
                return MathUtils.ClipToRange((double)value, 0.0, 1.0);
            }
            return 1;
        }

        public double Reflectivity {
            get { return (double)GetValue(ReflectivityProperty); }
            set { SetValue(ReflectivityProperty, value); }
        }
    }
}
