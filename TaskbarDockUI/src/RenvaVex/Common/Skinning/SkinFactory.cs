/*
 * Builds and caches skin bitmaps for a button's six states from files in the application folder's
 * Skin directory. LoadSkinBitmapSet asks LoadSkinBitmap for each state, which maps the state to a
 * file-name suffix and hands the image and XML paths to the path-based overload. That overload
 * caches each SkinBitmap by its two paths. Both caches are static and live for the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenvaVex.Common.Skinning
{
    [Serializable()]
    public class SkinFactory
    {
        /// <summary>
        /// Keyed by the image path and XML path joined into one string; missing images are never
        /// stored.
        /// </summary>
        static Dictionary<string, SkinBitmap> CacheBitmaps = new Dictionary<string, SkinBitmap>();
        static Dictionary<string, SkinBitmapSet> CacheSets = new Dictionary<string, SkinBitmapSet>();

        public static SkinBitmapSet LoadSkinBitmapSet(string SkinName)
        {
            // A set is cached even when some of its bitmaps are null, so image files added later
            // are not picked up for that skin name.
            if (CacheSets.ContainsKey(SkinName))
                return CacheSets[SkinName];
            SkinBitmapSet Set = new SkinBitmapSet();
            Set[SkinState.Default] = LoadSkinBitmap(SkinName, SkinState.Default);
            Set[SkinState.Mouseover] = LoadSkinBitmap(SkinName, SkinState.Mouseover);
            Set[SkinState.Pressed] = LoadSkinBitmap(SkinName, SkinState.Pressed);
            Set[SkinState.Selected] = LoadSkinBitmap(SkinName, SkinState.Selected);
            Set[SkinState.SelectedMouseover] = LoadSkinBitmap(SkinName, SkinState.SelectedMouseover);
            Set[SkinState.SelectedPressed] = LoadSkinBitmap(SkinName, SkinState.SelectedPressed);
            CacheSets[SkinName] = Set;
            return Set;
        }
        public static SkinBitmap LoadSkinBitmap(string SkinName, SkinState State)
        {
            // For skin "Blue" in the Mouseover state, this builds Skin\Blue_M.png plus
            // Skin\Blue.xml; every state shares the one XML file.
            string SkinDir = System.IO.Path.Combine(TaskbarDock.Utils.CurrentFolder, "Skin");
            string XmlPath = System.IO.Path.Combine(SkinDir, SkinName) + ".xml";

            string ImagePath = System.IO.Path.Combine(SkinDir, SkinName);
            if (State == SkinState.Default)
                ImagePath += "_D";
            else if (State == SkinState.Mouseover)
                ImagePath += "_M";
            else if (State == SkinState.Pressed)
                ImagePath += "_P";
            else if (State == SkinState.Selected)
                ImagePath += "_SD";
            else if (State == SkinState.SelectedMouseover)
                ImagePath += "_SM";
            else if (State == SkinState.SelectedPressed)
                ImagePath += "_SP";
            // A state not listed above gets no suffix and loads Skin\<name>.png.
            ImagePath += ".png";
            return LoadSkinBitmap(ImagePath, XmlPath);
        }

        public static SkinBitmap LoadSkinBitmap(string ImagePath, string XmlPath)
        {
            string key = ImagePath + XmlPath;
            if (CacheBitmaps.ContainsKey(key))
                return CacheBitmaps[key];

            // A missing image returns null without being cached, so the check runs again on every
            // call.
            if (!File.Exists(ImagePath))
                return null;

            SkinBitmap Skin = new SkinBitmap(ImagePath, XmlPath);
            CacheBitmaps[key] = Skin;
            return Skin;
        }
    }
}
