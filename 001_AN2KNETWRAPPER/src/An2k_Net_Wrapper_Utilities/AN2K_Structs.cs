/*
 * Declares the native memory layouts that An2k_Utils and the typed records copy to and from
 * through Marshal. A record or transaction is a small header that points into native memory. Each
 * list struct pairs a pointer to an array of element pointers with a count. Element structs keep
 * their text in fixed-size ANSI buffers inline, and numbers travel as decimal text.
 */
using System;
using System.Runtime.InteropServices;

namespace An2k_Net_Wrapper_Utilities
{
    /// <summary>
    /// Layouts shared with AN2K_LIB.dll. A record keeps its fields behind the fields pointer, so a
    /// managed copy of the struct still reaches the data that the native record holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AN2K_Record
    {
        /// <summary>
        /// Sequential layout keeps the fields in declaration order, so reordering them would read
        /// the native data at the wrong offsets.
        /// </summary>
        public int type;
        public IntPtr fields;
    }

    /// <summary>
    /// A transaction: records points to num_records record pointers, the Type-1 record first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AN2K_Struct
    {
        public int num_records;
        public IntPtr records;
    }

    /// <summary>
    /// Same shape as AN2K_Struct, a count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AN2K_RecordList
    {
        public int num_records;
        public IntPtr records;
    }

    /// <summary>
    /// Each list below points to num_fingers element pointers; each element is one block that holds
    /// its strings in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AN2K_FingerAmpList
    {
        /// <summary>
        /// Here the pointer comes before the count, the reverse of AN2K_Struct, so the two orders
        /// must not be swapped.
        /// </summary>
        public IntPtr fingers;
        public int num_fingers;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AN2K_FingerAmp
    {
        public int fing_id;
        /// <summary>
        /// ByValTStr reserves 4 bytes inline, including the terminating null, so at most 3
        /// characters are kept; "XX" fits.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string amp_code;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AN2K_FourFingBound
    {
        public IntPtr fingers;
        public int num_fingers;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AN2K_FingerSegment
    {
        public int fing_id;
        /// <summary>
        /// Each 8-byte bound holds up to 7 characters, enough for any short in decimal, since
        /// "-32768" is 6.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string left_bound;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string right_bound;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string top_bound;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string bottom_bound;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AN2K_FourFingerQuality
    {
        public IntPtr fingers;
        public int num_fingers;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AN2K_FingerQuality
    {
        public int fing_id;
        /// <summary>
        /// 4 bytes leave room for 3 digits, so every byte value from 0 to 255 fits as text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string quality;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AN2K_AlternateQualityList
    {
        public IntPtr fingers;
        public int num_fingers;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AN2K_AlternateQuality
    {
        public int fing_id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string quality;
        /// <summary>
        /// 6 bytes give 5 characters, enough for the largest ushort, "65535".
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public string Vendor_ID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public string Algorithm_ID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AN2K_PalmQualityList
    {
        /// <summary>
        /// Pointer-then-count order, as in the finger lists, under different field names.
        /// </summary>
        public IntPtr Algorhythms;
        public int AlgorhythmsNumber;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AN2K_PalmQuality
    {
        public int PalmID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string quality;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public string Vendor_ID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public string Algorithm_ID;
    }
}
