using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using RenvaVex.Common;

namespace TaskbarDock.ShellUtils
{
    /// <summary>
    /// Used to retrieve various pieces of info about links and their targets.
    /// </summary>
    public static class LinkUtils
    {
        #region Link Target: Checking Existence, Executing, and Titles

        public static bool DoesLinkExist(LinkTarget Link)
        {
            bool DoesExist = false;
            // Disposing the Pidl frees the native ID list after the check. Link.Pidl is read again
            // for each use.
            using (Pidl TargetPidl = Link.Pidl)
            {
                DoesExist = NativeMethods.Shell_CheckExists(Link.PathResolved, TargetPidl.PidlPtr);
            }
            return DoesExist;
        }

        public static bool ExecuteLink(Link Link)
        {
            return ExecuteLink(Link.Target);
        }
        /// <summary>
        /// Returns false only when the target does not exist. A failure inside Shell_Execute is
        /// swallowed and still returns true.
        /// </summary>
        public static bool ExecuteLink(LinkTarget Link)
        {
            try
            {
                if (!TaskbarDock.ShellUtils.LinkUtils.DoesLinkExist(Link)) return false;
                using (Pidl TargetPidl = Link.Pidl)
                {
                    NativeMethods.Shell_Execute(Link.PathResolved, Link.ArgumentsResolved, Link.WorkingPathResolved, TargetPidl.PidlPtr);
                }
            }
            catch { }

            return true;

        }

        public static string GetLinkTitle(Link Link)
        {
            return GetLinkTitle(Link.Target);
        }
        public static string GetLinkTitle(LinkTarget Link)
        {
            if (!TaskbarDock.ShellUtils.LinkUtils.DoesLinkExist(Link)) return "";

            string Title = "";

            using (Pidl TargetPidl = Link.Pidl)
            {
                // 4000 characters is the buffer limit for the title. The same size is used for
                // every native string output in this class.
                StringBuilder NameOfLink = new StringBuilder(4000);
                NativeMethods.Shell_GetTitle(Link.PathResolved, TargetPidl.PidlPtr, NameOfLink);
                Title = NameOfLink.ToString();
            }

            // Fallback: the file name without its last extension. For example,
            // "C:\Apps\Tool.v2.exe" becomes "Tool.v2". The "> 0" keeps names like ".profile"
            // intact.
            if (Title == "")
            {
                Title = Link.PathResolved;
                if (Title.LastIndexOf('\\') >= 0) Title = Title.Substring(Title.LastIndexOf('\\') + 1);
                if (Title.LastIndexOf('.') > 0) Title = Title.Substring(0, Title.LastIndexOf('.'));
            }

            return Title;
        }
        public static string GetLinkTitle(string Path)
        {
            string Title = "";
            StringBuilder NameOfLink = new StringBuilder(4000);
            NativeMethods.Shell_GetTitle(Path, IntPtr.Zero, NameOfLink);
            Title = NameOfLink.ToString();

            if (Title == "")
            {
                Title = Path;
                if (Title.LastIndexOf('\\') >= 0) Title = Title.Substring(Title.LastIndexOf('\\') + 1);
                if (Title.LastIndexOf('.') > 0) Title = Title.Substring(0, Title.LastIndexOf('.'));
            }

            return Title;
        }

        #endregion

        #region Loading: Loads up a Link object from a path or a window

        public static Link LoadLink(string PathOfFile)
        {
            Link NewLink = new Link();
            NewLink.Target = GetLinkTargetFromDragDrop(PathOfFile);
            NewLink.Icon = GetIconFromDragDrop(PathOfFile, NewLink.Target);

            return NewLink;
        }

        /// <summary>
        /// A non-zero handle still returns null; no link is built from a window here.
        /// </summary>
        public static Link LoadLinkFromWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return null;



            return null;
        }

