/*
 * Moves Type-4 record data between managed code and the native AN2K library through the record
 * pointer RecPtr inherited from NW_AN2K_RECORD. NW_image2ETFStype_4 copies a managed image into
 * unmanaged memory and has the native side build a record from it together with the impression,
 * finger position, resolution, dimensions and compression. It then stores the returned pointer in
 * RecPtr, and the Info getter reads that record back into a NW_AN2K_Type4_StoredInfo. A private
 * update routine replaces the image, size, resolution and dimensions of the record at RecPtr.
 * Failures return null or a status code and write a message to the shared
 * NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING.
 */
using System;
using System.Runtime.InteropServices;
using An2k_Net_Wrapper_Utilities;
using System.Collections.Generic;

namespace AN2K_NET_WRAPPER
{
    /// <summary>
    /// Result holder filled by Info. Resolution here is an integer in pixels per inch, and
    /// finger_position_list holds the native finger positions as decimal strings. ImageSize keeps
    /// the reported size even when ImagePtr is null.
    /// </summary>
    public class NW_AN2K_Type4_StoredInfo
    {
        public byte[] ImagePtr;
        public Int32 ImageSize;
        public string ImageCompression;
        public Int32 ImageImpression;
        public Int32 ImageResolution;
        public Int32 w, h;

        public List<String> finger_position_list;
    }

