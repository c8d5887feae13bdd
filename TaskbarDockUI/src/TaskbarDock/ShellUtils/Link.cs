namespace TaskbarDock.ShellUtils
{
    /// <summary>
    /// A shortcut as LinkUtils loads it: where it points and the icon it shows.
    /// </summary>
    public class Link
    {
        public LinkTarget Target { get; set; }
        public LinkIcon Icon { get; set; }

        public string TargetPathResolved { get { return Target == null ? "" : Target.PathResolved; } }
        public string TargetArguments { get { return Target == null ? "" : Target.Arguments; } }
        public string TargetModelID { get { return Target == null ? "" : Target.ModelID; } }
    }
}
