/*
 * Wraps a native type-14 record reached through the inherited RecPtr and converts between it and
 * managed values in both directions. The Info getter hands the native reader out-parameters,
 * fixed-size string buffers and pointer slots. It copies every string, label, list and the image
 * into a new NW_AN2K_Type14_StoredInfo and then releases the native memory. NW_image2ETFStype_14
 * works the other way: it copies the image bytes and the five optional managed lists into
 * unmanaged memory, lets the native call build a record, and stores the returned pointer in
 * RecPtr. NW_UpdateETFStype_14 uses the same marshalling against the RecPtr already held. Failures
 * come back as null or an error code, with a message left in
 * NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using An2k_Net_Wrapper_Utilities;

namespace AN2K_NET_WRAPPER
{
    /// <summary>
    /// Class that represents AN2k record of type 14.
    /// </summary>
    public class NW_AN2K_Type14_RECORD : NW_AN2K_RECORD
    {
        /// <summary>
        /// Property that returns the Type14_StoredInfo of current record.
        /// </summary>
        public NW_AN2K_Type14_StoredInfo Info
        {
            // Each read calls the native library again and builds a fresh object, copying the
            // whole image each time, so a caller that needs the values more than once should keep
            // the result. The getter returns null in three cases: RecPtr is zero, the native call
            // fails, or an exception is thrown. Each case leaves its own message in the shared
            // exception string.
            get
            {
                // Any exception raised while marshalling is caught below and turned into a null
                // result with the exception text in the shared message.
                try
                {
                    // A zero RecPtr means no native record is attached, for example before
                    // NW_image2ETFStype_14 has succeeded. That case skips to the else branch,
                    // which reports "No info in record".
                    if (RecPtr != IntPtr.Zero)
                    {
                        // A managed copy of the struct at RecPtr is what gets passed by ref to the
                        // native reader, rather than RecPtr itself.
                        AN2K_Record rec = (AN2K_Record)An2k_Utils.MarshalToStruct(RecPtr, typeof(AN2K_Record));
                        IntPtr pImagePtr = IntPtr.Zero;
                        // This slot receives the address of the native image buffer. It is read
                        // back further down only when ImageSize is positive, and it is freed with
                        // FreeHGlobal on every path that reaches the end or the failure branch.
                        IntPtr pImagePtrPtr = An2k_Utils.MarshalToPointer(pImagePtr);
                        int ImageSize;
                        int w;
                        int h;
                        int PixelDepth;
                        double Resolution_ppmm;
                        // The three string buffers have fixed sizes of 10, 44 and 136 bytes. The
                        // same sizes are passed to GetStringFromIntPtr when the strings are read
                        // back, so a change to one allocation must be matched in that call.
                        IntPtr pImageCompression = Marshal.AllocHGlobal(10);
                        IntPtr pSource_str = Marshal.AllocHGlobal(44);
                        IntPtr pComment = Marshal.AllocHGlobal(136);
                        int ImageImpression;
                        IntPtr pAmp_list_ptr = IntPtr.Zero;
                        // Each of the five lists comes back through its own pointer slot, which
                        // starts out holding zero. After the call, a zero read back from a slot
                        // means the record has no such list, and an empty managed list is used in
                        // its place.
                        IntPtr pAmpPtrPtr = An2k_Utils.MarshalToPointer(pAmp_list_ptr);
                        IntPtr pSeg_list_ptr = IntPtr.Zero;
                        IntPtr pSegPtrPtr = An2k_Utils.MarshalToPointer(pSeg_list_ptr);
                        IntPtr pQuality_list_ptr = IntPtr.Zero;
                        IntPtr pQualityPtrPtr = An2k_Utils.MarshalToPointer(pQuality_list_ptr);
                        IntPtr pAltQual_list_ptr = IntPtr.Zero;
                        IntPtr pAltQualPtrPtr = An2k_Utils.MarshalToPointer(pAltQual_list_ptr);
                        IntPtr pAltQual2_list_ptr = IntPtr.Zero;
                        IntPtr pAltQual2PtrPtr = An2k_Utils.MarshalToPointer(pAltQual2_list_ptr);
                        // The labels come back as six fixed slots of three bytes each, 18 bytes in
                        // all. The loop below walks them with an index of i * 3.
                        IntPtr pFinger_position = Marshal.AllocHGlobal(6 * 3);


                        // One native call fills the out values, the three string buffers, the
                        // label buffer and all five list slots at once.
                        int nRes =
                            An2kdll_NetWrapper.Get_EFTStype14_Info(ref rec,
                                                               pImagePtrPtr,
                                                               out ImageSize, out w, out h,
                                                               out PixelDepth, out Resolution_ppmm,
                                                               pImageCompression,
                                                               out ImageImpression,
                                                               pSource_str,
                                                               pComment,
                                                               pFinger_position,
                                                               pAmpPtrPtr,
                                                               pSegPtrPtr,
                                                               pQualityPtrPtr,
                                                               pAltQualPtrPtr,
                                                               pAltQual2PtrPtr);


                        // Any code other than NW_AN2K_DLL_NO_ERROR counts as failure, and the
                        // failure message includes the numeric code.
                        if (nRes != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                        {

                            NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Get_EFTStype14_Info returned: " + nRes;
                            // On a native failure, the buffers and slots are freed, null is returned
                            // and the error code is kept in the shared exception string for the
                            // caller to inspect.
                            Marshal.FreeHGlobal(pImageCompression); Marshal.FreeHGlobal(pSource_str); Marshal.FreeHGlobal(pComment);
                            Marshal.FreeHGlobal(pFinger_position); Marshal.FreeHGlobal(pImagePtrPtr); Marshal.FreeHGlobal(pAmpPtrPtr);
                            Marshal.FreeHGlobal(pSegPtrPtr); Marshal.FreeHGlobal(pQualityPtrPtr); Marshal.FreeHGlobal(pAltQualPtrPtr);
                            Marshal.FreeHGlobal(pAltQual2PtrPtr);
                            return null;
                        }


                        //Copy finger_position in IntPtr to List<string> safely

                        byte[] AllLabels = new byte[6 * 3];
                        // All 18 bytes are copied into a managed array before the unmanaged buffer
                        // is freed on the next line. After that point the labels can only be read
                        // from AllLabels.
                        Marshal.Copy(pFinger_position, AllLabels, 0, 6 * 3);
                        Marshal.FreeHGlobal(pFinger_position);
                        List<string> finger_position_list = new List<string>();

                        // Labels are taken in order and the loop stops at the first slot whose
                        // first byte is zero. For example, if slots 0 and 1 are set and slot 2
                        // starts with a zero byte, only two labels are returned and slots 3 to 5
                        // are ignored, whatever they hold. Each label takes its three bytes as
                        // characters, less the NULs that pad it.
                        for (int i = 0; i < 6; i++)
                        {
                            if (AllLabels[i * 3] > 0)
                            {
                                string curLabel = "";
                                curLabel += (char)AllLabels[i * 3];
                                curLabel += (char)AllLabels[i * 3 + 1];
                                curLabel += (char)AllLabels[i * 3 + 2];
                                // The three bytes become one string before trailing NULs are
                                // trimmed. For example, '1', '3', 0 gives "13", and '2', 0, 0
                                // gives "2".
                                finger_position_list.Add(curLabel.TrimEnd('\0'));
                            }
                            else
                                break;
                                
                        }


                        // This reads out the native list pointer that was stored in the slot. The
                        // slot itself is freed at once, while the list it points to stays native
                        // until the matching free call below.
                        pAmp_list_ptr = (IntPtr)An2k_Utils.MarshalToStruct(pAmpPtrPtr, typeof(IntPtr));
                        Marshal.FreeHGlobal(pAmpPtrPtr);

                        AN2K_FingerAmpList amp_list;
                        List<NW_AN2K_FING_AMP> AmpsList;
                        
                        // The order matters. CreateNETListFromAmpList has to finish reading the
                        // native list into managed objects before free_ANSI_NIST_amp_list releases
                        // it, and the native list is freed only when a non-zero pointer was
                        // returned.
                        if (!pAmp_list_ptr.Equals(IntPtr.Zero))
                        {
                            amp_list = (AN2K_FingerAmpList)An2k_Utils.MarshalToStruct(pAmp_list_ptr, typeof(AN2K_FingerAmpList));
                            AmpsList = An2k_Utils.CreateNETListFromAmpList(amp_list);

                            An2kdll_NetWrapper.free_ANSI_NIST_amp_list(pAmp_list_ptr);
                        }
                        else
                        {
                            amp_list = new AN2K_FingerAmpList();
                            amp_list.num_fingers = 0;
                            // A missing list becomes an empty, non-null managed list, so users of
                            // Info can iterate it without a null check.
                            AmpsList = new List<NW_AN2K_FING_AMP>();
                            
                        }

                        // This uses the same read, convert and free sequence as the amputation
                        // list, with free_FOUR_FING_BOUND as the matching native release.
                        pSeg_list_ptr = (IntPtr)An2k_Utils.MarshalToStruct(pSegPtrPtr, typeof(IntPtr));
                        Marshal.FreeHGlobal(pSegPtrPtr);
                        AN2K_FourFingBound seg_list;
                        List<NW_AN2K_FING_SEGMENT> SegsList;
                        if (!pSeg_list_ptr.Equals(IntPtr.Zero))
                        {
                            seg_list = (AN2K_FourFingBound)An2k_Utils.MarshalToStruct(pSeg_list_ptr, typeof(AN2K_FourFingBound));
                            SegsList = An2k_Utils.CreateNETListFromSegmList(seg_list);

                            An2kdll_NetWrapper.free_FOUR_FING_BOUND(pSeg_list_ptr);

                        }
                        else
                        {
                            seg_list = new AN2K_FourFingBound();
                            seg_list.num_fingers = 0;
                            SegsList = new List<NW_AN2K_FING_SEGMENT>();
                        }

                        // The NFIQ quality list follows the same sequence and is released with
                        // free_FOUR_FING_QUALITY after conversion.
                        pQuality_list_ptr = (IntPtr)An2k_Utils.MarshalToStruct(pQualityPtrPtr, typeof(IntPtr));
                        Marshal.FreeHGlobal(pQualityPtrPtr);
                        AN2K_FourFingerQuality qual_list;
                        List<NW_AN2K_FING_QUALITY> NFIQList;
                        if (!pQuality_list_ptr.Equals(IntPtr.Zero))
                        {
                            qual_list = (AN2K_FourFingerQuality)An2k_Utils.MarshalToStruct(pQuality_list_ptr, typeof(AN2K_FourFingerQuality));
                            NFIQList = An2k_Utils.CreateNETListFromNfiqList(qual_list);

                            An2kdll_NetWrapper.free_FOUR_FING_QUALITY(pQuality_list_ptr);
                        }
                        else
                        {
                            qual_list = new AN2K_FourFingerQuality();
                            qual_list.num_fingers = 0;
                            NFIQList = new List<NW_AN2K_FING_QUALITY>();
                        }


                        // The first alternate-quality slot becomes segmentation_quality_list. This
                        // matches the create and update calls, which pass the segmentation quality
                        // pointer before the alternate quality pointer.
                        pAltQual_list_ptr = (IntPtr)An2k_Utils.MarshalToStruct(pAltQualPtrPtr, typeof(IntPtr));
                        Marshal.FreeHGlobal(pAltQualPtrPtr);
                        AN2K_AlternateQualityList altqual_list;
                        List<NW_AN2K_ALT_QUAL> SegQualList;
                        if (!pAltQual_list_ptr.Equals(IntPtr.Zero))
                        {
                            altqual_list = (AN2K_AlternateQualityList)An2k_Utils.MarshalToStruct(pAltQual_list_ptr, typeof(AN2K_AlternateQualityList));
                            SegQualList = An2k_Utils.CreateNETListFromAltQualList(altqual_list);

                            An2kdll_NetWrapper.free_ANSI_NIST_alt_qual_list(pAltQual_list_ptr);

                        }
                        else
                        {
                            altqual_list = new AN2K_AlternateQualityList();
                            altqual_list.num_fingers = 0;
                            SegQualList = new List<NW_AN2K_ALT_QUAL>();
                        }


                        // The second alternate-quality slot becomes alternate_quality_list. Both
                        // alternate-quality lists share the struct type, the converter and
                        // free_ANSI_NIST_alt_qual_list, so only their order in the native call
                        // tells them apart.
                        pAltQual2_list_ptr = (IntPtr)An2k_Utils.MarshalToStruct(pAltQual2PtrPtr, typeof(IntPtr));
                        Marshal.FreeHGlobal(pAltQual2PtrPtr);
                        AN2K_AlternateQualityList altqual2_list;
                        List<NW_AN2K_ALT_QUAL> AltQualList;
                        if (!pAltQual2_list_ptr.Equals(IntPtr.Zero))
                        {
                            altqual2_list = (AN2K_AlternateQualityList)An2k_Utils.MarshalToStruct(pAltQual2_list_ptr, typeof(AN2K_AlternateQualityList));
                            AltQualList = An2k_Utils.CreateNETListFromAltQualList(altqual2_list);

                            An2kdll_NetWrapper.free_ANSI_NIST_alt_qual_list(pAltQual2_list_ptr);

                        }
                        else
                        {
                            altqual2_list = new AN2K_AlternateQualityList();
                            altqual2_list.num_fingers = 0;
                            AltQualList = new List<NW_AN2K_ALT_QUAL>();
                        }



                        // The result is assembled only after every native list has been converted
                        // and freed. From here on, only the image buffer, the image slot and the
                        // three string buffers still hold unmanaged memory.
                        NW_AN2K_Type14_StoredInfo retInfo = new NW_AN2K_Type14_StoredInfo();

                        retInfo.alternate_quality_list = AltQualList;
                        retInfo.amp_list = AmpsList;
                        // Each string is read back with the same length its buffer was allocated
                        // with.
                        retInfo.comment = An2k_Utils.GetStringFromIntPtr(pComment, 136);
                        retInfo.finger_position_list = finger_position_list;
                        retInfo.h = h;
                        retInfo.ImageCompression = An2k_Utils.GetStringFromIntPtr(pImageCompression, 10);
                        retInfo.ImageImpression = ImageImpression;
                        // Image bytes are copied only when ImageSize is positive and the native
                        // pointer is non-zero. Otherwise ImagePtr is null while ImageSize still
                        // carries the native value. For example, a size of 0 gives a null array
                        // and ImageSize 0.
                        if (ImageSize > 0)
                        {
                            pImagePtr = (IntPtr)An2k_Utils.MarshalToStruct(pImagePtrPtr, typeof(IntPtr));
                            if (!pImagePtr.Equals(IntPtr.Zero))
                            {
                                //Copy pImagePtr in IntPtr to byte[] safely
                                retInfo.ImagePtr = new byte[ImageSize];
                                // The bytes are copied into a managed array sized to ImageSize, so
                                // the native buffer can be released a few lines below without
                                // affecting the returned object.
                                Marshal.Copy(pImagePtr, retInfo.ImagePtr, 0, ImageSize);
                            }
                            else
                                retInfo.ImagePtr = null;

                        }
                        else
                            retInfo.ImagePtr = null;
                        retInfo.ImageSize = ImageSize;
                        retInfo.NFIQ_quality_list = NFIQList;
                        retInfo.PixelDepth = PixelDepth;
                        retInfo.Resolution_ppmm = Resolution_ppmm;
                        retInfo.segmentation_list = SegsList;
                        retInfo.segmentation_quality_list = SegQualList;
                        retInfo.source_str = An2k_Utils.GetStringFromIntPtr(pSource_str, 44);
                        retInfo.w = w;

                        // pImagePtr is non-zero only if it was read back in the image branch
                        // above. The native image buffer is therefore released only when one was
                        // received, and only after its bytes were copied.
                        if (!pImagePtr.Equals(IntPtr.Zero))
                        {
                            An2kdll_NetWrapper.free_ANSI_NIST_buffer(pImagePtr);
                        }

                        // The image slot and the string buffers are freed last, after the strings
                        // have been read. The label buffer and the list slots were already
                        // released earlier.
                        Marshal.FreeHGlobal(pImagePtrPtr);
                        Marshal.FreeHGlobal(pImageCompression);
                        Marshal.FreeHGlobal(pSource_str);
                        Marshal.FreeHGlobal(pComment);

                        return retInfo;

                    }
                    else
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "No info in record";
                    // This is reached only from the else branch, that is, when RecPtr is zero.
                    return null;
                }
                catch (Exception e)
                {
                    // The exception message is prefixed with the property name so the shared error
                    // string shows where it came from.
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Exception in getting NW_AN2K_Type14_RECORD.info: " + e.Message;
                    return null;
                }

            }
        }

        /// <summary>
        /// Wrapper around LFS function image2ETFStype_14()
        /// </summary>
        public int NW_image2ETFStype_14(byte[] ImagePtr, int ImageSize, int w, int h, byte PixelDepth, double Resolution_ppmm,
            string ImageCompression, int ImageImpression, string source_str,  string comment, string finger_position,
            List<NW_AN2K_FING_AMP> amp_list
            ,List<NW_AN2K_FING_SEGMENT> segmentation_list
            ,List<NW_AN2K_FING_QUALITY> NFIQ_quality_list
            ,List<NW_AN2K_ALT_QUAL> segmentation_quality_list
            ,List<NW_AN2K_ALT_QUAL> alternate_quality_list
        )
        {
            // Every path returns an NW_AN2K_ERRORS code: NW_AN2K_DLL_NO_ERROR on success,
            // NW_AN2K_DLL_BAD_PARAMETER for rejected arguments, and NW_AN2K_DLL_EXCEPTION for
            // conversion, native or runtime failures. Each failure also sets the shared message.
            try
            {

                // Only ImageCompression and finger_position are checked for null here. source_str
                // and comment are passed to the native call as they are.
                if (ImageCompression == null || finger_position == null)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Bad Image Compression or Finger Position";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER;
                }


                IntPtr pImagePtr;
                // A null array or a non-positive ImageSize means no image. The pointer stays zero
                // and ImageSize is forced to 0, so, for example, ImagePtr null with ImageSize 500
                // passes a size of 0 to the native call.
                if (ImagePtr != null && ImageSize > 0)
                {
                    // The array may be longer than ImageSize, and then only its first ImageSize
                    // bytes are copied. For example, a 1000-byte array with ImageSize 800 copies
                    // 800 bytes, while ImageSize 1200 is rejected as a bad parameter.
                    if (ImagePtr.Length < ImageSize)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Number Of pixels less than ImageSize";
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER;
                    }
                    // This unmanaged copy of the image belongs to this method. It is freed after
                    // the native call, or on any list-conversion failure before it.
                    pImagePtr = Marshal.AllocHGlobal(ImageSize);
                    if (pImagePtr == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot allocate memory";
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    else
                        Marshal.Copy(ImagePtr, 0, pImagePtr, ImageSize);
                }
                else
                {
                    pImagePtr = IntPtr.Zero;
                    ImageSize = 0;

                }

                // The five optional lists follow the same pattern. A null or empty list leaves its
                // pointer at zero and its struct at num_fingers 0. A non-empty list is converted,
                // and a converted result with num_fingers 0 is treated as a failed conversion.
                AN2K_FingerAmpList psMem_amp_list;

                IntPtr pAmpList_ptr = IntPtr.Zero;

                if (amp_list != null && amp_list.Count > 0)
                {
                    psMem_amp_list = An2k_Utils.CreateAmpListFromNETList(amp_list);
                    // When a conversion fails, the method frees the image copy and then the finger
                    // memory of every list built before this one. Each later check in the sequence
                    // therefore frees one more list than the check before it.
                    if (psMem_amp_list.num_fingers == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero)) Marshal.FreeHGlobal(pImagePtr);
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create amputation list";

                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    // The native struct is marshalled to a pointer that is passed to the native
                    // call. It is released with FreeHGlobal after the call, together with the
                    // other list pointers.
                    pAmpList_ptr = An2k_Utils.MarshalToPointer(psMem_amp_list);

                }
                else
                {
                    // Setting num_fingers to 0 is what makes every later cleanup step skip
                    // FreeAllocatedMemForList for a list that was not supplied.
                    psMem_amp_list = new AN2K_FingerAmpList();
                    psMem_amp_list.num_fingers = 0;
                }

                AN2K_FourFingBound psMem_seg_list;

                IntPtr pSegmList_ptr = IntPtr.Zero;

                // The segmentation list goes through the same steps. On failure it frees the image
                // copy and the amputation list's fingers if that list was built.
                if (segmentation_list != null && segmentation_list.Count > 0)
                {
                    psMem_seg_list = An2k_Utils.CreateSegmListFromNETList(segmentation_list);
                    if (psMem_seg_list.num_fingers == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero)) Marshal.FreeHGlobal(pImagePtr);
                        if (psMem_amp_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_amp_list.fingers, psMem_amp_list.num_fingers);

                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create segmentation list";

                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pSegmList_ptr = An2k_Utils.MarshalToPointer(psMem_seg_list);

                }
                else
                {
                    psMem_seg_list = new AN2K_FourFingBound();
                    psMem_seg_list.num_fingers = 0;
                }

                AN2K_FourFingerQuality psMem_fing_qual_list;

                IntPtr pFingQualList_ptr = IntPtr.Zero;

                // The NFIQ quality list is the third list. On failure it frees the image copy,
                // then the amputation and segmentation lists where present.
                if (NFIQ_quality_list != null && NFIQ_quality_list.Count > 0)
                {
                    psMem_fing_qual_list = An2k_Utils.CreateNfiqListFromNETList(NFIQ_quality_list);
                    if (psMem_fing_qual_list.num_fingers == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero)) Marshal.FreeHGlobal(pImagePtr);
                        if (psMem_amp_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_amp_list.fingers, psMem_amp_list.num_fingers);

                        if (psMem_seg_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_seg_list.fingers, psMem_seg_list.num_fingers);

                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create Nfiq quality list";

                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pFingQualList_ptr = An2k_Utils.MarshalToPointer(psMem_fing_qual_list);

                }
                else
                {
                    psMem_fing_qual_list = new AN2K_FourFingerQuality();
                    psMem_fing_qual_list.num_fingers = 0;
                }

                AN2K_AlternateQualityList psMem_seg_qual_list;

                IntPtr pSegQualList_ptr = IntPtr.Zero;

                // The segmentation quality list uses CreateAltQualListFromNETList, the same
                // converter that the alternate quality list uses below.
                if (segmentation_quality_list != null && segmentation_quality_list.Count > 0)
                {
                    psMem_seg_qual_list = An2k_Utils.CreateAltQualListFromNETList(segmentation_quality_list);
                    if (psMem_seg_qual_list.num_fingers == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero)) Marshal.FreeHGlobal(pImagePtr);
                        if (psMem_amp_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_amp_list.fingers, psMem_amp_list.num_fingers);

                        if (psMem_seg_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_seg_list.fingers, psMem_seg_list.num_fingers);

                        if (psMem_fing_qual_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_fing_qual_list.fingers, psMem_fing_qual_list.num_fingers);
                        
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create SEGMENTATION quality list";

                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pSegQualList_ptr = An2k_Utils.MarshalToPointer(psMem_seg_qual_list);

                }
                else
                {
                    psMem_seg_qual_list = new AN2K_AlternateQualityList();
                    psMem_seg_qual_list.num_fingers = 0;
                }

                AN2K_AlternateQualityList psMem_alt_qual_list;

                IntPtr pAltQualList_ptr = IntPtr.Zero;

                // The alternate quality list is the last list built. Its failure path releases the
                // image copy and all four earlier lists.
                if (alternate_quality_list != null && alternate_quality_list.Count > 0)
                {
                    psMem_alt_qual_list = An2k_Utils.CreateAltQualListFromNETList(alternate_quality_list);
                    if (psMem_alt_qual_list.num_fingers == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero)) Marshal.FreeHGlobal(pImagePtr);

                        if (psMem_amp_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_amp_list.fingers, psMem_amp_list.num_fingers);

                        if (psMem_seg_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_seg_list.fingers, psMem_seg_list.num_fingers);

                        if (psMem_fing_qual_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_fing_qual_list.fingers, psMem_fing_qual_list.num_fingers);

                        if (psMem_seg_qual_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_seg_qual_list.fingers, psMem_seg_qual_list.num_fingers);

                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create ALTERNATE quality list";

                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pAltQualList_ptr = An2k_Utils.MarshalToPointer(psMem_alt_qual_list);

                }
                else
                {
                    psMem_alt_qual_list = new AN2K_AlternateQualityList();
                    psMem_alt_qual_list.num_fingers = 0;
                }

                //Here we call low level lfs functions

                //Allocate the pointer for RecPtr
                IntPtr pRecPtr = Marshal.AllocHGlobal(IntPtr.Size);

                // The native function receives the image, its metadata and five list pointers,
                // where any pointer may be zero. On success it writes the address of the new
                // record into the pRecPtr slot.
                int nRes =
                    An2kdll_NetWrapper.image2ETFStype_14(pRecPtr, // IntPtr rec_ptr, // Output of the function
                                                     pImagePtr, // IntPtr pImagePtr, // Input: image
                                                     ImageSize, // int ImageSize, // Input: size of image
                                                     w, // int       w, // Image width
                                                     h, // int       h, // Image height
                                                     PixelDepth, //  byte      PixelDepth, // Image pixel depth
                                                     Resolution_ppmm, // double    Resolution_ppmm, // Image resolution pixel per mm
                                                     ImageCompression, // string    ImageCompression, // String of 4 chars of AnSi_Nist_ImageCompression values
                                                     ImageImpression, // int   ImageImpression,  // Number
                                                     source_str, // string    source_str, // String of up to 40 chars (20 is min)
                                                     comment, // string    comment, // String of up to 130 chars
                                                     finger_position, // string    finger_position, // String of in range of "1" - "9" 
                               pAmpList_ptr, // NULL or amputation list
                               pSegmList_ptr, // NULL or segmentation list
                               pFingQualList_ptr, // NULL or NFIQ quality list
                               pSegQualList_ptr, // NULL or segmentation quality list
                               pAltQualList_ptr); // NULL or alternate quality list


                // Input memory is released right after the call, before the result is checked. As
                // a result, neither the failure branch nor the success path below has anything
                // left to free except pRecPtr.
                if (!pImagePtr.Equals(IntPtr.Zero))
                    Marshal.FreeHGlobal(pImagePtr);

                if (psMem_amp_list.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(psMem_amp_list.fingers, psMem_amp_list.num_fingers);

                if (psMem_seg_list.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(psMem_seg_list.fingers, psMem_seg_list.num_fingers);

                if (psMem_fing_qual_list.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(psMem_fing_qual_list.fingers, psMem_fing_qual_list.num_fingers);

                if (psMem_seg_qual_list.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(psMem_seg_qual_list.fingers, psMem_seg_qual_list.num_fingers);

                if (psMem_alt_qual_list.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(psMem_alt_qual_list.fingers, psMem_alt_qual_list.num_fingers);
                // The marshalled list structs; a list not supplied left its pointer at zero.
                Marshal.FreeHGlobal(pAmpList_ptr); Marshal.FreeHGlobal(pSegmList_ptr); Marshal.FreeHGlobal(pFingQualList_ptr);
                Marshal.FreeHGlobal(pSegQualList_ptr); Marshal.FreeHGlobal(pAltQualList_ptr);

                // On a native failure the slot is freed without being read, and RecPtr keeps the
                // value it had before this call.
                if (nRes != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level image2ETFStype_14 function";
                    Marshal.FreeHGlobal(pRecPtr);
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }

                //Read the pointer from pRecPtr to RecPtr
                RecPtr = Marshal.ReadIntPtr(pRecPtr);
                Marshal.FreeHGlobal(pRecPtr);
                // A success code that still yields a zero record pointer is reported as an
                // exception.
                if (RecPtr == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level MarshalToStruct function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
            }
            catch (Exception e)
            {
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_image2ETFStype_14: " + e.Message;
                return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
            }
            // This is reached only when a non-zero record pointer has been stored in RecPtr. After
            // that, Info and NW_UpdateETFStype_14 operate on the new record.
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }

        /// <summary>
        /// Sends a new image, size, resolution and optional lists to the record at RecPtr, using
        /// the same marshalling and cleanup as NW_image2ETFStype_14. Unlike creation, it passes no
        /// compression, impression, source, comment, finger position or pixel depth values. RecPtr
        /// is passed as it is, so a record should already be attached, for example by a successful
        /// NW_image2ETFStype_14.
        /// </summary>
        public int NW_UpdateETFStype_14(
            byte[] ImagePtr, int ImageSize, int w, int h, double Resolution_ppmm,
            List<NW_AN2K_FING_AMP> amp_list
            ,List<NW_AN2K_FING_SEGMENT> segmentation_list
            ,List<NW_AN2K_FING_QUALITY> NFIQ_quality_list
            ,List<NW_AN2K_ALT_QUAL> segmentation_quality_list
            ,List<NW_AN2K_ALT_QUAL> alternate_quality_list)
        {
            // As in the create method, exceptions are turned into NW_AN2K_DLL_EXCEPTION with their
            // message stored in the shared error string.
            try
            {
                IntPtr pImagePtr;
                int nRes;
                // The image rules are the same as at creation. A null array or non-positive size
                // sends no image with size 0, and an array shorter than ImageSize is rejected as a
                // bad parameter.
                if (ImagePtr != null && ImageSize > 0)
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
                    else
                        Marshal.Copy(ImagePtr, 0, pImagePtr, ImageSize);
                }
                else
                {
                    pImagePtr = IntPtr.Zero;
                    ImageSize = 0;

                }
                // nRes starts out as success and is overwritten by the native update call.
                nRes = NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
                // Here each list struct is initialised with num_fingers 0 before its branch,
                // rather than in an else branch. The effect is the same: the cleanup after the
                // call skips lists that were not supplied.
                AN2K_FingerAmpList psMem_amp_list = new AN2K_FingerAmpList();
                psMem_amp_list.num_fingers = 0;
                IntPtr pAmpList_ptr = IntPtr.Zero;

                if (amp_list != null && amp_list.Count > 0)
                {
                    psMem_amp_list = An2k_Utils.CreateAmpListFromNETList(amp_list);
                    if (psMem_amp_list.num_fingers == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero)) Marshal.FreeHGlobal(pImagePtr);
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create amputation list";

                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pAmpList_ptr = An2k_Utils.MarshalToPointer(psMem_amp_list);
                }

                AN2K_FourFingBound psMem_seg_list = new AN2K_FourFingBound();
                psMem_seg_list.num_fingers = 0;
                IntPtr pSegmList_ptr = IntPtr.Zero;

                // The segmentation list follows the same pattern. On failure it frees the image
                // copy and an already built amputation list.
                if (segmentation_list != null && segmentation_list.Count > 0)
                {
                    psMem_seg_list = An2k_Utils.CreateSegmListFromNETList(segmentation_list);
                    if (psMem_seg_list.num_fingers == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero)) Marshal.FreeHGlobal(pImagePtr);
                        if (psMem_amp_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_amp_list.fingers, psMem_amp_list.num_fingers);

                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create segmentation list";

                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pSegmList_ptr = An2k_Utils.MarshalToPointer(psMem_seg_list);
                }

                AN2K_FourFingerQuality psMem_fing_qual_list = new AN2K_FourFingerQuality();
                psMem_fing_qual_list.num_fingers = 0;
                IntPtr pFingQualList_ptr = IntPtr.Zero;

                // The NFIQ quality list follows the same pattern. On failure it releases the image
                // copy and the two lists built before it.
                if (NFIQ_quality_list != null && NFIQ_quality_list.Count > 0)
                {
                    psMem_fing_qual_list = An2k_Utils.CreateNfiqListFromNETList(NFIQ_quality_list);
                    if (psMem_fing_qual_list.num_fingers == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero)) Marshal.FreeHGlobal(pImagePtr);
                        if (psMem_amp_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_amp_list.fingers, psMem_amp_list.num_fingers);

                        if (psMem_seg_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_seg_list.fingers, psMem_seg_list.num_fingers);

                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create Nfiq quality list";

                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pFingQualList_ptr = An2k_Utils.MarshalToPointer(psMem_fing_qual_list);

                }

                AN2K_AlternateQualityList psMem_seg_qual_list = new AN2K_AlternateQualityList();
                psMem_seg_qual_list.num_fingers = 0;
                IntPtr pSegQualList_ptr = IntPtr.Zero;

                // The segmentation quality list is passed fourth and alternate quality fifth, in
                // the same order the Info getter reads them back.
                if (segmentation_quality_list != null && segmentation_quality_list.Count > 0)
                {
                    psMem_seg_qual_list = An2k_Utils.CreateAltQualListFromNETList(segmentation_quality_list);
                    if (psMem_seg_qual_list.num_fingers == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero)) Marshal.FreeHGlobal(pImagePtr);
                        if (psMem_amp_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_amp_list.fingers, psMem_amp_list.num_fingers);

                        if (psMem_seg_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_seg_list.fingers, psMem_seg_list.num_fingers);

                        if (psMem_fing_qual_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_fing_qual_list.fingers, psMem_fing_qual_list.num_fingers);

                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create SEGMENTATION quality list";

                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pSegQualList_ptr = An2k_Utils.MarshalToPointer(psMem_seg_qual_list);

                }

                AN2K_AlternateQualityList psMem_alt_qual_list = new AN2K_AlternateQualityList();
                psMem_alt_qual_list.num_fingers = 0;
                IntPtr pAltQualList_ptr = IntPtr.Zero;
                if (alternate_quality_list != null && alternate_quality_list.Count > 0)
                {
                    psMem_alt_qual_list = An2k_Utils.CreateAltQualListFromNETList(alternate_quality_list);
                    // A failed alternate quality conversion frees the image copy and all four
                    // earlier lists before returning.
                    if (psMem_alt_qual_list.num_fingers == 0)
                    {
                        if (!pImagePtr.Equals(IntPtr.Zero)) Marshal.FreeHGlobal(pImagePtr);

                        if (psMem_amp_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_amp_list.fingers, psMem_amp_list.num_fingers);

                        if (psMem_seg_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_seg_list.fingers, psMem_seg_list.num_fingers);

                        if (psMem_fing_qual_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_fing_qual_list.fingers, psMem_fing_qual_list.num_fingers);

                        if (psMem_seg_qual_list.num_fingers > 0)
                            An2k_Utils.FreeAllocatedMemForList(psMem_seg_qual_list.fingers, psMem_seg_qual_list.num_fingers);

                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create ALTERNATE quality list";

                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    pAltQualList_ptr = An2k_Utils.MarshalToPointer(psMem_alt_qual_list);

                }

                //Here we call low level lfs functions
                nRes =
                    An2kdll_NetWrapper.UpdateETFStype_14(RecPtr, // IntPtr rec_ptr, // Record to update
                                                     pImagePtr, // IntPtr pImagePtr, // Input: image
                                                     ImageSize, // int ImageSize, // Input: size of image
                                                     w, // int       w, // Image width
                                                     h, // int       h, // Image height
                                                     Resolution_ppmm, // double    Resolution_ppmm, // Image resolution pixel per mm
                               pAmpList_ptr, // NULL or amputation list
                               pSegmList_ptr, // NULL or segmentation list
                               pFingQualList_ptr, // NULL or NFIQ quality list
                               pSegQualList_ptr, // NULL or segmentation quality list
                               pAltQualList_ptr); // NULL or alternate quality list


                // The image copy and the list memory are released whatever the native result, so
                // the failure branch below only has to set the message and return.
                if (!pImagePtr.Equals(IntPtr.Zero))
                    Marshal.FreeHGlobal(pImagePtr);

                if (psMem_amp_list.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(psMem_amp_list.fingers, psMem_amp_list.num_fingers);

                if (psMem_seg_list.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(psMem_seg_list.fingers, psMem_seg_list.num_fingers);

                if (psMem_fing_qual_list.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(psMem_fing_qual_list.fingers, psMem_fing_qual_list.num_fingers);

                if (psMem_seg_qual_list.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(psMem_seg_qual_list.fingers, psMem_seg_qual_list.num_fingers);

                if (psMem_alt_qual_list.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(psMem_alt_qual_list.fingers, psMem_alt_qual_list.num_fingers);
                // The marshalled list structs; a list not supplied left its pointer at zero.
                Marshal.FreeHGlobal(pAmpList_ptr); Marshal.FreeHGlobal(pSegmList_ptr); Marshal.FreeHGlobal(pFingQualList_ptr);
                Marshal.FreeHGlobal(pSegQualList_ptr); Marshal.FreeHGlobal(pAltQualList_ptr);

                // A failed update leaves RecPtr untouched, because this method never assigns it.
                // The native result is reduced to NW_AN2K_DLL_EXCEPTION with a fixed message, and
                // the native code itself is not kept.
                if (nRes != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level UpdateETFStype_14 function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }

            }
            catch (Exception e)
            {
                // The message prefix here is the same as in the create method's exception handler.
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_image2ETFStype_14: " + e.Message;
                return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
            }
            // This is reached only when the native update returned NW_AN2K_DLL_NO_ERROR.
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }
    }
}
