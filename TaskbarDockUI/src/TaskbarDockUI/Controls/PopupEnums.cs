namespace TaskbarDockUI.Controls
{
    /// <summary>
    /// The way a popup opens from the taskbar.
    /// </summary>
    public enum Direction { Up, Down, Left, Right }

    /// <summary>
    /// Where a popup sits along the edge it opens from.
    /// </summary>
    public enum PopupAlignment { FixBiasTowardsTop }
}
