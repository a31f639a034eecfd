/*
 * Moves Type-15 record data between managed code and the native AN2K library through the record
 * pointer RecPtr inherited from NW_AN2K_RECORD. NW_image2ETFStype_15 copies a managed image and
 * palm quality list into unmanaged memory, has the native side build a record, and stores the
 * returned pointer in RecPtr. NW_UpdateETFStype_15 changes that existing record, and the Info
 * getter reads its fields back into a NW_AN2K_Type15_StoredInfo, so both depend on RecPtr having
 * been set first. Each method reports failure through a status code or a null result and writes a
 * message to the shared static NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING.
 */
using System;
using System.Runtime.InteropServices;
using An2k_Net_Wrapper_Utilities;
using System.Collections.Generic;

namespace AN2K_NET_WRAPPER
{
    /// <summary>
    /// Plain result holder filled by Info. ImagePtr is a managed copy of the image bytes or null,
    /// while ImageSize keeps the size the native call reported, so ImageSize can be positive while
    /// ImagePtr is null if the native image pointer came back zero.
    /// </summary>
    public class NW_AN2K_Type15_StoredInfo
    {
        public string source_str;
        public string comment;
        public string PalmPosition;

        public byte[] ImagePtr;
        public Int32 ImageSize;
        public string ImageCompression;
        public Int32 ImageImpression;
        public Double Resolution_ppmm;//Pixels per mm
        /// <summary>
        /// Width, height and pixel depth are copied unchanged from the native outputs.
        /// </summary>
        public Int32 w, h, PixelDepth;

        /// <summary>
        /// Info never leaves this null: it is an empty list when the native call returns no quality
        /// list.
        /// </summary>
        public List<NW_AN2K_PALM_QUAL> palm_quality_list;
    }

