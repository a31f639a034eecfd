/*
 * Declares the scanner library's stdcall calls for user data, calibration images, versions, USB
 * error state and statistics. User data is a byte area addressed by offset: GetUserDataSize gives
 * its length, and Read/WriteUserData move Size bytes between it and the memory at Data.
 * Calibration images are kept per scan area, chosen either by a flat/roll flag or by a numeric
 * ScanArea. Callers ask for the width and height first and then pass a buffer of width*height
 * bytes. GetUSBErrorCode reports the status left by the last refused call, until the next call
 * succeeds.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;



namespace JALBELIX.JALBELIX_DLL_Wrapper
{
    /// <summary>
    /// P/Invoke entry points of the scanner's native library, LORVAZA.dll. Every call returns a
    /// status code, 0 on success.
    /// </summary>
    public class JALBELIX_DLL_WRAPPER
    {
        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_GetUserDataSize(out int UserDataSize);

        /// <summary>
        /// Address + Size must stay within the user-data size. With 1024 bytes available, a write
        /// of 8 bytes at 1020 is refused, while 8 bytes at 1016 end exactly at 1024 and succeed.
        /// </summary>
        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_ReadUserData(UInt32 Address, UInt32 Size, IntPtr Data);

        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_WriteUserData(UInt32 Address, UInt32 Size, IntPtr Data);

        /// <summary>
        /// A non-zero FlatScanArea selects the flat area, zero the roll area. The two sizes can
        /// differ, so each must be queried on its own.
        /// </summary>
        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_GetCalibrationImageSize(int FlatScanArea, out UInt32 Width, out UInt32 Height);

        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_GetCalibrationImageSize2(UInt32 ScanArea, out UInt32 Width, out UInt32 Height);

        /// <summary>
        /// A zero image pointer clears the stored image.
        /// </summary>
        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_SetCalibrationImage(int FlatScanArea, IntPtr CalibrationImage);

        /// <summary>
        /// ScanArea must be a known area number: the tests accept 2 and see 9 refused.
        /// </summary>
        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_SetCalibrationImage2(UInt32 ScanArea, IntPtr CalibrationImage);

        /// <summary>
        /// CalibrationImage must hold width times height bytes of the scan area.
        /// </summary>
        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_GetCalibrationImage(int FlatScanArea, IntPtr CalibrationImage, out UInt32 CalibrationDiagnostic);

        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_GetCalibrationImage2(UInt32 ScanArea, IntPtr CalibrationImage, out UInt32 CalibrationDiagnostic);

        /// <summary>
        /// LowLevelDllName is filled as ANSI text, so the StringBuilder needs enough capacity for
        /// the name before the call.
        /// </summary>
        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int LORVAZA_GetUnderlyingLibraryDllVersion(out Byte VersionField1, out Byte VersionField2,
            out Byte VersionField3, out Byte VersionField4, StringBuilder LowLevelDllName);

        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_GetUSBErrorCode(out UInt32 USBErrorCode);

        /// <summary>
        /// Counter rises by one when a calibration image is set and then read once.
        /// </summary>
        [DllImport("LORVAZA.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int LORVAZA_GetScannerStatistics(out UInt32 Counter, out UInt32 ProductionDate);
    }
}