        public static Link LoadLink(IntPtr PidlTarget)
        {
            Link NewLink = new Link();
            NewLink.Target = GetLinkTargetFromDragDrop(PidlTarget);
            // An empty path skips the .url and .lnk branches, so the icon falls back to the
            // target's path and Pidl.
            NewLink.Icon = GetIconFromDragDrop("", NewLink.Target);

            return NewLink;
        }

        #endregion



        /// <summary>
        /// Replaces all of the "hard-coded" absolute paths in a link with special variables that can be swapped out at load time, so as to make the links' dependancies
        /// not as dependant on the user.
        /// </summary>
        /// <param name="Link">The link to be genericized.</param>
        /// <returns>If changes were made to the link while genericizing.</returns>
        public static bool GenericizeLink(Link Link)
        {
            bool ChangedSomething = false;
            string Result = "";

            Result = GenericizePath(Link.Target.Path);
            if (Link.Target.Path != Result)
            {
                Link.Target.Path = Result;
                ChangedSomething = true;
            }

            Result = GenericizePath(Link.Target.Arguments);
            if (Link.Target.Arguments != Result)
            {
                Link.Target.Arguments = Result;
                ChangedSomething = true;
            }

            Result = GenericizePath(Link.Target.WorkingPath);
            if (Link.Target.WorkingPath != Result)
            {
                Link.Target.WorkingPath = Result;
                ChangedSomething = true;
            }

            Result = GenericizePath(Link.Icon.Path);
            if (Link.Icon.Path != Result)
            {
                Link.Icon.Path = Result;
                ChangedSomething = true;
            }

            return ChangedSomething;
        }

        #region Private Utilities

        static LinkTarget GetLinkTargetFromDragDrop(IntPtr Pidl)
        {
            LinkTarget Target = new LinkTarget();
            Target.Pidl = new TaskbarDock.ShellUtils.Pidl(Pidl, NativeMethods.Pidl_GetSize(Pidl));

            return Target;
        }

        public static LinkTarget GetLinkTargetFromDragDrop(string InputtedPath)
        {
            LinkTarget Target = new LinkTarget();
            Target.Path = InputtedPath;
            // Extension checks are case-insensitive. Any other file keeps InputtedPath as its own
            // target.
            if (InputtedPath.ToLower().EndsWith(".url") || InputtedPath.ToLower().EndsWith(".website"))
            {
                StringBuilder TemporaryPath = new StringBuilder(4000);
                StringBuilder ModelID = new StringBuilder(4000);
                NativeMethods.Shell_GetUrlPath(InputtedPath, TemporaryPath, ModelID);
                Target.Path = TemporaryPath.ToString();
                Target.ModelID = ModelID.ToString();
            }
            else if (InputtedPath.ToLower().EndsWith(".lnk"))
            {
                IntPtr TargetPidl = IntPtr.Zero;
                Int32 TargetPidlSize = 0;
                StringBuilder TemporaryPath = new StringBuilder(4000);
                StringBuilder Arguments = new StringBuilder(4000);
                StringBuilder WorkingDirectory = new StringBuilder(4000);
                StringBuilder ModelID = new StringBuilder(4000);
                NativeMethods.Shell_GetLnkPath(InputtedPath, TemporaryPath, Arguments, WorkingDirectory, ModelID, ref TargetPidl, ref TargetPidlSize);
                Target.Path = TemporaryPath.ToString();
                Target.Arguments = Arguments.ToString();
                Target.WorkingPath = WorkingDirectory.ToString();
                Target.ModelID = ModelID.ToString();
                if (TargetPidl != IntPtr.Zero)
                {
                    Target.Pidl = new TaskbarDock.ShellUtils.Pidl(TargetPidl, TargetPidlSize);
                    // The Pidl constructor is given the size and the native buffer is freed right
                    // after, which relies on the Pidl keeping its own copy.
                    NativeMethods.Pidl_Free(TargetPidl);
                }

            }
            // The fixed model IDs apply only when the shortcut supplied none. A match anywhere in
            // the path counts, so "vmware.exe" inside a folder name also matches.
            if (Target.ModelID == "" && Target.Path.ToLower().Contains("itunes.exe")) Target.ModelID = "Apple.iTunes";
            if (Target.ModelID == "" && Target.Path.ToLower().Contains("vmware.exe")) Target.ModelID = "VMWare.Workstation.vmui";
            if (Target.ModelID == "" && Target.Path.ToLower().Contains("vmplayer.exe")) Target.ModelID = "VMWare.Workstation.vmplayer";

            return Target;
        }

