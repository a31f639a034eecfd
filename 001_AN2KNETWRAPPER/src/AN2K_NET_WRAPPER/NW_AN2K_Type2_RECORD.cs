/*
 * Wraps a native type-2 record held through the inherited RecPtr. NW_CreateETFStype_2 turns a
 * managed amputation list into its native form, has the native library build a record, and stores
 * the record's address in RecPtr. Info reads RecPtr back through Get_EFTStype2_Info and returns
 * make, model, serial number and amputations as a managed NW_AN2K_Type2_StoredInfo.
 * NW_UpdateETFStype_2 changes the record and points RecPtr at the result. Failures come back as a
 * return code, or as null from Info, with the reason left in
 * NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING.
 */
using System;
using System.Collections.Generic;
using An2k_Net_Wrapper_Utilities;
using System.Runtime.InteropServices;

namespace AN2K_NET_WRAPPER
{
    public class NW_AN2K_Type2_RECORD : NW_AN2K_RECORD
    {
        #region properties
        /// <summary>
        /// Each read copies the record and calls native code again. It returns null when RecPtr is
        /// zero, when the native call fails, or when an exception is thrown, and the shared
        /// exception string says which.
        /// </summary>
        public NW_AN2K_Type2_StoredInfo Info
        {
            get
            {
                NW_AN2K_Type2_StoredInfo rc;
                try
                {
                    if (RecPtr != IntPtr.Zero)
                    {                       
                        AN2K_Record record;
                        // The record struct is copied into managed memory so it can be passed by
                        // ref to the native getter.
                        record = (AN2K_Record)An2k_Utils.MarshalToStruct(RecPtr, typeof(AN2K_Record));

                        //allocate memory for strings
                        IntPtr Mak = Marshal.AllocHGlobal(25);
                        // The buffer sizes (25, 25 and 50 bytes) must match the lengths used in
                        // the GetStringFromIntPtr calls below, so change both together.
                        IntPtr Modl = Marshal.AllocHGlobal(25);
                        IntPtr SerNo = Marshal.AllocHGlobal(50);
                        
                        IntPtr amp_list;

                        amp_list = IntPtr.Zero; //initialise it first

                        // This creates an unmanaged slot holding a null pointer. The native call
                        // writes the address of the amputation list it builds into that slot.
                        IntPtr amp_list_ptr_ptr = An2k_Utils.MarshalToPointer(amp_list);
                        int ret = An2kdll_NetWrapper.Get_EFTStype2_Info(ref record, Mak, Modl, SerNo, amp_list_ptr_ptr);

                        if (ret != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                        {
                            NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Get_EFTStype2_Info returned: " + ret;

                            // The string buffers and the pointer-to-pointer are freed before returning.
                            Marshal.FreeHGlobal(Mak); Marshal.FreeHGlobal(Modl); Marshal.FreeHGlobal(SerNo);
                            Marshal.FreeHGlobal(amp_list_ptr_ptr);
                            return null;
                        }
                        

                        // The list's address is read out of the slot before the slot is freed, and
                        // freeing the slot leaves the list itself in place.
                        amp_list = (IntPtr)An2k_Utils.MarshalToStruct(amp_list_ptr_ptr, typeof(IntPtr));
                        Marshal.FreeHGlobal(amp_list_ptr_ptr); //free your memory as well.

                        AN2K_FingerAmpList amp_struct;
                        List<NW_AN2K_FING_AMP> amplist;

                        // A zero address means the record has no amputation list. An empty list is
                        // then returned instead of null.
                        if (amp_list != IntPtr.Zero)
                        {
                            amp_struct = (AN2K_FingerAmpList)An2k_Utils.MarshalToStruct(amp_list, typeof(AN2K_FingerAmpList));

                            // The native list is copied into managed objects before
                            // free_ANSI_NIST_amp_list releases it, so this order must be kept.
                            amplist = An2k_Utils.CreateNETListFromAmpList(amp_struct);

                            An2kdll_NetWrapper.free_ANSI_NIST_amp_list(amp_list);   //free the memory allocated to the pointer

                        }
                        else
                        {
                            amp_struct = new AN2K_FingerAmpList();
                            amp_struct.num_fingers = 0;
                            amplist = new List<NW_AN2K_FING_AMP>();
                        }


                        rc = new NW_AN2K_Type2_StoredInfo();
                        rc.amp_list = amplist;
                        // Each string is read up to its buffer's size, and only after that are the
                        // three buffers freed.
                        rc.Mak = An2k_Utils.GetStringFromIntPtr(Mak, 25);
                        rc.Modl = An2k_Utils.GetStringFromIntPtr(Modl, 25);
                        rc.SerNo = An2k_Utils.GetStringFromIntPtr(SerNo, 50);

                        Marshal.FreeHGlobal(Mak); //free your memory as well.
                        Marshal.FreeHGlobal(Modl); //free your memory as well.
                        Marshal.FreeHGlobal(SerNo); //free your memory as well.

                        
                        return rc;
                    }
                    else
                    {
                        // With a zero RecPtr there is no native record to read.
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "No info in record";
                        return null;
                    }

                }
                catch (Exception ex)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Exception in getting NW_AN2K_Type2_RECORD.info: " + ex.Message;
                    return null;
                }

            }
         }
        #endregion

