/*
 * A DoubleAnimation whose value at each tick is origin + SmoothCurve(progress) × (destination −
 * origin). A set From or To overrides the origin or destination the animation system supplies, and
 * a NaN origin is treated as 0. CreateInstanceCore keeps this subclass when the animation is
 * cloned or frozen.
 */
namespace TaskbarDockUI.Controls.Helpers
{
    using System;
    using System.Windows;
    using System.Windows.Media.Animation;

    public class CurvedDoubleAnimation : DoubleAnimation
    {
        public CurvedDoubleAnimation() { }
        public CurvedDoubleAnimation(double toValue, Duration duration) : base(toValue, duration) { }
        public CurvedDoubleAnimation(double fromValue, double toValue, Duration duration) : base(fromValue, toValue, duration) { }
        public CurvedDoubleAnimation(double toValue, Duration duration, FillBehavior fillBehavior) : base(toValue, duration, fillBehavior) { }
        public CurvedDoubleAnimation(double fromValue, double toValue, Duration duration, FillBehavior fillBehavior) : base(fromValue, toValue, duration, fillBehavior) { }

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new CurvedDoubleAnimation();
        }

        protected override double GetCurrentValueCore(double defaultOriginValue, double defaultDestinationValue, AnimationClock animationClock)
        {
            if (this.To != null && this.To.HasValue)
            {
                defaultDestinationValue = this.To.Value;
            }

            if (this.From != null && this.From.HasValue)
            {
                defaultOriginValue = this.From.Value;
            }

            // Example: with no From, To = 50 and progress 0.25, the origin is 0 and the value is
            // 12.5.
            if (Double.IsNaN(defaultOriginValue)) // there was no "From" value specified
            {
                defaultOriginValue = 0.0;
            }

            double normalCurrentValue = base.GetCurrentValueCore(defaultOriginValue, defaultDestinationValue, animationClock);
            // Example: From 10, To 50 and progress 0.25 give 0.25 × 40 + 10 = 20.
            return (SmoothCurve(animationClock.CurrentProgress.Value) * (defaultDestinationValue - defaultOriginValue) + defaultOriginValue);
        }

        /// <summary>
        /// The curve returns progress unchanged, so the motion is currently linear.
        /// </summary>
        private double SmoothCurve(double d)
        {
            return d;
        }
    }
}
