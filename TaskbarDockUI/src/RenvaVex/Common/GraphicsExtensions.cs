using System.Drawing;

namespace RenvaVex.Common
{
    /// <summary>
    /// GraphicsUtils' image helpers as extension methods.
    /// </summary>
    public static class GraphicsExtensions
    {
        public static Bitmap DuplicateImage(this Bitmap Image)
        {
            return GraphicsUtils.ImageResizing.DuplicateImage(Image);
        }

        public static Bitmap ColorizeViaGadient(this Bitmap Image, Color ColorBlack, Color ColorWhite)
        {
            return GraphicsUtils.HslFilter.ColorizeViaGadient(Image, ColorBlack, ColorWhite);
        }
    }
}
