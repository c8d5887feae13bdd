using System;
using System.Drawing;
using System.Windows;

namespace TaskbarDockUI.Controls
{
    /// <summary>
    /// A glass bubble around a WPF window.
    /// </summary>
    public class GlassBubbleWindowWrapper
    {
        public GlassBubbleWindowWrapper(Window Window) { throw new NotImplementedException("issue 5"); }

        public int EdgeBuffer { get; set; }
        public int EdgeOffset { get; set; }
        public bool OvercompensateForDPI { get; set; }
        public bool ShowInnerFrame { get; set; }
        public bool IsResizable { get; set; }
        public bool AlwaysVisible { get; set; }
        public event Action FadeOutComplete;

        public void SetFlyoutInfo(Direction Direction, PopupAlignment Alignment, Rectangle TargetBounds, bool Param4) { throw new NotImplementedException("issue 5"); }
        public void UpdateSizePosition() { throw new NotImplementedException("issue 5"); }
        public void FadeIn() { throw new NotImplementedException("issue 5"); }
        public void FadeOut() { throw new NotImplementedException("issue 5"); }
        public void FadeOutAndClose() { throw new NotImplementedException("issue 5"); }
    }
}
