/*
 * Wraps a shell item identifier list (PIDL) as both a managed byte array and a native pointer, so
 * it can be stored, serialized as base64 text and passed to shell calls. A Pidl built from bytes
 * copies them into COM task memory that it owns and frees on Dispose. One built from a pointer
 * copies the bytes out and never frees that pointer. FromDataObject turns a shell ID list array
 * into one absolute PIDL by joining the parent folder's PIDL with the first item's, and
 * GetPathFromIDList maps a PIDL to its file-system path.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using System.Windows.Forms;
using TaskbarDock;
using static RenvaVex.Common.Win32;
using RenvaVex.Common;

namespace TaskbarDock.ShellUtils
{
    // Class for wrapping PIDL as IDisposable
    public class Pidl : IDisposable
    {
        [DllImport("Shell32.dll")]
        static extern int SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);
        
        byte[] _PidlData = null;
        /// <summary>
        /// Set only by the pointer constructor, so Dispose never frees memory this object did not
        /// allocate.
        /// </summary>
        bool NoFreePidl = false;
        IntPtr _Pidl = IntPtr.Zero;
        int _Size = 0;

        public Pidl(byte[] PidlData)
        {
            // Null or empty input leaves the object invalid: Size 0, PidlPtr zero, PidlData null.
            if (PidlData == null || PidlData.Length == 0)
                return;
            try
            {
                _Size = PidlData.Length;
                // Memory is allocated before the copy; if either step throws, the catch resets all
                // three fields so Valid reports false instead of describing a half-built object.
                _Pidl = Marshal.AllocCoTaskMem(_Size);
                _PidlData = PidlData;
                Marshal.Copy(
                    _PidlData, //source
                    0,
                    _Pidl, //dest
                    _Size);
            }
            catch (Exception)
            {
                _Size = 0;
                _Pidl = IntPtr.Zero;
                _PidlData = null;
            }
        }
        public Pidl(IntPtr Pidl, int Size)
        {
            // A zero or negative size leaves the object invalid, and NoFreePidl stays false.
            if (Size <= 0)
                return;
            _Size = Size;
            _Pidl = Pidl;
            _PidlData = new byte[_Size];
            // The caller keeps ownership of the pointer; only the managed copy belongs to this
            // object.
            NoFreePidl = true;
            try
            {
                Marshal.Copy(
                    _Pidl, //source
                    _PidlData, //dest
                    0,
                    _Size);
            }
            catch (Exception)
            {
                _Size = 0;
                _Pidl = IntPtr.Zero;
                _PidlData = null;
            }
        }

        public IntPtr PidlPtr
        {
            get
            {
                return _Pidl;
            }
        }

        public byte[] PidlData
        {
            get
            {
                return _PidlData;
            }
        }

        public int Size
        {
            get
            {
                return _Size;
            }
        }

        public bool Valid
        {
            get
            {
                // All three must hold. Dispose zeroes the pointer, so a disposed object reads as
                // invalid even though PidlData is kept.
                return   _Pidl != IntPtr.Zero && _PidlData != null && _Size > 0;
            }
        }

        public void Dispose()
        {
            try
            {
                if (!NoFreePidl && _Pidl != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(_Pidl);
            }
            catch (Exception)
            {
                ;
            }
            // The pointer is cleared even when it was not freed, so PidlPtr returns zero after
            // Dispose in both ownership modes.
            _Pidl = IntPtr.Zero;
        }

        [XmlIgnore]
        public string PidlDataSerialized
        {
            get
            {
                // Returns "" for an invalid PIDL and null if serialization throws.
                if (!Valid)
                    return "";
                try
                {
                    string xmlIDs = null;
                    MemoryStream xmlStream = new MemoryStream();
                    // XmlSerializer writes a byte array as a base64Binary element; the cuts below
                    // keep only the text between its opening and closing tags, which is the base64
                    // of PidlData.
                    XmlSerializer xSlr = new XmlSerializer(typeof(byte[]));
                    XmlTextWriter xTxW = new XmlTextWriter(xmlStream, Encoding.UTF8);
                    xSlr.Serialize(xTxW, this.PidlData);
                    xmlStream = (MemoryStream)xTxW.BaseStream;
                    xmlIDs = new UTF8Encoding().GetString(xmlStream.ToArray());
                    if (xmlIDs.IndexOf("<base64Binary>") >= 0)
                        xmlIDs = xmlIDs.Substring(xmlIDs.IndexOf("<base64Binary>") + "<base64Binary>".Length);
                    if (xmlIDs.IndexOf("</base64Binary>") >= 0)
                        xmlIDs = xmlIDs.Substring(0, xmlIDs.IndexOf("</base64Binary>"));
                    return xmlIDs;
                }
                catch
                {
                    return null;
                }
                
            }
        }

        /// <summary>
        /// Reads the stream as a CIDA: cidl counts the items and aoffset holds byte offsets, with
        /// entry 0 for the parent folder and entry 1 for the first item. Only the first item is
        /// used. The returned pointer comes from Pidl_Concatenate and is not freed here;
        /// IntPtr.Zero means no PIDL could be built.
        /// </summary>
        public static IntPtr FromDataObject(MemoryStream ShellIDListArrayDataStream)
        {
            IntPtr Pidl = IntPtr.Zero;
            
            byte[] data = ShellIDListArrayDataStream.ToArray();
            if (data != null && data.Length > 0)
            {
                IntPtr memData = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, memData, data.Length);
                CIDA IDListArray = (CIDA)Marshal.PtrToStructure(memData, typeof(CIDA));
                if (IDListArray.cidl != 0)
                {
                    // The parent runs from aoffset[0] up to aoffset[1], and the item is assumed to
                    // run to the end of the buffer. For example, with 100 bytes and offsets 12 and
                    // 40, the parent is 28 bytes and the item is 60.
                    uint parentLength = IDListArray.aoffset[1] - IDListArray.aoffset[0];
                    uint PidlSize = ((uint)data.Length) - IDListArray.aoffset[1];
                    // The parent must not run backwards, and the item must be non-empty and lie
                    // inside the buffer, before anything is copied.
                    if (IDListArray.aoffset[0] <= IDListArray.aoffset[1] && IDListArray.aoffset[1] < data.Length)
                    {
                        byte[] parentPidlData = new byte[parentLength];
                        byte[] PidlData = new byte[PidlSize];
                        // A zero-length parent is not copied; the resulting Pidl is then invalid
                        // and its pointer is zero.
                        if (parentLength != 0)
                            Array.Copy(data, IDListArray.aoffset[0], parentPidlData, 0, parentLength);
                        Array.Copy(data, IDListArray.aoffset[1], PidlData, 0, PidlSize);
                        Pidl parentPidl = new Pidl(parentPidlData);
                        Pidl ItemPidl = new Pidl(PidlData);

                        //Concatenate PIDLS
                        IntPtr parentPidlPtr = parentPidl.PidlPtr;
                        IntPtr ItemPidlPtr = ItemPidl.PidlPtr;

                        if (ItemPidlPtr != IntPtr.Zero)
                        {
                            IntPtr FullPidl = NativeMethods.Pidl_Concatenate(parentPidlPtr, ItemPidlPtr);
                            if (FullPidl != IntPtr.Zero)
                            {
                                int newSize = NativeMethods.Pidl_GetSize(FullPidl);
                                if (newSize > 0)
                                {
                                    Pidl = FullPidl;
                                }
                                else
                                    NativeMethods.Pidl_Free(FullPidl);
                            }
                        }
                        // Pidl_Concatenate copies both parts, so their task memory is freed here.
                        parentPidl.Dispose();
                        ItemPidl.Dispose();
                    }
                }
                // The raw CIDA copy is needed only for PtrToStructure and is always released once
                // parsing ends.
                Marshal.FreeCoTaskMem(memData);
            }
            return Pidl;
        }

        public static string GetPathFromIDList(IntPtr pidl)
        {
            // A 1000-character buffer receives the path, and the result of SHGetPathFromIDList is
            // not checked.
            StringBuilder path = new StringBuilder(1000);
            SHGetPathFromIDList(pidl, path);
            return path.ToString();
        }
    }
}
