/*
 * Declares the native calls that build, parse, edit, serialise and free ANSI/NIST transactions and
 * their records. A transaction is created with Create_ANSI_NIST, or parsed from bytes with
 * read_ANSI_NIST_buffer, into memory that the oansi_nist pointer names. Records are built by the
 * image2ETFStype_N calls and CreateETFStype_2, placed with insert_ANSI_NIST_record_ETFS, removed
 * with delete_ANSI_NIST_record, and the whole is turned into bytes by write_ANSI_NIST_2_buffer.
 * The Get_*_Info calls copy fields back into caller memory. Each kind of native structure or list
 * has its own free_ call.
 */
using System;
using System.Runtime.InteropServices;

namespace An2k_Net_Wrapper_Utilities
{
    /// <summary>
    /// P/Invoke entry points of AN2K_LIB.dll. Strings are marshalled as ANSI. Functions that return
    /// Int32 report status codes matching NW_AN2K_ERRORS.
    /// </summary>
    public class An2kdll_NetWrapper
    {
        /// <summary>
        /// Both records are passed by pointer, and as ref parameters any change the native side
        /// makes to either struct is marshalled back to the caller.
        /// </summary>
        [DllImport("AN2K_LIB.dll")]
        public static extern Int32 rec_copy(ref AN2K_Record dst, ref AN2K_Record src);

        /// <summary>
        /// Null strings go across as null pointers, which leaves an optional field such as the
        /// control reference or domain out; the tests then read those fields back as null. Version
        /// is numeric: 300 and 200 are both accepted. An empty required string, such as the control
        /// number, gives NW_AN2K_DLL_BAD_PARAMETER and no transaction.
        /// </summary>
        [DllImport("AN2K_LIB.dll",EntryPoint="Create_ANSI_NIST",CharSet = CharSet.Ansi)]
        public static extern Int32 Create_ANSI_NIST(IntPtr oansi_nist, Int32 Version, String TypeOfTransaction,
                                                            Int32 Priority, String DestinationAgency, String OriginatingAgency,
                                                            String TransactionControlID, String TransactionControlReference,
                                                            Single NominalScanningResolution, Single NominalTransmitResolution, String DomainNameID);

        /// <summary>
        /// Every IntPtr text output must point to a caller buffer large enough for the field. The
        /// matching out length can then be passed to GetStringFromIntPtr.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "GetEFTSType1_Info", CharSet = CharSet.Ansi)]
        public static extern Int32 GetEFTSType1_Info(ref AN2K_Record record, out Int32 Version,IntPtr TransactionType,
                                                            out Int32 Priority,IntPtr pDestinationAgency,out Int32 DestAgencyLen,
                                                            IntPtr pOriginatingAgency,out Int32 OriginatingAgencyLen,IntPtr pTransContrNum,
                                                            out Int32 TransContrNumLen,IntPtr pTransContrRef,out Int32 TransContrRefLen,
                                                            out Single NominalScanRes,out Single NominalTXRes,IntPtr pDominion,out Int32 DominionLen);

        /// <summary>
        /// Only the two nominal resolutions change. After passing 39.37 the tests find the text
        /// 1.011:39.37 in the written bytes, while the other header fields stay as they were.
        /// </summary>
        [DllImport("AN2K_LIB.dll",EntryPoint = "UpdateETFStype_1",CharSet = CharSet.Ansi)]
        public static extern Int32 UpdateETFStype_1(ref AN2K_Record record, Single NominalScanningResolution,Single NominalTransmitResolution);

        /// <summary>
        /// The image goes as a raw pointer plus a byte count, so FPImageSize must not exceed the
        /// memory behind FingerprintImage. FingerPosition is text here, unlike Type-4 where it is
        /// an Int32. The five list pointers carry the amputation, segment, NFIQ,
        /// segmentation-quality and alternate-quality lists.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "image2ETFStype_14",CharSet = CharSet.Ansi)]
        public static extern Int32 image2ETFStype_14(IntPtr orecord,IntPtr FingerprintImage, Int32 FPImageSize, Int32 FPImageWidth,Int32 FPImageHeight,
                                                    Int32 FPImagePixelDepth,double ScanResolutionPPMM, String CompressionType,Int32 ImpressionType,
                                                    String ImageSource,String Comment, String FingerPosition, IntPtr AmputationList, IntPtr boundaries,
                                                    IntPtr qualities, IntPtr segqual, IntPtr altqual);

        /// <summary>
        /// Compression, impression, source, comment and position are not taken, so they keep their
        /// values. The tests see the comment survive an update while the image, size, resolution
        /// and all five lists are replaced. A list given as null comes back empty.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "UpdateETFStype_14",CharSet = CharSet.Ansi)]
        public static extern Int32 UpdateETFStype_14(IntPtr record, IntPtr FingerprintImage, Int32 FPImageSize, Int32 FPImageWidth,
                                                      Int32 FPImageHeight, double ScanResolutionPPMM,IntPtr AmputationList,
                                                      IntPtr boundaries, IntPtr qualities, IntPtr segqual, IntPtr altqual);

