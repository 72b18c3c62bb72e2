using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace ValmeTec.View {

  public class ConstantAspectRatioWindow : Window {

    // Is aspect ratio maintained
    private bool maintainAspectRatio;

    // required aspect ratio
    private double aspectRatio;

    // is size animation enabled
    private bool sizeAnimationEnabled;

    // time stamp of the current window height adjustment animation
    private DateTime animationStartTime;

    private DoubleAnimation heightAnimation;

    // minimum elapsed time between the start of two window height adjustment animations
    private static TimeSpan animationInterval;

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) {
      AdjustHeight();
    }

    // aspect ratio setter
    public double AspectRatio {
      set {
        aspectRatio = value;
        AdjustHeight();
      }
      get { return aspectRatio; }
    }
    
    // is size animation enabled
    public bool IsSizeAnimationEnabled {
      set { sizeAnimationEnabled = value; }
      get { return sizeAnimationEnabled; }
    }

    // is aspect ratio maintained
    public bool ShouldMaintainAspectRatio {
      set {
        maintainAspectRatio = value;
        if (maintainAspectRatio)
          AdjustHeight();
      }
      get { return maintainAspectRatio; }
    }

    private void AdjustHeight() {
      if (!maintainAspectRatio)
        return;
      double height = ActualWidth / aspectRatio;
      if (Math.Ceiling(height) == ActualHeight)
        return;
      if (!sizeAnimationEnabled) {
        BeginAnimation(HeightProperty, null);
        Height = height;
        return;
      }
      if (DateTime.UtcNow - animationStartTime > animationInterval)
        heightAnimation = null;
      if (heightAnimation != null && heightAnimation.To == height)
        return;
      heightAnimation = new DoubleAnimation(height, new Duration(animationInterval));
      heightAnimation.EasingFunction = new CubicEase();
      BeginAnimation(HeightProperty, heightAnimation);
      animationStartTime = DateTime.UtcNow;
    }

    static ConstantAspectRatioWindow() {
      animationInterval = TimeSpan.FromMilliseconds(600);
    }

    public ConstantAspectRatioWindow() {
      // Video's usual 16:9 until the player reports the real one.
      maintainAspectRatio = true;
      aspectRatio = 16.0 / 9.0;
      SizeChanged += OnSizeChanged;
    }
  }
}
