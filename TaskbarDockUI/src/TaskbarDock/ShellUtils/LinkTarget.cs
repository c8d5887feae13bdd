/*
 * Holds the target of a shell link as XML-serializable data: path, arguments, working folder,
 * model ID and raw PIDL bytes. Derived values marked XmlIgnore are computed on read. PathResolved,
 * WorkingPathResolved and ArgumentsResolved cache their result and recompute it only when the raw
 * strings it was built from change. WorkingPath fills itself from the resolved target's folder
 * when empty, and MatchString combines the resolved path and the PIDL bytes into one lowercase
 * key.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using TaskbarDock.ShellUtils;

namespace TaskbarDock.ShellUtils
{
    [Serializable]
    public class LinkTarget
    {
        string _Path = string.Empty;
        string _Arguments = string.Empty;
        string _WorkingPath = string.Empty;
        byte[] _PidlData = null;
        string _ModelID = string.Empty;

        public string Path
        {
            // Spaces and double quotes are trimmed from both ends on write and on read, so a
            // quoted path with a trailing space is stored bare.
            get { return _Path.Trim(" \"".ToCharArray()); }
            set { _Path = value.Trim(" \"".ToCharArray()); }
        }

        public string Arguments
        {
            get { return _Arguments; }
            set { _Arguments = value; }
        }

        public string ModelID
        {
            get { return _ModelID; }
            set { _ModelID = value; }
        }

        string _ArgumentsAndPathAtLastResolve = "";
        string _ArgumentsResolved = "";
        public string ArgumentsResolved
        {
            get
            {
                // The cache key is Arguments followed by Path, so a change to either one triggers
                // a new resolve.
                if (_ArgumentsAndPathAtLastResolve == (Arguments + Path))
                    return _ArgumentsResolved;

                _ArgumentsAndPathAtLastResolve = Arguments + Path;

                string newArguments = Arguments;

                if (Utils.IsVistaOrBetter())
                {
                    // On Vista or later, %programfiles% in the arguments is changed to
                    // %programfiles(x86)% when the resolved target lies in the x86 folder but not
                    // the native one. The trailing backslash makes this test exact: a target under
                    // "Program Files (x86)\App" does not contain "Program Files\", so it counts as
                    // x86 only.
                    if (newArguments.ToLower().Contains("%programfiles%"))
                    {
                        string theresolvedpath = PathResolved;
                        string programfilesx86 = Environment.ExpandEnvironmentVariables("%programfiles(x86)%");
                        if (!programfilesx86.EndsWith("\\")) programfilesx86 += "\\";
                        string programfiles = Environment.ExpandEnvironmentVariables("%programfiles%");
                        if (!programfiles.EndsWith("\\")) programfiles += "\\";

                        if (programfilesx86 != "" && programfiles != "" && theresolvedpath != "")
                        {
                            bool thepathhaspfilesx86 = theresolvedpath.ToLower().Contains(programfilesx86.ToLower());
                            bool thepathhaspfiles = theresolvedpath.ToLower().Contains(programfiles.ToLower());
                            if (thepathhaspfilesx86 && !thepathhaspfiles)
                                newArguments = LinkUtils.ReplaceI(newArguments, "%programfiles%", "%programfiles(x86)%");
                        }
                    }
                }
                try
                {
                    // The expansion is kept only when it is non-empty. After an exception, the
                    // unexpanded arguments are returned and still cached.
                    if (Environment.ExpandEnvironmentVariables(newArguments) != "")
                        newArguments = Environment.ExpandEnvironmentVariables(newArguments);
                }
                catch (Exception ex)
                {
                    TraceLog.WriteLine("Error resolving arguments: " + ex.Message);
                }
                return _ArgumentsResolved = newArguments;
            }
        }
        public string WorkingPath
        {
            get
            {
                // A working folder is derived only when none is set, and only if the target
                // resolves, exists as a file and has a backslash in its raw path. The result is
                // stored in _WorkingPath, so later reads and XML serialization return it as if it
                // had been set. Early returns leave the field empty, so the next read tries again.
                if (_WorkingPath == "")
                {
                    try
                    {
                        string thepath_Resolved = PathResolved;
                        if (thepath_Resolved == "") return "";
                        if (!File.Exists(thepath_Resolved)) return "";
                        if (!_Path.Contains("\\")) return "";
                        // The folder is passed through GenericizePath only when it exists.
                        _WorkingPath = System.IO.Path.GetDirectoryName(PathResolved);
                        if (_WorkingPath != "")
                        {
                            if (Directory.Exists(_WorkingPath))
                                _WorkingPath = LinkUtils.GenericizePath(_WorkingPath);
                        }

                    }
                    catch (Exception) { }
                    return _WorkingPath;
                }
                return _WorkingPath;
            }
            set
            {
                _WorkingPath = value;
            }
        }

        public byte[] PidlData
        {
            get { return _PidlData; }
            set
            {
                // Empty arrays are stored as null, so PidlValid and MatchString treat them as no
                // PIDL.
                if (value == null || value.Length == 0)
                    value = null;
                _PidlData = value;
            }
        }

        [XmlIgnore]
        public bool Valid
        {
            get
            {
                return PathValid || PidlValid;
            }
        }

        [XmlIgnore]
        public bool PathValid
        {
            get { return _Path != ""; }
        }

        [XmlIgnore]
        public bool PidlValid
        {
            get { return _PidlData != null && _PidlData.Length > 0; }
        }

        string _PathResolved = string.Empty;
        string _UnresolvedPathAtLastResolve = string.Empty;
        [XmlIgnore]
        public string PathResolved
        {
            get
            {
                // Both cache fields start empty, so an empty path returns an empty result without
                // calling ResolvePath.
                if (_UnresolvedPathAtLastResolve == _Path)
                    return _PathResolved;
                _PathResolved = LinkUtils.ResolvePath(_Path);
                _UnresolvedPathAtLastResolve = _Path;
                return _PathResolved;
            }
        }

        string _WorkingPathResolved = string.Empty;
        string _UnresolvedWorkingPathAtLastResolve = string.Empty;
        [XmlIgnore]
        public string WorkingPathResolved
        {
            get
            {
                // WorkingPath is read first, so a folder it derives from the target is resolved too.
                if (_UnresolvedWorkingPathAtLastResolve == WorkingPath)
                    return _WorkingPathResolved;
                _WorkingPathResolved = LinkUtils.ResolvePath(_WorkingPath);
                _UnresolvedWorkingPathAtLastResolve = _WorkingPath;
                return _WorkingPathResolved;
            }
        }

        [XmlIgnore]
        public Pidl Pidl
        {
            get
            {
                // A new Pidl is built from the stored bytes on every read.
                return new Pidl(_PidlData);
            }
            set
            {
                // Writes the field directly, so the empty-to-null rule of PidlData doesn't apply
                // here.
                _PidlData = value.PidlData;
            }
        }

        [XmlIgnore]
        public string MatchString
        {
            get
            {
                // Each PIDL byte is appended as two hex digits, then the whole string is
                // lowercased. Example: path c:\a.exe with bytes 0x1A and 0x02 gives c:\a.exe1a02.
                string match = PathResolved;
                if (_PidlData != null)
                {
                    foreach (byte by in _PidlData)
                        match += String.Format("{0:X2}", by);
                }
                match = match.ToLower();
                return match;
            }
        }
    }
}