        static LinkIcon GetIconFromDragDrop(string InputtedPath, LinkTarget Link)
        {
            LinkIcon Icon = new LinkIcon();
            Icon.Path = Link.Path;
            Icon.Index = 0;
            Icon.Pidl = Link.Pidl;
            // Web shortcuts and any path containing "://" get the bundled weblink page as their
            // icon source instead of the URL.
            if (InputtedPath.ToLower().EndsWith(".url") || InputtedPath.ToLower().EndsWith(".website") || InputtedPath.Contains("://"))
            {
                Icon.Path = System.IO.Path.Combine(TaskbarDock.Utils.CurrentFolder, @"data\weblink.html");
            }
            else if (InputtedPath.ToLower().EndsWith(".lnk"))
            {

                Int32 IconIndex = 0;
                StringBuilder IconPath = new StringBuilder(4000);
                NativeMethods.Shell_GetLnkIcon(InputtedPath, IconPath, ref IconIndex);
                // A shortcut without its own icon uses the target file's first icon.
                if (IconPath.ToString() == "")
                {
                    Icon.Path = Link.Path;
                    Icon.Index = 0;
                }
                else
                {
                    Icon.Path = IconPath.ToString();
                    Icon.Index = IconIndex;
                }
            }

            return Icon;
        }

        /// <summary>
        /// Replaces only the first match, case-insensitively. For example, ("%ProgramFiles%\X",
        /// "%programfiles%", "%programfiles(x86)%") gives "%programfiles(x86)%\X".
        /// </summary>
        static string ReplaceOnceCaseInsensitive(string Original, string Replace, string With)
        {
            int iPlace = Original.ToLower().IndexOf(Replace.ToLower());
            if (iPlace < 0) return Original;
            return Original.Substring(0, iPlace) + With + Original.Substring(iPlace + Replace.Length);
        }

