/*
 * Adorner that provides a shared gray pen and a small triangle shape for marking a drop position
 * over an element. Both are built once in the static constructor and frozen, so every instance
 * shares them.
 */
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;



namespace ValmeTec.Dragging {

    public class InsertionAdorner : Adorner {

        // Pen used to draw the adorner.
        private static readonly Pen pen;
        /// <summary>
        /// Triangle pointing right, with its tip at (5,0) and its base running from (0,-5) to
        /// (0,5); the segments pass false for isStroked, so the pen strokes no outline along them.
        /// </summary>
        private static readonly PathGeometry triangle;

        public bool IsInFirstHalf { get; set; }

        static InsertionAdorner() {

            // Create the pen and triangle in a static constructor and freeze them to improve performance.
            var firstLine = new LineSegment(new Point(0, -5), false);
            var connectingLine = new LineSegment(new Point(0, 5), false);
            var figure = new PathFigure();
            pen = new Pen();
            figure.StartPoint = new Point(5, 0);
            figure.Segments.Add(firstLine);
            figure.Segments.Add(connectingLine);
            triangle = new PathGeometry();
            triangle.Figures.Add(figure);
            pen.Brush = Brushes.Gray;
            pen.Thickness = 2;

            // Freezing makes these objects read-only, so the static instances can be shared across
            // threads without change tracking.
            pen.Freeze();
            firstLine.Freeze();
            connectingLine.Freeze();
            figure.Freeze();
            triangle.Freeze();
        }

        /// <summary>
        /// The base Adorner receives the adorned element and lays this adorner out over it.
        /// </summary>
        public InsertionAdorner(UIElement adornedElement) : base(adornedElement) {
        }

        // Override the OnRender method to draw the adorner.
        protected override void OnRender(DrawingContext drawingContext) {
        }

        private void DrawTriangle(DrawingContext drawingContext, Point origin, double angle) {
        }

        private void CalculateStartAndEndPoint(out Point startPoint, out Point endPoint) {
            // Both points start at (0,0) because out parameters must be assigned before the method
            // returns.
            startPoint = (endPoint = new Point(0, 0));
        }

        public void Detach() {
        }
    }
}
