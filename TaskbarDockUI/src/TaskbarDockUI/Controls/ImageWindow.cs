/*
 * Shows one bitmap in a borderless, topmost window with no taskbar button. Every constructor calls
 * Initalize, and the bitmap constructors then call SetImage, which builds an unstretched Image
 * control and sizes the window to match.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Controls;

using TaskbarDock;
    
namespace TaskbarDockUI.Controls
{
    /// <summary>
    /// Simple window that displays an image.
    /// </summary>
    public class ImageWindow : System.Windows.Window
    {
        #region "Construction"

        public ImageWindow()
        {
            Initalize();

        }
        public ImageWindow(string BitmapPath)
        {
            Initalize();
            try
            {
                // SetImage copies the pixels, so the loaded bitmap is disposed after it.
                if (System.IO.File.Exists(BitmapPath))
                    using (System.Drawing.Bitmap Image = new System.Drawing.Bitmap(BitmapPath))
                        SetImage(Image);
            }
            catch { }

        }
        public ImageWindow(System.Drawing.Bitmap Image)
        {
            Initalize();
            SetImage(Image);

        }


        public void Initalize()
        {
            this.SnapsToDevicePixels = true;
            this.AllowsTransparency = true;
            // Alpha 1 keeps the background nearly invisible while still letting the transparent
            // window's empty areas receive mouse input.
            this.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 255, 255, 255));
            this.Title = "";
            this.Topmost = true;
            this.ShowInTaskbar = false;
            this.WindowStyle = System.Windows.WindowStyle.None;
            this.ResizeMode = System.Windows.ResizeMode.NoResize;
            this.AllowDrop = false;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
        }


        #endregion

        #region "Helper Methods + Public Access Fields"


        Size _ImageSize = new Size();
        public Size ImageSize { get { return _ImageSize; } private set { _ImageSize = value; } }

        System.Windows.Controls.Image _ImageControl = null;
        public System.Windows.Controls.Image ImageControl { get { return _ImageControl; } }

        /// <summary>
        /// Each call replaces the window's content with a new Image control. ImageSize stays in
        /// bitmap pixels, while Width and Height are the values CounteractDPI returns for those
        /// pixels.
        /// </summary>
        public void SetImage(System.Drawing.Bitmap Image)
        {

            this._ImageControl = new System.Windows.Controls.Image();
            _ImageControl.Source = TaskbarDock.Utils.ConvertBitmapToImageSource(Image);
            _ImageControl.Stretch = System.Windows.Media.Stretch.None;
            _ImageControl.RenderTransform = TaskbarDock.Utils.CounteractDPITransform;
            _ImageControl.SnapsToDevicePixels = true;
            this.Content = _ImageControl;

            _ImageSize = new Size(Image.Width, Image.Height);



            this.Width = TaskbarDock.Utils.CounteractDPI(Image.Width);
            this.Height = TaskbarDock.Utils.CounteractDPI(Image.Height);
        }




        #endregion

    }
}