        /// <summary>
        /// Resolves a given path to full and absolute location. Always uses registered program paths if specified in the passed parameter (such as in the autorun key "App Paths" and various commands found in explorer("control", "msinfo32", etc)
        /// Remaps %PROGRAMFILES% and %COMMONPROGRAMFILES% for situations that AllowResolveX64 is True.
        /// </summary>
        /// <param name="Path">The path to parse.</param>
        /// <returns>A full absolute path to a target item.</returns>
        public static string ResolvePath(string Path)
        {
            return ResolvePath(Path, true);
        }
        /// <summary>
        /// Order matters. The 32/64-bit folder swaps run on the unexpanded path first, then the XP
        /// ProgramData repair, then expansion, then the shell lookup. When nothing resolves, the
        /// expanded input is returned.
        /// </summary>
        static string ResolvePath(string Path, bool AllowResolveX64)
        {
            if (Path == "") return "";

            // don't resolve internet paths
            if (Path.Contains("://")) return Path;
            // don't resolve folder paths 
            if (Path.StartsWith("::")) return Path;


            if (AllowResolveX64)
            {
                // see if the path specified exists, it gets fixed up later if it doesnt

                if (
                    (!System.IO.File.Exists(Path)) &&
                    (!System.IO.Directory.Exists(Path))
                    )
                {
                    // if the path is a program files or common program files check, create the translations
                    if
                    (
                        (Path.ToLower().Contains("%programfiles")) ||
                        (Path.ToLower().Contains("%commonprogramfiles"))
                    )
                    {

                        // expand it as is first, this will always evaluate to the native path. If it doesnt work, then expand the other ones. No need to recurse, only 1 level deep needed.
                        string FirstAttempt = System.Environment.ExpandEnvironmentVariables(Path);
                        if (!System.IO.File.Exists(FirstAttempt) && !System.IO.Directory.Exists(FirstAttempt))
                        {
                            // declare a result
                            string RedirectedResult = ""; 

                            // try redirected
                            if(RedirectedResult == "")
                            {
                                // Each attempt is tried only if the previous ones failed, and the
                                // first path that exists wins. A path naming none of these
                                // variables is unchanged by the replace, and its expansion has
                                // already failed above.
                                string AttemptPath = ReplaceOnceCaseInsensitive(Path, "%programfiles%", "%programfiles(x86)%");
                                string AttemptString = System.Environment.ExpandEnvironmentVariables(AttemptPath);
                                if (System.IO.File.Exists(AttemptString) || System.IO.Directory.Exists(AttemptString)) RedirectedResult = AttemptString; 
                            }

                            // try redirected
                            if(RedirectedResult == "")
                            {
                                string AttemptPath = ReplaceOnceCaseInsensitive(Path, "%programfiles(x86)%", "%programfiles%");
                                string AttemptString = System.Environment.ExpandEnvironmentVariables(AttemptPath);
                                if (System.IO.File.Exists(AttemptString) || System.IO.Directory.Exists(AttemptString)) RedirectedResult = AttemptString; 
                            }

                            // try redirected
                            if(RedirectedResult == "")
                            {
                                string AttemptPath = ReplaceOnceCaseInsensitive(Path, "%programfiles%", "%programW6432%");
                                string AttemptString = System.Environment.ExpandEnvironmentVariables(AttemptPath);
                                if (System.IO.File.Exists(AttemptString) || System.IO.Directory.Exists(AttemptString)) RedirectedResult = AttemptString; 
                            }

                            // try redirected
                            if(RedirectedResult == "")
                            {
                                string AttemptPath = ReplaceOnceCaseInsensitive(Path, "%programW6432%", "%programfiles%");
                                string AttemptString = System.Environment.ExpandEnvironmentVariables(AttemptPath);
                                if (System.IO.File.Exists(AttemptString) || System.IO.Directory.Exists(AttemptString)) RedirectedResult = AttemptString; 
                            }

                            // try redirected
                            if(RedirectedResult == "")
                            {
                                 string AttemptPath = ReplaceOnceCaseInsensitive(Path, "%commonprogramfiles%", "%commonprogramfiles(x86)%");
                                 string AttemptString = System.Environment.ExpandEnvironmentVariables(AttemptPath);
                                if (System.IO.File.Exists(AttemptString) || System.IO.Directory.Exists(AttemptString)) RedirectedResult = AttemptString; 
                            }

                            // try redirected
                            if(RedirectedResult == "")
                            {
                                string AttemptPath = ReplaceOnceCaseInsensitive(Path, "%commonprogramfiles(x86)%", "%commonprogramfiles%");
                                string AttemptString = System.Environment.ExpandEnvironmentVariables(AttemptPath);
                                if (System.IO.File.Exists(AttemptString) || System.IO.Directory.Exists(AttemptString)) RedirectedResult = AttemptString;
                            }

                            // if we got a result, use it
                            if (RedirectedResult != "") Path = RedirectedResult;

                        }
                    }
                }
            }


            // repair the PROGRAMDATA path in XP
            Path = ReplaceI(Path, "C:\\ProgramData\\", "%PROGRAMDATA%\\");
            // On XP, %PROGRAMDATA% is rewritten to "%ALLUSERSPROFILE%\Application Data" before
            // expansion.
            if (!Utils.IsVistaOrBetter())
            {
                // repair a hard coded 'ProgramData' on XP systems (ie: with no %PROGRAMDATA% variable)
                if (Path.ToLower().Contains("%PROGRAMDATA%".ToLower())) Path = ReplaceI(Path, "%PROGRAMDATA%", "%ALLUSERSPROFILE%\\Application Data");
            }

            // expand the variables
            Path = System.Environment.ExpandEnvironmentVariables(Path);
            // %DOCKDIR% is handled after system expansion because it is not a real environment
            // variable, so ExpandEnvironmentVariables leaves it as is.
            Path = ReplaceI(Path, "%DOCKDIR%", Utils.CurrentFolder);


            // check if the file exists as is to avoid unnessicary SHELL32.dll lookups
            if (Path.Contains(":") || Path.StartsWith(@"\\"))
            {
                // Only rooted or UNC paths are checked here. A bare name like "notepad.exe" must
                // go through the shell lookup even if it exists in the working directory.
                if (System.IO.File.Exists(Path)) return Path;
            }

            // lookup
            StringBuilder ResultBuilder = new StringBuilder(4000);
            NativeMethods.AdvancedResolveFile(Path, ResultBuilder);

            
            
            

            string Result = ResultBuilder.ToString();

            // on x64, if SHELL32 resolved iexplore.exe, swap the ProgramFiles folder for the x86 one when that copy exists
            if (Utils.Is64BitMode() && Result.ToLower().Contains("iexplore.exe") && System.IO.File.Exists(Result))
            {
                // Both folder paths are expanded, so the swap matches the resolved absolute prefix
                // rather than the variable text.
                string Resolved64Explorer = ReplaceOnceCaseInsensitive(Result, Environment.ExpandEnvironmentVariables("%programfiles%"), Environment.ExpandEnvironmentVariables("%programfiles(x86)%"));
                if (System.IO.File.Exists(Resolved64Explorer))
                    Result = Resolved64Explorer; 
            }



            // canonicalize the path if it exists
            if (System.IO.File.Exists(Result)) Result = new System.IO.FileInfo(Result).FullName;
            else if (System.IO.Directory.Exists(Result)) Result = new System.IO.DirectoryInfo(Result).FullName;

            // check for errors
            if (Result == "") Result = Path;

            return Result;
        }

