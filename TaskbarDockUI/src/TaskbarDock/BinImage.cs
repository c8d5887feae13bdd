namespace TaskbarDock
{
    public class BinImage
    {
        /// <summary>
        /// How the bin's images are recoloured; stored in the settings as an int.
        /// </summary>
        public enum ImageTransform { None = 0, White = 1, Black = 2 }
    }

    /// <summary>
    /// What a click on the taskbar button does; stored in the settings as an int.
    /// </summary>
    public enum MouseClickActions { StartMenu = 0 }
}