        /// <summary>
        /// Numeric values return through the out parameters. Each IntPtr must point to caller
        /// memory large enough for what the record holds: the image buffer for ImageSize bytes, the
        /// text buffers, and the list structures the native side fills.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "Get_EFTStype14_Info",CharSet = CharSet.Ansi)]
        public static extern Int32 Get_EFTStype14_Info(ref AN2K_Record record, IntPtr FingerprintImage, out Int32 ImageSize,out Int32 w,out Int32 h,
                                                        out Int32 PixelDepth, out double Resolution_ppmm, IntPtr ImageCompression, 
                                                        out Int32 ImageImpression, IntPtr source_str, IntPtr comment, IntPtr finger_position_list,
                                                        IntPtr pamp_list, IntPtr pboundaries, IntPtr pqualities, IntPtr psegqual, IntPtr paltqual);

        /// <summary>
        /// Type-4 takes a numeric position and a ScanResolutionID instead of a ppmm resolution, and
        /// it has no pixel depth. The tests build a 40x30, 1200-byte image this way. Reading it
        /// back gives six position slots, the unused five set to 255.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "image2ETFStype_4",CharSet = CharSet.Ansi)]
        public static extern Int32 image2ETFStype_4(IntPtr orecord, IntPtr FingerprintImage, Int32 FPImageSize, Int32 ImpressionType,
                                                    Int32 FingerPosition, Int32 ScanResolutionID, Int32 FPImageWidth, Int32 FPImageHeight,
                                                    String CompressionType);

        /// <summary>
        /// The record is passed by ref here, whereas UpdateETFStype_14 takes a raw IntPtr.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "UpdateETFStype_4",CharSet = CharSet.Ansi)]
        public static extern Int32 UpdateETFStype_4(ref AN2K_Record orecord, IntPtr FingerprintImage, Int32 FPImageSize,
                                                    Int32 ScanResolutionID,Int32 FPImageWidth, Int32 FPImageHeight);

        /// <summary>
        /// finger_position is marshalled in both directions, so the native side can fill the
        /// caller's array.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "Get_EFTStype4_Info",CharSet = CharSet.Ansi)]
        public static extern Int32 Get_EFTStype4_Info(ref AN2K_Record orecord, IntPtr FingerprintImage, out Int32 ImageSize,
                                                        out Int32 ImageImpression, [In(), Out()] Int32[] finger_position, out Int32 ImageResolution,
                                                        out Int32 w, out Int32 h, IntPtr ImageCompression);

        /// <summary>
        /// Make, model and serial go as ANSI strings. The amputation list goes by pointer, unlike
        /// UpdateETFStype_2 below. The tests find the make in field 2.067 of the written record.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "CreateETFStype_2",CharSet = CharSet.Ansi)]
        public static extern Int32 CreateETFStype_2(IntPtr orecord, String Mak, String Modl, String SerNo,IntPtr amp_list);

        /// <summary>
        /// amp_list is passed by value here, while CreateETFStype_2 takes a pointer to the list.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "UpdateETFStype_2",CharSet = CharSet.Ansi)]
        public static extern Int32 UpdateETFStype_2(ref AN2K_Record orecord, String Mak, String Modl, String SerNo,AN2K_FingerAmpList amp_list);

        /// <summary>
        /// The palm position is text, such as "21", and the palm qualities come as one native list.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "image2ETFStype_15",CharSet = CharSet.Ansi)]
        public static extern Int32 image2ETFStype_15(IntPtr orecord, IntPtr PPImage,Int32 PPImageSize, Int32 PPImageWidth,Int32 PPImageHeight,
                                                      Int32 BitsPerPixel, double PPImageResolutionPPMM,String CompressionType,Int32 ImpressionType,
                                                        String ImageSource, String Comment, String PalmPosition, IntPtr PalmQualitiesList);

        /// <summary>
        /// The same caller-buffer rule as Get_EFTStype14_Info applies to the image, the text
        /// outputs and the quality list.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "Get_EFTStype15_Info",CharSet = CharSet.Ansi)]
        public static extern Int32 Get_EFTStype15_Info(ref AN2K_Record record, IntPtr PPImage, out Int32 ImageSize,
                                                        out Int32 w, out Int32 h,out Int32 BitsPerPixel, out double Resolution_ppmm,
                                                         IntPtr ImageCompression, out Int32 ImageImpression, IntPtr source_str, IntPtr comment,
                                                         IntPtr PalmPosition, IntPtr PalmQualitiesList);