        /// <summary>
        /// Case-insensitive replace.
        /// </summary>
        /// <param name="String">Original string.</param>
        /// <param name="SubStringOld">Substring to be replaced, case-insensitive.</param>
        /// <param name="SubStringNew">New (replacement) substring.</param>
        /// <returns>String With substrings replaced.</returns>
        public static string ReplaceI(string String, string SubStringOld, string SubStringNew)
        {
            // An empty input or empty search text is returned as it is, which also stops the scan
            // below from matching at every position.
            if (String == "" || SubStringOld == "") return String;
            string OrigI = String.ToLower();
            string OldI = SubStringOld.ToLower();
            if (!OrigI.Contains(OldI)) return String;
            // The capacity is only an initial estimate; StringBuilder grows as needed.
            StringBuilder StrBldr = new StringBuilder(String.Length + (SubStringNew.Length * 2) +
                    100);
            int iSearch;
            int iLen = String.Length;
            int iOldLen = SubStringOld.Length;
            for (iSearch = 0; iSearch < iLen; iSearch++)
            {
                int i = 0;
                for (; (iSearch + i < iLen) && (i < iOldLen); i++)
                {
                    if (OrigI[iSearch + i] != OldI[i])
                    {
                        break;
                    }
                }
                if (i == iOldLen)
                {
                    // Skips past the match; the loop's own increment supplies the last step, so
                    // replacements never overlap. For example, "aaa" with "aa" becomes "X" plus
                    // "a".
                    iSearch += iOldLen - 1;
                    StrBldr.Append(SubStringNew);
                }
                else
                {
                    StrBldr.Append(String[iSearch]);
                }
            }
            return StrBldr.ToString();
        }