    public class NW_AN2K_Type15_RECORD : NW_AN2K_RECORD
    {
        /// <summary>
        /// Reads the record at RecPtr on every access, so each get makes a fresh native call and a
        /// fresh copy of the image. It returns null and sets the shared error string when RecPtr is
        /// zero, when the native call fails, or when anything throws.
        /// </summary>
        public NW_AN2K_Type15_StoredInfo Info
        {
            get
            {
                try
                {
                    if (RecPtr != IntPtr.Zero)
                    {
                        // Copies the native record struct into a managed AN2K_Record so it can be
                        // passed by ref to the native getter.
                        AN2K_Record DataRecord = (AN2K_Record)An2k_Utils.MarshalToStruct(RecPtr, typeof(AN2K_Record));
                        Int32 out_w, out_h, out_ppd, out_imp, out_image_size;
                        Double out_ppmm;
                        IntPtr out_image_ptr = IntPtr.Zero;
                        // A one-pointer slot that starts as zero; the native call writes the
                        // address of its image buffer into it, and MarshalToStruct reads it back
                        // later.
                        IntPtr pin_out_image_ptr = An2k_Utils.MarshalToPointer(out_image_ptr);

                        // Fixed-size unmanaged buffers for the string outputs; each is later read
                        // with GetStringFromIntPtr using the same length it was allocated with,
                        // and each is freed with FreeHGlobal on both the success path and the
                        // error path.
                        IntPtr out_img_compression_ptr = Marshal.AllocHGlobal(10);
                        IntPtr out_source_ptr = Marshal.AllocHGlobal(44);
                        IntPtr out_comment_ptr = Marshal.AllocHGlobal(136);
                        IntPtr out_PalmPos_ptr = Marshal.AllocHGlobal(10);

                        IntPtr pPalmQual_list_ptr = IntPtr.Zero;
                        // A second pointer slot, this one receiving the address of a native palm
                        // quality list, or zero when there is none.
                        IntPtr pin_list_Ptr = An2k_Utils.MarshalToPointer(pPalmQual_list_ptr);
                        Int32 res = An2kdll_NetWrapper.Get_EFTStype15_Info(ref DataRecord, pin_out_image_ptr, out out_image_size, out out_w, out out_h, out out_ppd, out out_ppmm, out_img_compression_ptr, out out_imp, out_source_ptr, out_comment_ptr, out_PalmPos_ptr, pin_list_Ptr);
                        // On failure, every unmanaged block allocated above is released before
                        // returning null.
                        if (res != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                        {
                            NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Get_EFTStype14_Info returned: " + res;
                            Marshal.FreeHGlobal(pin_out_image_ptr); Marshal.FreeHGlobal(out_img_compression_ptr);
                            Marshal.FreeHGlobal(out_source_ptr); Marshal.FreeHGlobal(out_comment_ptr);
                            Marshal.FreeHGlobal(out_PalmPos_ptr); Marshal.FreeHGlobal(pin_list_Ptr);
                            return null;
                        }

                        // The list pointer is read out of its slot first so the slot can be freed
                        // at once. The list memory itself is released with
                        // free_ANSI_NIST_palm_qual_list, and only after
                        // CreateNETListFromPalmQualList has built the managed copy from it.
                        pPalmQual_list_ptr = (IntPtr)An2k_Utils.MarshalToStruct(pin_list_Ptr, typeof(IntPtr));
                        Marshal.FreeHGlobal(pin_list_Ptr);
                        AN2K_PalmQualityList list;
                        List<NW_AN2K_PALM_QUAL> PalmQualList;
                        if (pPalmQual_list_ptr != IntPtr.Zero)
                        {
                            list = (AN2K_PalmQualityList)An2k_Utils.MarshalToStruct(pPalmQual_list_ptr, typeof(AN2K_PalmQualityList));
                            PalmQualList = An2k_Utils.CreateNETListFromPalmQualList(list);
                            // Free allocated memory
                            An2kdll_NetWrapper.free_ANSI_NIST_palm_qual_list(pPalmQual_list_ptr);
                        }
                        else
                        {
                            // With no native list, an empty managed list is used, so callers can
                            // iterate palm_quality_list without a null check.
                            list = new AN2K_PalmQualityList();
                            list.AlgorhythmsNumber = 0;
                            PalmQualList = new List<NW_AN2K_PALM_QUAL>();
                        }

                        NW_AN2K_Type15_StoredInfo imgInfo = new NW_AN2K_Type15_StoredInfo();
                        imgInfo.comment = An2k_Utils.GetStringFromIntPtr(out_comment_ptr, 136);
                        imgInfo.PalmPosition = An2k_Utils.GetStringFromIntPtr(out_PalmPos_ptr, 10);
                        imgInfo.palm_quality_list = PalmQualList;
                        imgInfo.h = out_h;
                        imgInfo.ImageCompression = An2k_Utils.GetStringFromIntPtr(out_img_compression_ptr, 10);
                        imgInfo.ImageImpression = out_imp;
                        // The image pointer is read from its slot only when a positive size was
                        // reported. For example, a size of 5000 with a nonzero pointer gives a
                        // 5000-byte managed array copied from the native buffer. With a size of 0,
                        // out_image_ptr stays zero, ImagePtr becomes null and the native free
                        // below is skipped.
                        if (out_image_size > 0)
                        {
                            out_image_ptr = (IntPtr)An2k_Utils.MarshalToStruct(pin_out_image_ptr, typeof(IntPtr));
                            if (out_image_ptr != IntPtr.Zero)
                            {
                                imgInfo.ImagePtr = new byte[out_image_size];
                                Marshal.Copy(out_image_ptr, imgInfo.ImagePtr, 0, out_image_size);
                            }
                            else
                            {
                                imgInfo.ImagePtr = null;
                            }
                        }
                        else
                        {
                            imgInfo.ImagePtr = null;
                        }
                        imgInfo.ImageSize = out_image_size;
                        imgInfo.PixelDepth = out_ppd;
                        imgInfo.Resolution_ppmm = out_ppmm;
                        imgInfo.source_str = An2k_Utils.GetStringFromIntPtr(out_source_ptr, 44);
                        imgInfo.w = out_w;
                        // The native image buffer is released only after Marshal.Copy has placed
                        // its bytes in the managed array, which is what the caller keeps.
                        if (!out_image_ptr.Equals(IntPtr.Zero))
                        {
                            An2kdll_NetWrapper.free_ANSI_NIST_buffer(out_image_ptr);
                        }
                        // These blocks are freed here as well as on the error path above, because
                        // each FreeHGlobal block is released exactly once per get.
                        Marshal.FreeHGlobal(pin_out_image_ptr);
                        Marshal.FreeHGlobal(out_img_compression_ptr);
                        Marshal.FreeHGlobal(out_source_ptr);
                        Marshal.FreeHGlobal(out_comment_ptr);
                        Marshal.FreeHGlobal(out_PalmPos_ptr);
                        return imgInfo;
                    }
                    else
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "No info in record";
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Exception in getting NW_AN2K_Type15_RECORD.info: " + ex.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Builds a new native Type-15 record from the given values and, on success, stores its
        /// pointer in RecPtr and returns NW_AN2K_DLL_NO_ERROR. Failures return
        /// NW_AN2K_DLL_BAD_PARAMETER or NW_AN2K_DLL_EXCEPTION. Every failure up to and including a
        /// failed native call leaves RecPtr unchanged. A null or empty image is accepted and is
        /// sent as a zero pointer with size 0.
        /// </summary>
        public Int32 NW_image2ETFStype_15(
            /*Gray scale image buffer*/Byte[] ImagePtr,
            /*Size of data in buffer*/Int32 ImageSize,
            /*Graylevel image width*/Int32 w,
            /*Graylevel image height*/Int32 h,
            /*Pixel depth*/Byte PixelDepth,
            /*Resolution in pixels per mm*/Double Resolution_ppmm,
            /*Compression Type: WSQ20 for WSQ compression, or "NONE" for uncompressed.*/String ImageCompression,
            /*Scanned, live, or unknown digitally captured palm (0=scanned,1=live,2=unknown)*/Int32 ImageImpression,
            /*Palm Source*/String source_str,
            /*Comments*/String comment,
            /*Palm position*/String PalmPosition,
            /*List of palm qualities*/List<NW_AN2K_PALM_QUAL> PalmQualitiesList
            )
        {
            try
            {
                IntPtr pImagePtr;
                // The slot that will receive the new record pointer from the native call. It is
                // allocated first, so each early return below frees it.
                IntPtr pRecPtr = An2k_Utils.MarshalToPointer(IntPtr.Zero);
                // Only ImageCompression and PalmPosition are checked for null; source_str and
                // comment are passed to the native call as given.
                if (ImageCompression == null || PalmPosition == null)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Bad Image Compression or Palm Position";
                    Marshal.FreeHGlobal(pRecPtr);
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER;
                }
                Int32 res;
                // Only the first ImageSize bytes are copied to unmanaged memory. A 1000-byte array
                // with ImageSize 800 sends 800 bytes, while ImageSize 1200 is rejected as
                // BAD_PARAMETER.
                if ((ImagePtr != null) && ((ImageSize > 0)))
                {
                    if (ImagePtr.Length < ImageSize)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Number Of pixels less than ImageSize";
                        Marshal.FreeHGlobal(pRecPtr);
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER;
                    }
                    pImagePtr = Marshal.AllocHGlobal(ImageSize);
                    if (pImagePtr == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot allocate memory";
                        Marshal.FreeHGlobal(pRecPtr);
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    Marshal.Copy(ImagePtr, 0, pImagePtr, ImageSize);
                }
                else
                {
                    // A null array and a non-positive size both become a zero pointer with size 0,
                    // so the native call never gets a size without a buffer.
                    pImagePtr = IntPtr.Zero;
                    ImageSize = 0;
                }

                AN2K_PalmQualityList pal;
                IntPtr pin_palmqual_ptr = IntPtr.Zero;
                if ((PalmQualitiesList != null) && (PalmQualitiesList.Count > 0))
                {
                    // CreatePalmQualListFromNETList signals failure with AlgorhythmsNumber 0. A
                    // nonempty input list that converts to zero entries is therefore an error, and
                    // the image copy is released before returning.
                    pal = An2k_Utils.CreatePalmQualListFromNETList(PalmQualitiesList);
                    if (pal.AlgorhythmsNumber == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero))
                            Marshal.FreeHGlobal(pImagePtr);
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create PALM quality list";
                        Marshal.FreeHGlobal(pRecPtr);
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pin_palmqual_ptr = An2k_Utils.MarshalToPointer(pal);
                }
                else
                {
                    // With no list, pin_palmqual_ptr stays zero, and AlgorhythmsNumber 0 makes the
                    // cleanup below skip FreeAllocatedMemForList.
                    pal = new AN2K_PalmQualityList();
                    pal.AlgorhythmsNumber = 0;
                }

                res = An2kdll_NetWrapper.image2ETFStype_15(pRecPtr, pImagePtr, ImageSize, w, h, PixelDepth, Resolution_ppmm, ImageCompression, ImageImpression, source_str, comment, PalmPosition, pin_palmqual_ptr);
                // The unmanaged input copies are freed right after the native call, whatever its
                // result. FreeHGlobal on a zero pin_palmqual_ptr has no effect, so the free at the
                // end of this block also covers the no-list case.
                if (!pImagePtr.Equals(IntPtr.Zero))
                    Marshal.FreeHGlobal(pImagePtr);
                // Hands pal.Algorhythms and its count to FreeAllocatedMemForList, the counterpart
                // to the conversion above; the block holding pal itself is freed separately
                // through pin_palmqual_ptr.
                if (pal.AlgorhythmsNumber > 0)
                {
                    An2k_Utils.FreeAllocatedMemForList(pal.Algorhythms, pal.AlgorhythmsNumber);
                }
                Marshal.FreeHGlobal(pin_palmqual_ptr);
                if (res != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level image2ETFStype_15 function";
                    Marshal.FreeHGlobal(pRecPtr);
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
                // The native call wrote the new record pointer into the slot pRecPtr.
                RecPtr = (IntPtr)An2k_Utils.MarshalToStruct(pRecPtr, typeof(IntPtr));
                Marshal.FreeHGlobal(pRecPtr);
                // A zero pointer read back here means the native side reported success without a
                // record. RecPtr is then already zero, so Info will return null until a later call
                // succeeds.
                if (RecPtr == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level MarshalToStruct function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
            }
            catch (Exception ex)
            {
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_image2ETFStype_15: " + ex.Message;
                return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
            }
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }

        /// <summary>
        /// Changes the record already at RecPtr with a new image, size, dimensions, resolution and
        /// quality list. The record is copied into a managed AN2K_Record, updated by ref in the
        /// native call, and then written back, with RecPtr replaced by the pointer MarshalToPointer
        /// returns. Pixel depth, compression, impression, source, comment and palm position are not
        /// parameters here.
        /// </summary>
        public Int32 NW_UpdateETFStype_15(
            /*Gray scale image buffer*/Byte[] ImagePtr,
            /*Size of data in buffer*/Int32 ImageSize,
            /*Graylevel image width*/Int32 w,
            /*Graylevel image height*/Int32 h,
            /*Resolution in pixels per mm*/Double Resolution_ppmm,
            /*List of palm qualities*/List<NW_AN2K_PALM_QUAL> PalmQualitiesList
            )
        {
            try
            {
                IntPtr pImagePtr = IntPtr.Zero;
                Int32 res = 0;
                // Follows the same image rules as NW_image2ETFStype_15. A null array or a
                // non-positive size sends a zero pointer with size 0, and an array shorter than
                // ImageSize is rejected before anything is allocated.
                if ((ImagePtr != null) && ((ImageSize > 0)))
                {
                    if (ImagePtr.Length < ImageSize)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Number Of pixels less than ImageSize";
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER;
                    }
                    pImagePtr = Marshal.AllocHGlobal(ImageSize);
                    if (pImagePtr == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot allocate memory";
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    Marshal.Copy(ImagePtr, 0, pImagePtr, ImageSize);
                }
                else
                {
                    pImagePtr = IntPtr.Zero;
                    ImageSize = 0;
                }

                AN2K_PalmQualityList pal;
                IntPtr pin_palmqual_ptr = IntPtr.Zero;
                if ((PalmQualitiesList != null) && (PalmQualitiesList.Count > 0))
                {
                    // Follows the same list rule: a nonempty list that converts to zero entries is
                    // an error, and the image copy made above is freed before returning.
                    pal = An2k_Utils.CreatePalmQualListFromNETList(PalmQualitiesList);
                    if (pal.AlgorhythmsNumber == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero))
                            Marshal.FreeHGlobal(pImagePtr);
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create PALM quality list";
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pin_palmqual_ptr = An2k_Utils.MarshalToPointer(pal);
                }
                else
                {
                    pal = new AN2K_PalmQualityList();
                    pal.AlgorhythmsNumber = 0;
                }

                // A managed copy of the current record. The native call updates this copy through
                // ref, which is why RecPtr is reassigned after the call instead of being read
                // again.
                AN2K_Record DataRecord = (AN2K_Record)An2k_Utils.MarshalToStruct(RecPtr, typeof(AN2K_Record));


                res = An2kdll_NetWrapper.UpdateETFStype_15(ref DataRecord, pImagePtr, ImageSize, w, h, Resolution_ppmm, pin_palmqual_ptr);
                if (!pImagePtr.Equals(IntPtr.Zero))
                    Marshal.FreeHGlobal(pImagePtr);
                if (pal.AlgorhythmsNumber > 0)
                {
                    An2k_Utils.FreeAllocatedMemForList(pal.Algorhythms, pal.AlgorhythmsNumber);
                }
                Marshal.FreeHGlobal(pin_palmqual_ptr);
                if (res != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level UpdateETFStype_15 function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
                // Reached only when the native call succeeded, so a failed update leaves RecPtr
                // pointing at the record as it was.
                RecPtr = An2k_Utils.MarshalToPointer(DataRecord);
                if (RecPtr == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level MarshalToStruct function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
            }
            catch (Exception ex)
            {
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_image2ETFStype_15: " + ex.Message;
                return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
            }
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }
    }
}
