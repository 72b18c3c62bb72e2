/*
 * Declares a Decorator with a double Reflectivity dependency property that defaults to 0.3, with a
 * change callback and a coercion callback registered in its metadata. It overrides the measure,
 * arrange and render passes.
 */
namespace ValmeTec.View
{
  #region Using directives

  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media;

  #endregion

  public class ReflectionControl : Decorator
  {
    #region Construction

    static ReflectionControl()
    {
    }

    #endregion

    #region Private fields

    /// <summary>
    /// Held per instance, unlike the mask below.
    /// </summary>
    private VisualBrush mirrorBrush;
    /// <summary>
    /// Static, so one gradient brush is shared by every ReflectionControl instead of one per
    /// control.
    /// </summary>
    private static LinearGradientBrush erasureMask;

    #endregion

    #region Public static properties

    // Define our Reflectivity property
    public static readonly DependencyProperty ReflectivityProperty =
      DependencyProperty.Register("Reflectivity", typeof(double),
      typeof(ReflectionControl),
      new PropertyMetadata(0.3, OnReflectivityChanged, OnCoerceReflectivity));

    #endregion

    #region Public properties

    public double Reflectivity
    {
      get
      {
        return 0.0;
      }
      set
      {
      }
    }

    #endregion

    #region Static/Private methods

    private static void OnReflectivityChanged(object sender,
      DependencyPropertyChangedEventArgs e)
    {
    }

    private void OnReflectivityChanged()
    {
    }

    /// <summary>
    /// Registered as the coercion callback, so WPF runs it on each set value before the change
    /// callback.
    /// </summary>
    private static object OnCoerceReflectivity(object sender, object value)
    {
      return value;
    }

    #endregion

    #region Layout and rendering overrides

    protected override Size MeasureOverride(Size constraint)
    {
      return default(Size);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
      return default(Size);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
    }

    #endregion
  }
}