        /// <summary>
        /// Generates a genericized path, which will have absolute environment variables replaced with their appropriate variable equivelents.
        /// </summary>
        /// <param name="Path">The absolute path of to be genericized.</param>
        /// <returns>A version fo the path that will most likely be loadable on any system.</returns>
        public static string GenericizePath(string Path)
        {
            if (Path == "") return "";

            // expand to get all variables out, including %DOCKDIR%
            Path = System.Environment.ExpandEnvironmentVariables(Path);
            Path = ReplaceI(Path, "%DOCKDIR%", Utils.CurrentFolder);

            // if there are 1 or more '\' in the path, check if just the last part of the path resolved to the same thing, if so return that
            if (Path.Contains("\\") && Path.LastIndexOf('\\') > 0)
            {
                string LastPart = Path.Substring(Path.LastIndexOf('\\') + 1);
                // ResolvePath can hit the disk and the shell for every call, so this check is not
                // cheap.
                string ComparisonResolved = ResolvePath(LastPart);
                if (ComparisonResolved.ToLower() == Path.ToLower())
                    return LastPart;
            }

            // revert the %DOCKDIR%
            Path = ReplaceI(Path, Utils.CurrentFolder, "%DOCKDIR%");


            // create a (sorted) list of variables 
            List<string> CachedOriginals = new List<string>();
            List<string> CachedPaths = new List<string>();
            foreach (System.Collections.DictionaryEntry Variable in Environment.GetEnvironmentVariables())
            {
                string Key = (string)Variable.Key;
                string Value = (string)Variable.Value;

                // some checks to check for applicability
                try
                {
                    // Only drive-letter values that exist on disk are kept. Lists such as PATH,
                    // short values and UNC values are skipped. A null value throws and is skipped
                    // by the catch.
                    if (Value.Contains(";") || Value.Length < 3 || Value[1] != ':') continue;
                    if (!System.IO.File.Exists(Value) && !System.IO.Directory.Exists(Value)) continue;
                }
                catch
                {
                    continue;
                }

                int i;
                // Insertion keeps CachedPaths ordered from longest to shortest. Longer, more
                // specific folders such as "C:\Program Files\Common Files" are replaced before
                // their parents such as "C:\Program Files".
                for (i = 0; i < CachedPaths.Count; i++)
                {
                    if (Value.Length >= CachedPaths[i].Length)
                        break;
                }

                CachedOriginals.Insert(i, Key);
                CachedPaths.Insert(i, Value);


            }

            // replace paths
            for (int VariableIndex = 0; VariableIndex < CachedOriginals.Count; VariableIndex++)
            {
                string VariableName = CachedOriginals[VariableIndex];
                string VariablePath = CachedPaths[VariableIndex];

                string LowerPath = VariablePath.ToLower();
                string LowerComparePath = Path.ToLower();
                while (LowerComparePath.Contains(LowerPath))
                {
                    // get the index of what it contains
                    int Index = LowerComparePath.IndexOf(LowerPath);
                    string FinalPath = "";

                    // using the index (for case insensitivity), cut the original path in 2, and merge all 3 strings with replaced paths
                    if (Index > 0) FinalPath += Path.Substring(0, Index);
                    FinalPath += "%";
                    FinalPath += VariableName.ToUpper();
                    FinalPath += "%";
                    if (Index + VariablePath.Length < Path.Length) FinalPath += Path.Substring(Index + VariablePath.Length);

                    // reassign the path
                    Path = FinalPath;
                    LowerComparePath = Path.ToLower();

                    // Stops the loop when the variable's name contains its own value, so inserting
                    // the name cannot create a new match and loop forever.
                    if (VariableName.ToLower().Contains(VariablePath.ToLower()))
                    {
                        break;
                    }
                }
            }
            return Path;

        }



        #endregion






    }



}
