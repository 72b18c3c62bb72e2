/*
 * A window base class that subscribes to its own SizeChanged event on construction. Its
 * aspect-ratio and animation settings return fixed values and ignore assignments, and the size
 * handler does nothing.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace ValmeTec.View
{
    public class ConstantAspectRatioWindow : Window
    {
        private static TimeSpan animationDuration;

        static ConstantAspectRatioWindow()
        {
            // The field is static, so every window of this type shares the 600 ms duration.
            animationDuration = TimeSpan.FromMilliseconds(600d);
        }

        public ConstantAspectRatioWindow()
        {
            // Because the subscription happens in the base constructor, every derived window
            // routes its resize events through OnSizeChanged without registering anything itself.
            SizeChanged += OnSizeChanged;
        }

        bool isUpdatingSize;
        double targetWidth;
        bool isAnimating;
        DateTime animationStart;
        DoubleAnimation sizeAnimation;

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        public double AspectRatio
        {
            get
            {
                return 0;
            }
            set { }
        }

        public bool IsSizeAnimationEnabled
        {
            get
            {
                return true;
            }
            set { }
        }

        public bool ShouldMaintainAspectRatio
        {
            get
            {
                return true;
            }
            set { }
        }

        private void UpdateSize()
        {
        }
    }
}
