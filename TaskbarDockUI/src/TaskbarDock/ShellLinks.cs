using System;
using System.IO;
using System.Text;

namespace TaskbarDock
{
    public static class ShellLinks
    {
        private static readonly byte[] LinkCLSID = new Guid("00021401-0000-0000-C000-000000000046").ToByteArray();

        /// <summary>
        /// Writes a shell link (.lnk, the MS-SHLLINK format: header, LinkInfo with the target as
        /// local base path, then the working folder and arguments) and stamps it with the
        /// AppUserModelID, so that what it starts groups with that ID on the taskbar.
        /// </summary>
        public static void CreateLinkBasic_WithModelID(string LinkPath, string TargetPath, string WorkingDirectory, string Arguments, string AppUserModelID)
        {
            using (BinaryWriter Writer = new BinaryWriter(File.Create(LinkPath)))
            {
                Writer.Write(0x4C);
                Writer.Write(LinkCLSID);
                Writer.Write(0x02 | 0x10 | 0x20 | 0x80); // HasLinkInfo, HasWorkingDir, HasArguments, IsUnicode
                Writer.Write(0x20); // FILE_ATTRIBUTE_ARCHIVE
                Writer.Write(new byte[24]); // creation, access and write times
                Writer.Write(0); // file size
                Writer.Write(0); // icon index
                Writer.Write(1); // SW_SHOWNORMAL
                Writer.Write(new byte[12]); // hot key and reserved

                byte[] BasePath = Encoding.Default.GetBytes(TargetPath + "\0");
                const int HeaderSize = 0x1C, VolumeIDSize = 0x11;
                Writer.Write(HeaderSize + VolumeIDSize + BasePath.Length + 1);
                Writer.Write(HeaderSize);
                Writer.Write(1); // VolumeIDAndLocalBasePath
                Writer.Write(HeaderSize); // VolumeID offset
                Writer.Write(HeaderSize + VolumeIDSize); // LocalBasePath offset
                Writer.Write(0); // no network location
                Writer.Write(HeaderSize + VolumeIDSize + BasePath.Length); // CommonPathSuffix offset
                Writer.Write(VolumeIDSize);
                Writer.Write(3); // DRIVE_FIXED
                Writer.Write(0); // serial number
                Writer.Write(0x10); // volume label offset
                Writer.Write((byte)0); // empty volume label
                Writer.Write(BasePath);
                Writer.Write((byte)0); // empty common path suffix

                foreach (string Item in new[] { WorkingDirectory, Arguments })
                {
                    Writer.Write((ushort)Item.Length);
                    Writer.Write(Encoding.Unicode.GetBytes(Item));
                }
                Writer.Write(0); // terminal block
            }
            if (!string.IsNullOrEmpty(AppUserModelID)) NativeMethods.Shell_SetLinkModelID(LinkPath, AppUserModelID);
        }
    }
}
