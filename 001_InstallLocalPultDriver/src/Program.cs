namespace InstallLocalPultDriver
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;

    class Program
    {
        /// <summary>
        /// Only SPOST_PATH is used, because the INF is read from a fixed, non-removable path.
        /// </summary>
        internal enum OemSourceMediaType
        {
            SPOST_NONE  = 0x00000000,
            SPOST_PATH  = 0x00000001,
            SPOST_URL   = 0x00000002,
            SPOST_MAX   = 0x00000003
        }

        /// <summary>
        /// The values are bit flags and may be combined with OR. A value of 0 sets no flag.
        /// </summary>
        internal enum OemCopyStyle
        {
            SP_COPY_NEWER               = 0x00000004,
            SP_COPY_NEWER_ONLY          = 0x00010000,
            SP_COPY_OEMINF_CATALOG_ONLY = 0x00040000, // don't do file copy
        }

        /// <param name="SourceInfFileName">Full path and file name of the INF file to be preinstalled.</param>
        /// <param name="OEMSourceMediaLocation">Unused. Set to null.</param>
        /// <param name="OEMSourceMediaType">Type of the media that contains the INF file. This parameter is used to optimize
        /// file copy operations. Set to SPOST_PATH if the media is not removable. Otherwise, set to SPOST_NONE to indicate
        /// that the installation media cannot be determined.</param>
        /// <param name="CopyStyle">Optional. Specifies how the file is to be copied. 
        /// This parameter should be set to 0 or (SP_COPY_OEMINF_CATALOG_ONLY or SP_COPY_NEWER) if the INF file 
        /// is contained in a CAB file. For Windows 2000 and later operating systems, the setting should contain 
        /// SP_COPY_NEWER so that a globally catalogued INF file is not copied and registered 
        /// if the version of the INF in the %Winnt_System_Root_%\\inf directory is the same or later. 
        /// (Using the SP_COPY_NEWER_ONLY flag target an older Windows verison will reinstall the same version again).</param>
        /// <param name="DestinationInfFileName">Optional. If specified, the copy of SourceInfFileName 
        /// stored in the Windows\\INF directory is set to this name. 
        /// This parameter only needs to be specified if the copy should use a different name than SourceInfFileName.</param>
        /// <param name="DestinationInfFileNameSize">Size, in bytes, of the buffer pointed to by DestinationInfFileName.</param>
        /// <param name="RequiredSize">Optional. Pointer to a DWORD 
        /// that is set to the number of bytes required to return the full path of the copy of SourceInfFileName stored in the Windows\\INF directory. 
        /// If RequiredSize is larger than DestinationInfFileNameSize, the full path is truncated.</param>
        /// <param name="DestinationInfFileNameComponent">Optional. Pointer to the address of the null-terminated file name portion 
        /// of the full path that exists in DestinationInfFileName. May be NULL.</param>
        [DllImport("setupapi.dll", SetLastError=true)]
        static extern bool SetupCopyOEMInf(
            string SourceInfFileName,       // Full path to .INF
            string OEMSourceMediaLocation,  // optional, pass null
            OemSourceMediaType OEMSourceMediaType,          // specifying a media type
            OemCopyStyle CopyStyle,         // how the file is to be copied
            string DestinationInfFileName,  // optional, pass null
            int DestinationInfFileNameSize, // optional, pass zero
            int RequiredSize,               // optional, pass zero
            string DestinationInfFileNameComponent); // optional, pass null

        /// <summary>
        /// Returns 1 without calling setupapi on Windows 10 and later.
        /// </summary>
        static int Main(string[] args)
        {
            // The version test packs Major into the high byte and Minor into the low byte. For
            // example, 6.3 becomes 0x0603, which is below 0x0A00, while 10.0 becomes 0x0A00 and is
            // skipped.
            int returnValue = 1; // 1 if the driver was preinstalled or is not needed, 0 on failure

            // get OS version; only versions before Windows 10 (0x0A00) need the driver
            if ((ushort)((Environment.OSVersion.Version.Major << 8) | Environment.OSVersion.Version.Minor) < 0xA00)
            {
                // opening the .exe directory, constructing a path to the .INF file
                string infPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                // The INF must sit in the same directory as the executable, under exactly this
                // file name. The path is absolute because setupapi needs a full path.
                infPath += Path.DirectorySeparatorChar + "usb_com_port.inf";

                // CopyStyle is passed as 0, so none of the OemCopyStyle flags apply. The bool
                // result maps to the exit code: true gives 1 and false gives 0. On false, the
                // Win32 error is kept for Marshal.GetLastWin32Error because SetLastError is set,
                // but nothing here reads it.
                returnValue = Convert.ToInt32(SetupCopyOEMInf(infPath, null, OemSourceMediaType.SPOST_PATH, 0, null, 0, 0, null));
            }

            // Exit code 1 means success and 0 means failure, the reverse of the usual convention.
            // Callers must test for 1, not for nonzero.
            return returnValue;
        }
    }
}
