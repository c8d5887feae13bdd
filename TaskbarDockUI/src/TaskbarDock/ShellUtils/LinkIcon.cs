/*
 * Holds an icon reference for a dock item: a path with an icon index and optional PIDL bytes. On
 * demand it produces a bitmap at small (32) or large (256) size. The Bitmap getter tries the
 * path's own image or icon resources first, then the shell icon of the PIDL or path, and finally
 * the same steps on an attached LinkTarget. Each size has its own cached bitmap and its own
 * load-attempted flag, so switching LoadLargeBitmap picks a separate cache slot. PathResolved
 * caches the resolved form of Path until Path changes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using TaskbarDock.ShellUtils;

namespace TaskbarDock.ShellUtils
{
    [Serializable()]
    public class LinkIcon
    {
        public LinkIcon()
        {

        }

        string _Path = string.Empty;
        int _Index = 0;
        byte[] _PidlData = null;

        [XmlIgnore()]
        public LinkTarget _LinkTargetForBitmapFetchingReference = null; // for caching

        /// <summary>
        /// Once true, every later read or write of _Bitmap and _BitmapLoadTried uses the large
        /// slot, whatever LoadLargeBitmap says.
        /// </summary>
        bool ForceLargeBitmapAlways = false;

        Bitmap _BitmapLarge = null;
        Bitmap _BitmapSmall = null;
        bool _BitmapLoadTriedLarge = false;
        bool _BitmapLoadTriedSmall = false;

        /// <summary>
        /// Routes to the large or small cached bitmap; the slot is chosen at each access, not once
        /// per load.
        /// </summary>
        Bitmap _Bitmap
        {
            get
            { 
                if (LoadLargeBitmap || ForceLargeBitmapAlways)
                    return _BitmapLarge; 
                else
                    return _BitmapSmall; 
            }

            set
            {
                if (LoadLargeBitmap || ForceLargeBitmapAlways)
                    _BitmapLarge = value;
                else
                    _BitmapSmall = value;
            }
        }
        bool _BitmapLoadTried {
            get
            { 
                if (LoadLargeBitmap || ForceLargeBitmapAlways)
                    return _BitmapLoadTriedLarge;
                else
                    return _BitmapLoadTriedSmall; 
            }

            set
            {
                if (LoadLargeBitmap || ForceLargeBitmapAlways)
                    _BitmapLoadTriedLarge = value;
                else
                    _BitmapLoadTriedSmall = value;
            }
        }
        /// <summary>
        /// Lets only one thread load into the slots at a time; the cached read above does not take
        /// it.
        /// </summary>
        object ImageLoadLock = new object();

        public string Path 
        { 
            get 
            { 
                // Spaces and double quotes are trimmed on both set and get, so a quoted path such
                // as "C:\a b.exe" is stored without its quotes.
                return _Path.Trim(" \"".ToCharArray()); 
            }
            set 
            { 
                _Path = value.Trim(" \"".ToCharArray()); 
            } 

        }
        public int Index { 
            get 
            { 
                return _Index; 
            }
            set 
            { 
                _Index = value; 
            } 
        }
        public byte[] PidlData 
        {   
            get 
            { 
                return _PidlData; 
            } 
            set 
            { 
                // An empty array is stored as null, so "no PIDL" has a single form.
                if (value == null || value.Length == 0)
                    value = null;
                _PidlData = value; 
            } 
        }

        bool _LoadLargeBitmap = false;
        [XmlIgnore]
        public bool LoadLargeBitmap
        {
            get { return _LoadLargeBitmap; }
            set { if (_LoadLargeBitmap == value) return; _LoadLargeBitmap = value; }
        }

        [XmlIgnore()]
        public bool AllowCacheBitmap = true;

        int IconSizeToLoad
        {
            get
            {
                // Both the cache slot and this size follow LoadLargeBitmap, or
                // ForceLargeBitmapAlways.
                return (LoadLargeBitmap || ForceLargeBitmapAlways) ? 256 : 32;
            }
        }

        [XmlIgnore()]
        public Bitmap Bitmap
        {
            get
            {
                // With caching on, the flag is set before loading, so a failed load is never
                // retried for that size; later calls return the cached null.
                if (AllowCacheBitmap)
                {
                    if (_BitmapLoadTried)
                        return _Bitmap;
                    _BitmapLoadTried = true;
                }

                lock (ImageLoadLock)
                {

                    try
                    {
                        // Without caching, the earlier bitmap is not disposed, because callers may
                        // still hold it.
                        if (AllowCacheBitmap)
                        {
                            if (_Bitmap != null)
                                _Bitmap.Dispose();
                        }
                        _Bitmap = null;
                        string pathresolvedl = PathResolved.ToLower();
                        // The .png branch needs the file to exist; the icon-container branch
                        // passes Index so a given icon inside an .exe, .dll, .icl or .ico is
                        // loaded.
                        if (pathresolvedl.EndsWith(".png") && File.Exists(PathResolved))
                        {
                            _Bitmap = new Bitmap(PathResolved);
                        }
                        else if (pathresolvedl.EndsWith(".ico") || pathresolvedl.EndsWith(".exe") || pathresolvedl.EndsWith(".dll") || pathresolvedl.EndsWith(".icl"))
                        {
                            _Bitmap = ShellUtils.LoadIconFromFile(PathResolved, Index, IconSizeToLoad);
                        }
                        if (_Bitmap == null)
                        {
                            // Each get of Pidl allocates fresh native memory, so it is disposed
                            // here. With no PIDL data PidlPtr is zero, and LoadIconOfFile("",
                            // zero) returns null, which falls through to the path-only attempt.
                            using (Pidl Pidl = this.Pidl)
                            {
                                if (Pidl != null && Pidl.Valid)
                                {
                                    // The marker is matched on the base64 text of the PIDL.
                                    if (Pidl.PidlDataSerialized.Contains("FAAfgN+PIu2onnBIg7GWsCz+DVIgAAAAR0ZTS"))//ie10 App
                                    {
                                        ForceLargeBitmapAlways = true;
                                        // The flag is set for the large slot, and any bitmap
                                        // assigned next is loaded large and lands in the large
                                        // slot.
                                        _BitmapLoadTried = true;
                                    }
                                }

                                if (_Bitmap == null)
                                    _Bitmap = ShellUtils.LoadIconOfFile("", Pidl.PidlPtr, IconSizeToLoad);
                                if (_Bitmap == null)
                                    _Bitmap = ShellUtils.LoadIconOfFile(PathResolved, IntPtr.Zero, IconSizeToLoad);
                            }
                        }
                        if (_Bitmap == null)
                        {
                            if (_LinkTargetForBitmapFetchingReference != null)
                            {
                                pathresolvedl = _LinkTargetForBitmapFetchingReference.PathResolved.ToLower();
                                if (pathresolvedl.EndsWith(".png"))
                                {
                                    _Bitmap = new Bitmap(_LinkTargetForBitmapFetchingReference.PathResolved);
                                }
                                else if (pathresolvedl.EndsWith(".ico") || pathresolvedl.EndsWith(".exe") || pathresolvedl.EndsWith(".dll") || pathresolvedl.EndsWith(".icl"))
                                {
                                    // The target is asked for icon index 0, not this object's
                                    // Index.
                                    _Bitmap = ShellUtils.LoadIconFromFile(_LinkTargetForBitmapFetchingReference.PathResolved, 0, IconSizeToLoad);
                                }

                                if (_Bitmap == null)
                                {
                                    using (Pidl Pidl = _LinkTargetForBitmapFetchingReference.Pidl)
                                    {
                                        _Bitmap = ShellUtils.LoadIconOfFile(_LinkTargetForBitmapFetchingReference.PathResolved, Pidl.PidlPtr, IconSizeToLoad);
                                    }
                                }

                            }
                                
                        }
                        // A zero-width or zero-height image is treated as no image.
                        if (_Bitmap != null)
                        {
                            if (_Bitmap.Width == 0 || _Bitmap.Height == 0)
                            {
                                _Bitmap.Dispose();
                                _Bitmap = null;
                            }
                        }
                    }
                    catch (Exception ex) { }
                }
                return _Bitmap;
            }
        }

        string _PathResolved = string.Empty;
        string _UnresolvedPathAtLastResolve = string.Empty;
        [XmlIgnore()]
        public string PathResolved
        {
            get
            {

                // Both fields start empty, so an empty path returns empty without calling
                // ResolvePath. Any change to Path triggers a new resolve on the next read.
                if (_UnresolvedPathAtLastResolve == _Path)
                    return _PathResolved;
                else
                {
                    _PathResolved = LinkUtils.ResolvePath(_Path);
                    _UnresolvedPathAtLastResolve = _Path;
                    return _PathResolved;
                }

            }
        }
        [XmlIgnore()]
        public Pidl Pidl { get { return new Pidl(_PidlData); } set { _PidlData = value.PidlData; } }
    }
}
