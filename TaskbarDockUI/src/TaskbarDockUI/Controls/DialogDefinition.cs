using System.Windows.Forms;

namespace TaskbarDockUI.Controls
{
    /// <summary>
    /// A popup skin's margins, read from Skin\Popup\BinDefinition.xml (and BinDefinition2.xml for
    /// the inner frame).
    /// </summary>
    public class DialogDefinition
    {
        public Padding InnerFramePadding { get; set; }
        public Padding OuterGlowPadding { get; set; }
    }
}