        #region public_functions
        /// <summary>
        /// Returns NW_AN2K_DLL_NO_ERROR and sets RecPtr on success. Otherwise it returns
        /// NW_AN2K_DLL_EXCEPTION with a message. A null or empty amp_list passes a zero list
        /// pointer to the native call.
        /// </summary>
        public int NW_CreateETFStype_2(String Mak, String Modl, String SerNo, List<NW_AN2K_FING_AMP> amp_list)
        {
            try
            {
                //********maintain the memory carefully!********
                IntPtr recPtr;
                // This unmanaged slot starts as a null pointer, and the native create call writes
                // the new record's address into it. The slot is freed on the error returns below
                // and once its value has been read.
                recPtr = An2k_Utils.MarshalToPointer(IntPtr.Zero);

                AN2K_FingerAmpList amp_struct;
                IntPtr amp_list_ptr;

                amp_list_ptr = IntPtr.Zero;

                if( (amp_list != null) && ( amp_list.Count > 0 ))
                {
                    //Create the equivalent low level list of amputations
                    amp_struct = An2k_Utils.CreateAmpListFromNETList(amp_list);

                    //Check to see if the amp list was created successfully -  the num_fingers is 0 if it
                    //was not
                    if (amp_struct.num_fingers == 0)
                    {
                        // A non-empty input that converts to zero fingers is treated as a
                        // conversion failure. For example, a list of 2 amputations must give
                        // num_fingers 2.
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create amputation list";
                        Marshal.FreeHGlobal(recPtr);
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    else
                    {
                        //get the pointer to the struct.
                        //memory must be freed later
                        amp_list_ptr = An2k_Utils.MarshalToPointer(amp_struct);
                    }
                }
                else
                {
                    amp_struct = new AN2K_FingerAmpList();
                    amp_struct.num_fingers = 0;
                }

                int ret;

                // amp_list_ptr is still zero here when no amputations were given.
                ret =An2kdll_NetWrapper.CreateETFStype_2(recPtr, Mak,Modl,SerNo, amp_list_ptr);


                // The per-finger memory held by amp_struct.fingers is released before ret is
                // checked, so it is released whether the call succeeds or fails.
                if( amp_struct.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(amp_struct.fingers,amp_struct.num_fingers);
                // FreeHGlobal does nothing when amp_list_ptr is still zero.
                Marshal.FreeHGlobal(amp_list_ptr);

                if (ret != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level CreateETFStype_2 function";
                    Marshal.FreeHGlobal(recPtr);
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }

                //check the pointer is valid
                RecPtr = (IntPtr)An2k_Utils.MarshalToStruct(recPtr, typeof(IntPtr));
                Marshal.FreeHGlobal(recPtr);

                // A zero address means the native call reported success but left no record, which
                // is treated as an error.
                if (RecPtr == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level MarshalToStruct function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
            }
            catch (Exception ex)
            {
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_CreateETFStype_2: " + ex.Message;
                return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
            }
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }
        #endregion

        #region private_functions

        /// <summary>
        /// The current record is copied out of RecPtr and handed by ref to UpdateETFStype_2
        /// together with the amputation struct. The changed copy is then written to a new unmanaged
        /// block, and RecPtr points to that block. Return codes work as in NW_CreateETFStype_2.
        /// </summary>
        private int NW_UpdateETFStype_2(String Mak, String Modl, String SerNo, List<NW_AN2K_FING_AMP> amp_list)
        {
            try
            {
                int ret=0;

                AN2K_FingerAmpList amp_struct;
                IntPtr amp_list_ptr;

                amp_list_ptr = IntPtr.Zero;

                if ((amp_list != null) && (amp_list.Count > 0))
                {
                    //Create the equivalent low level list of amputations
                    amp_struct = An2k_Utils.CreateAmpListFromNETList(amp_list);

                    //Check to see if the amp list was created successfully -  the num_fingers is 0 if it
                    //was not
                    if (amp_struct.num_fingers == 0)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Cannot create amputation list";
                        // Unlike in NW_CreateETFStype_2, nothing has been allocated yet at this
                        // point, so this early return has nothing to free.
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                    }
                    else
                    {
                        //get the pointer to the struct.
                        //memory must be freed later
                        amp_list_ptr = An2k_Utils.MarshalToPointer(amp_struct);
                    }
                }
                else
                {
                    amp_struct = new AN2K_FingerAmpList();
                    amp_struct.num_fingers = 0;
                }

                //get current struct information.
                AN2K_Record record;

                // RecPtr must already hold a record. Any exception raised while copying it is
                // caught below and reported through the exception string.
                record = ((AN2K_Record)An2k_Utils.MarshalToStruct(RecPtr, typeof(AN2K_Record))); 


                ret = An2kdll_NetWrapper.UpdateETFStype_2(ref record, Mak, Modl, SerNo, amp_struct);


                // Finger memory is released whether or not the update succeeded, the same as in
                // NW_CreateETFStype_2.
                if (amp_struct.num_fingers > 0)
                    An2k_Utils.FreeAllocatedMemForList(amp_struct.fingers, amp_struct.num_fingers);
                Marshal.FreeHGlobal(amp_list_ptr);

                if (ret != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level UpdateETFStype_2 function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }

                // From here on, RecPtr points at a new unmanaged copy of the updated record, not
                // at the block that was read at the start.
                RecPtr = An2k_Utils.MarshalToPointer(record); 
                //check the pointer is valid

                if (RecPtr == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Error in low level MarshalToStruct function";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
            }
            catch (Exception ex)
            {
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_UpdateETFStype_2: " + ex.Message;
                return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
            }
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }
      
        #endregion
    }
}