    public class NW_AN2K_Type4_RECORD : NW_AN2K_RECORD
    {
        /// <summary>
        /// Uses the same read pattern as the Type-15 Info getter. It marshals the record from
        /// RecPtr, calls the native getter with a pointer slot for the image and a 10-byte buffer
        /// for the compression name, copies the results into managed objects, and then releases the
        /// native and unmanaged memory. It returns null, with the shared error string set, on any
        /// failure.
        /// </summary>
        public NW_AN2K_Type4_StoredInfo Info
        {
            get
            {
                try
                {
                    if (RecPtr != IntPtr.Zero)
                    {
                        AN2K_Record DataRecord = (AN2K_Record)An2k_Utils.MarshalToStruct(RecPtr, typeof(AN2K_Record));
                        Int32 out_w, out_h, wsq_imp;
                        Int32 out_ppi;
                        Int32 out_image_size;

                        IntPtr out_image_ptr = IntPtr.Zero;
                        // A pointer slot that starts as zero and receives the address of the
                        // native image buffer.
                        IntPtr pin_out_image_ptr = An2k_Utils.MarshalToPointer(out_image_ptr);

                        IntPtr comp_algo_ptr = Marshal.AllocHGlobal(10);
                        // Passed as an out argument to the native getter, which supplies the
                        // finger positions.
                        Int32[] out_finger_position = new Int32[6];

                        Int32 res = An2kdll_NetWrapper.Get_EFTStype4_Info(ref DataRecord, pin_out_image_ptr, out out_image_size, out wsq_imp, out_finger_position, out out_ppi, out out_w, out out_h, comp_algo_ptr);
                        if (res != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                        {
                            NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Get_EFTStype4_Info returned: " + res;
                            // The error path frees the image slot and the compression buffer, the
                            // two unmanaged blocks allocated above.
                            Marshal.FreeHGlobal(pin_out_image_ptr); Marshal.FreeHGlobal(comp_algo_ptr);
                            return null;
                        }
                        NW_AN2K_Type4_StoredInfo imgInfo = new NW_AN2K_Type4_StoredInfo();
                        {
                            imgInfo.finger_position_list = new List<string>();
                            // Each returned position becomes its decimal string in array order, so
                            // a value of 3 becomes "3". The list gets one entry per element of the
                            // array as it stands after the call.
                            for (int i = 0; i < out_finger_position.Length; i++)
                            {
                                imgInfo.finger_position_list.Add(out_finger_position[i].ToString());
                            }
                        }

                        imgInfo.h = out_h;
                        // Reads the compression name with the same 10-byte length the buffer was
                        // allocated with.
                        imgInfo.ImageCompression = An2k_Utils.GetStringFromIntPtr(comp_algo_ptr, 10);
                        imgInfo.ImageImpression = wsq_imp;
                        // The pointer slot is read only when the reported size is positive.
                        // Otherwise ImagePtr is null and out_image_ptr stays zero, so no native
                        // buffer is freed below.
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
                        imgInfo.ImageResolution = out_ppi;
                        imgInfo.ImageSize = out_image_size;
                        imgInfo.w = out_w;

                        // The native buffer is released only after its bytes have been copied into
                        // the managed array; the slot and the compression buffer are then freed
                        // with FreeHGlobal.
                        if (!out_image_ptr.Equals(IntPtr.Zero)) An2kdll_NetWrapper.free_ANSI_NIST_buffer(out_image_ptr);
                        Marshal.FreeHGlobal(pin_out_image_ptr);
                        Marshal.FreeHGlobal(comp_algo_ptr);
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
        /// Builds a new native Type-4 record and stores its pointer in RecPtr on success.
        /// finger_position is parsed with Int32.Parse before any unmanaged memory is allocated, so
        /// a null or non-numeric string throws into the catch and returns NW_AN2K_DLL_EXCEPTION
        /// with nothing to release. The parsed value is passed on without a range check here.
        /// </summary>
        public Int32 NW_image2ETFStype_4(
            /* Gray scale image buffer*/Byte[] ImagePtr,
            /*Size of data in buffer*/Int32 ImageSize,
            /*Implies how scanned image was captured. 0=Scanned or printed, 1=live, 2=unknown*/Int32 ImageImpression,
            /*Finger position from 0 to 10*/String finger_position,
            /*resolution in pixels per inch*/Int32 ImageResolution,
            /*Graylevel image width*/Int32 w,
            /*Graylevel image height*/Int32 h,
            /*Compression algorithm - WSQ20 or NONE*/String ImageCompression
            )
        {
            try
            {
                Int32 FingerPosition = Int32.Parse(finger_position);
                IntPtr pImagePtr;
                // The slot that receives the new record pointer; each early return after this
                // point frees it.
                IntPtr pRecPtr = An2k_Utils.MarshalToPointer(IntPtr.Zero);
                if (ImageCompression == null)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Bad Image Compression";
                    Marshal.FreeHGlobal(pRecPtr);
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER;
                }
                Int32 res;
                // Only the first ImageSize bytes are copied: a 600-byte array with ImageSize 500
                // sends 500 bytes, while ImageSize 700 returns BAD_PARAMETER. A null array or
                // non-positive size sends a zero pointer with size 0.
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
                    pImagePtr = IntPtr.Zero;
                    ImageSize = 0;
                }

                // The image copy is freed right after the native call, whatever res is; the record
                // slot is kept until the result is known.
                res = An2kdll_NetWrapper.image2ETFStype_4(pRecPtr, pImagePtr, ImageSize, ImageImpression, FingerPosition, ImageResolution, w, h, ImageCompression);
                if (!pImagePtr.Equals(IntPtr.Zero))
                    Marshal.FreeHGlobal(pImagePtr);

                if (res != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level image2ETFStype_4 function";
                    Marshal.FreeHGlobal(pRecPtr);
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
                // Reads the record pointer that the native call wrote into the slot, then frees
                // the slot. A zero result leaves RecPtr zero and returns EXCEPTION, after which
                // Info returns null.
                RecPtr = (IntPtr)An2k_Utils.MarshalToStruct(pRecPtr, typeof(IntPtr));
                Marshal.FreeHGlobal(pRecPtr);
                if (RecPtr == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level MarshalToStruct function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
            }
            catch (Exception ex)
            {
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_image2ETFStype_4: " + ex.Message;
                return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
            }
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }

        /// <summary>
        /// Private update of the existing record's image, size, resolution and dimensions,
        /// following NW_UpdateETFStype_15 without a quality list. The record at RecPtr is copied
        /// into a managed struct and updated by ref, and RecPtr is then replaced with
        /// MarshalToPointer's result. Failures before or in the native call leave RecPtr unchanged.
        /// </summary>
        private Int32 NW_UpdateETFStype_4(
            /*Gray scale image buffer*/Byte[] ImagePtr,
            /*Size of data in buffer*/Int32 ImageSize,
            /*resolution in pixels per inch*/Int32 ImageResolution,
            /*Graylevel image width*/Int32 w,
            /*Graylevel image height*/ Int32 h)
        {
            try
            {
                IntPtr pImagePtr;
                Int32 res;
                // Uses the same image rules as creation: an array shorter than ImageSize is
                // rejected before allocation, and a null array or non-positive size becomes a zero
                // pointer with size 0.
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

                // A managed copy of the current record, passed by ref so the native call can
                // update it before it is written back.
                AN2K_Record DataRecord = (AN2K_Record)An2k_Utils.MarshalToStruct(RecPtr, typeof(AN2K_Record));
                res = An2kdll_NetWrapper.UpdateETFStype_4(ref DataRecord, pImagePtr, ImageSize, ImageResolution, w, h);

                if (!pImagePtr.Equals(IntPtr.Zero))
                    Marshal.FreeHGlobal(pImagePtr);

                if (res != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level UpdateETFStype_4 function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }

                // Reached only after a successful native call, so RecPtr changes only when the
                // update itself succeeded.
                RecPtr = An2k_Utils.MarshalToPointer(DataRecord);
                if (RecPtr.Equals(IntPtr.Zero))
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level MarshalToStruct function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
            }
            catch (Exception ex)
            {
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_UpdateETFStype_4: " + ex.Message;
                return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
            }
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }
    }
}