        /// <summary>
        /// Only the image, its size and geometry, the resolution and the quality list are taken;
        /// the tests see each of these replaced.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "UpdateETFStype_15",CharSet = CharSet.Ansi)]
        public static extern Int32 UpdateETFStype_15(ref AN2K_Record orecord, IntPtr PPImage,
                                                      Int32 PPImageSize, Int32 PPImageWidth,Int32 PPImageHeight, double PPImageResolutionPPMM,
                                                       IntPtr PalmQualitiesList);

        /// <summary>
        /// Unlike GetEFTSType1_Info, no lengths come back for the three text buffers.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "Get_EFTStype2_Info",CharSet = CharSet.Ansi)]
        public static extern Int32 Get_EFTStype2_Info(ref AN2K_Record orecord, IntPtr Mak, IntPtr Modl, IntPtr SerNo, IntPtr pamp_list);

        /// <summary>
        /// Index 0 is the Type-1 header. Inserting at 1 puts a record straight after the header and
        /// shifts later records back; field 1.003 then lists every record in its new order. An
        /// index above the current record count is refused; with only the header present, 2 fails.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "insert_ANSI_NIST_record_ETFS",CharSet = CharSet.Ansi)]
        public static extern Int32 insert_ANSI_NIST_record_ETFS(Int32 RecordIndex,ref AN2K_Record RecordToBeInserted,IntPtr pAnsiNist);

        /// <summary>
        /// Indexes count as for insert. An index equal to the record count is refused: with two
        /// records left, 2 fails.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "delete_ANSI_NIST_record",CharSet = CharSet.Ansi)]
        public static extern Int32 delete_ANSI_NIST_record(Int32 RecordIndex,IntPtr pAnsiNist);

        /// <summary>
        /// Bytes that are not a transaction fail, and so does a valid transaction with its last
        /// byte cut off.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "read_ANSI_NIST_buffer",CharSet = CharSet.Ansi)]
        public static extern Int32 read_ANSI_NIST_buffer(IntPtr buffer, Int32 bufLen, IntPtr oansi_nist);

        /// <summary>
        /// The found records come back through oRecList, a native list structure.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "search_ANSI_NIST_record",CharSet = CharSet.Ansi)]
        public static extern Int32 search_ANSI_NIST_record(IntPtr oRecList, UInt32 RecordType, ref AN2K_Struct ansi_nist);

        /// <summary>
        /// On return, bufLen holds the number of bytes written.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "write_ANSI_NIST_2_buffer", CharSet = CharSet.Ansi)]
        public static extern Int32 write_ANSI_NIST_2_buffer(IntPtr pOutBuffer, out Int32 bufLen, ref AN2K_Struct ansi_nist);

        /// <summary>
        /// After a free_ call, the pointer it took must not be used again.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "free_ANSI_NIST",CharSet = CharSet.Ansi)]
        public static extern void free_ANSI_NIST(IntPtr ansi_nist);

        [DllImport("AN2K_LIB.dll", EntryPoint = "free_ANSI_NIST_record",CharSet = CharSet.Ansi)]
        public static extern void free_ANSI_NIST_record(IntPtr record);

        [DllImport("AN2K_LIB.dll", EntryPoint = "free_ANSI_NIST_record_list",CharSet = CharSet.Ansi)]
        public static extern void free_ANSI_NIST_record_list(IntPtr record_list);

        [DllImport("AN2K_LIB.dll", EntryPoint = "free_FOUR_FING_BOUND",CharSet = CharSet.Ansi)]
        public static extern void free_FOUR_FING_BOUND(IntPtr boundaries);

        [DllImport("AN2K_LIB.dll", EntryPoint = "free_FOUR_FING_QUALITY",CharSet = CharSet.Ansi)]
        public static extern void free_FOUR_FING_QUALITY(IntPtr qualities);

        [DllImport("AN2K_LIB.dll", EntryPoint = "free_ANSI_NIST_amp_list", CharSet = CharSet.Ansi)]
        public static extern void free_ANSI_NIST_amp_list(IntPtr amp_list);

        [DllImport("AN2K_LIB.dll", EntryPoint = "free_ANSI_NIST_alt_qual_list",CharSet = CharSet.Ansi)]
        public static extern void free_ANSI_NIST_alt_qual_list(IntPtr alt_qual_list);

        [DllImport("AN2K_LIB.dll", EntryPoint = "free_ANSI_NIST_palm_qual_list", CharSet = CharSet.Ansi)]
        public static extern void free_ANSI_NIST_palm_qual_list(IntPtr palm_qual_list);

        /// <summary>
        /// Buffers produced by the library are released here and not with Marshal.FreeHGlobal.
        /// </summary>
        [DllImport("AN2K_LIB.dll", EntryPoint = "free_ANSI_NIST_buffer", CharSet = CharSet.Ansi)]
        public static extern void free_ANSI_NIST_buffer(IntPtr buffer);
    }
}
