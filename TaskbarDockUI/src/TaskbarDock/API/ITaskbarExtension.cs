using System.Collections.Generic;

namespace TaskbarDock.API
{
    /// <summary>
    /// What a plug-in DLL beside the exe implements; ExtensionsManager finds it by this name.
    /// </summary>
    public interface ITaskbarExtension
    {
        ExtensionType Type { get; }
        ExtensionApplicability JudgeApplicability(string Title, ITaskbarLink PinnedLink, List<ITaskbarLink> BinnedLinks);
        IFlyout Instantiate(string Title, ITaskbarLink PinnedLink, List<ITaskbarLink> BinnedLinks);
        void Shutdown();
    }

    public enum ExtensionType { Flyout, Tasklet }

    /// <summary>
    /// Ordered: of the extensions that apply to a taskbar item, the highest value wins.
    /// </summary>
    public enum ExtensionApplicability { TotallyNo = 0, Possibly = 1, Definitely = 2 }

    /// <summary>
    /// A pinned or binned shortcut as extensions see it.
    /// </summary>
    public interface ITaskbarLink
    {
        string LinkPath { get; set; }
        string LinkTarget { get; set; }
        string LinkArguments { get; set; }
        string LinkAppModelID { get; set; }
    }
}
