// Binary representation of an ANSI/NIST buffer

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using An2k_Net_Wrapper_Utilities;

namespace AN2K_NET_WRAPPER
{
    /// <summary>
    /// Represents a binary representation of an ANSI/NIST buffer
    /// </summary>
    public class NW_AN2K_ANSI_NIST
    {
        /// <summary>
        /// Default Constructor.
        /// </summary>
        public NW_AN2K_ANSI_NIST()
        {
            // Leaves the object without data, so Buffer must be assigned or NW_Create_ANSI_NIST
            // called before Info, num_records or any record method is used. Each of those reads
            // BinaryBuffer.Length inside its try block, so a null buffer ends in the catch block.
            // There, Info returns null, NW_UpdateETFStype_1 returns the exception code, and the
            // others throw.
            BinaryBuffer = null;
        }

        /// <summary>
        /// Create a new ANSI/NIST file
        /// </summary>
        /// <param name="Version"> Spec version: 2 for 2000, 8 for 2008 </param>
        /// <param name="TransactionType">  type of transaction  </param>
        /// <param name="Priority">  transaction priority  </param>
        /// <param name="DestinationAgency">  recepient agency  </param>
        /// <param name="OriginatingAgency">  orginating agency  </param>
        /// <param name="TransactionControl">  unique identifier  </param>
        /// <param name="TransactionControlReference">  associated with first transaction  </param>
        /// <param name="NominalScanRes">  scanning resolution of images (pixel/mm)  </param>
        /// <param name="NominalTXRes">  transmitting resolution of images (pixel/mm)  </param>
        /// <param name="Domain">  ANSI/NIST domain  </param>
        public NW_AN2K_ANSI_NIST(
            int Version,
            string TransactionType,
            int Priority,
            string DestinationAgency,
            string OriginatingAgency,
            string TransactionControl,
            string TransactionControlReference,
            float NominalScanRes,
            float NominalTXRes,
            string Domain
        )
        {
            int RetVal = 0;
            // A constructor cannot return a code, so the result of NW_Create_ANSI_NIST is held
            // here and is only visible through NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING. In a
            // new object every failing path leaves Buffer null, so callers can test Buffer after
            // construction.
            RetVal = NW_Create_ANSI_NIST(
                Version,
                TransactionType,
                Priority,
                DestinationAgency,
                OriginatingAgency,
                TransactionControl,
                TransactionControlReference,
                NominalScanRes,
                NominalTXRes,
                Domain
            );
            // The exception code is skipped because NW_Create_ANSI_NIST has already written a more
            // specific message for it. Any other non-success code, such as the bad-parameter
            // result of the argument check, is recorded here as "Create_ANSI_NIST returned: "
            // followed by the number.
            if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR && RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION)
            {
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "Create_ANSI_NIST returned: " + RetVal;
            }
        }
        /// <summary>
        /// Stores the caller's array reference, not a copy, so later changes the caller makes to
        /// that array are seen by every read here. The bytes are not parsed until a property or
        /// method needs them.
        /// </summary>
        public NW_AN2K_ANSI_NIST(byte[] InputBuffer) { BinaryBuffer = InputBuffer; }
        /// <summary>
        /// The finalizer has nothing to release: the only field is a managed array, and every
        /// native tree, slot and output buffer is allocated and freed within a single call.
        /// </summary>
        ~NW_AN2K_ANSI_NIST() { }
        /// <summary>
        /// The serialized ANSI/NIST data is the only state this object keeps. Each operation copies
        /// it into unmanaged memory and lets the native reader build a fresh tree. The operation
        /// then either reads values out of that tree or writes the tree back into a new array that
        /// replaces this one, and frees the tree before returning.
        /// </summary>
        private byte[] BinaryBuffer;

        /// <summary>
        /// Property: Binary representaion of ANSI/NIST file
        /// </summary>
        public byte[] Buffer
        {
            // Returns the array instance held internally, not a copy.
            get { return BinaryBuffer; }
            // Assigning a new array switches all later reads and edits to that data. The content
            // is not checked here, so a malformed buffer only shows up when the native reader
            // rejects it.
            set { BinaryBuffer = value; }
        }

        /// <summary>
        /// Property: ANSI/NIST file Type-1 specific information 
        /// </summary>
        public NW_AN2K_ANSI_NIST_StoredInfo Info
        {
            // Parses the whole buffer on every read and requires the first record to be Type-1
            // before GetEFTSType1_Info is asked for its fields. Every failure returns null and
            // leaves the reason in NW_AN2K_DLL_EXCEPTION_STRING. Each successful read builds a new
            // result object.
            get
            {
                /* Error Counter */
                int ERROR_COUNTER = 0;
                // ERROR_COUNTER marks the last stage reached and is included in the message when
                // an exception is caught. Its values are labels and do not run in order; for
                // example, 8 and 9 are set after 22.
                try
                {
                    /* Variable declarations */
                    NW_AN2K_ANSI_NIST_StoredInfo LocalVal = new NW_AN2K_ANSI_NIST_StoredInfo();
                    AN2K_Struct ansi_nist;
                    ansi_nist = new AN2K_Struct();

                    /* Marshal the binary data to the unmanaged buffer */
                    ERROR_COUNTER = 1;
                    // The native reader takes an unmanaged pointer and a length, so the managed
                    // bytes are first copied into HGlobal memory of the same size.
                    IntPtr BufPtr = Marshal.AllocHGlobal(BinaryBuffer.Length);
                    if (BufPtr == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Cannot allocate memory";
                        return null;
                    }
                    Marshal.Copy(BinaryBuffer, 0, BufPtr, BinaryBuffer.Length);

                    /* Marshal structure pointer to IntPtr */
                    ERROR_COUNTER = 2;
                    // Ptr1 holds an unmanaged copy of an empty AN2K_Struct, and Ptr2 holds a slot
                    // containing Ptr1. Ptr2 is what read_ANSI_NIST_buffer receives, and the slot
                    // is read again after the call to find the tree it produced.
                    IntPtr Ptr1 = An2k_Utils.MarshalToPointer(ansi_nist);
                    if (Ptr1 == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Cannot allocate memory";
                        Marshal.FreeHGlobal(BufPtr);
                        return null;
                    }

                    /* Marshal IntPtr to "IntPtr *" required by the read_ANSI_NIST_Info function */
                    IntPtr Ptr2 = An2k_Utils.MarshalToPointer(Ptr1);
                    ERROR_COUNTER = 3;
                    if (Ptr2 == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Cannot allocate memory";
                        Marshal.FreeHGlobal(BufPtr); Marshal.FreeHGlobal(Ptr1);
                        return null;
                    }
                    ERROR_COUNTER = 4;
                    // The byte count is passed explicitly, because the reader gets only a raw
                    // pointer to the copied bytes.
                    int RetVal = An2kdll_NetWrapper.read_ANSI_NIST_buffer(BufPtr, BinaryBuffer.Length, Ptr2);

                    /* Process return result */
                    ERROR_COUNTER = 5;
                    // On a reader failure the slot in Ptr2 is never read; the input copy, the
                    // placeholder struct and the slot are released and null is returned.
                    if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Low Level: Unable to read buffer";
                        Marshal.FreeHGlobal(BufPtr); Marshal.FreeHGlobal(Ptr1); Marshal.FreeHGlobal(Ptr2);
                        return null;
                    }
                    ERROR_COUNTER = 6;
                    Marshal.FreeHGlobal(BufPtr);
                    ERROR_COUNTER = 7;
                    Marshal.FreeHGlobal(Ptr1);
                    // Ptr1 is reused here. After the placeholder struct is freed, Ptr1 receives
                    // the pointer that the reader left in the Ptr2 slot, which is the address of
                    // the parsed tree; a zero value means no tree came back.
                    Ptr1 = (IntPtr)An2k_Utils.MarshalToStruct(Ptr2, typeof(IntPtr));
                    if (Ptr1 == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Low Level: Unable to read buffer";
                        Marshal.FreeHGlobal(Ptr2);
                        return null;
                    }
                    ERROR_COUNTER = 10;
                    // Only the header is copied into managed memory. Its num_records and records
                    // fields still refer to native memory owned by the tree.
                    ansi_nist =
                      (AN2K_Struct)An2k_Utils.MarshalToStruct(Ptr1, typeof(AN2K_Struct));
                    ERROR_COUNTER = 11;
                    // A tree with no records cannot contain the Type-1 record that
                    // GetEFTSType1_Info needs.
                    if (ansi_nist.num_records < 1)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Low Level: Record1 missing or not in the correct position";
                        // From here on the tree is freed through the pointer still stored in the
                        // Ptr2 slot, which is the same address that Ptr1 now holds.
                        An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                        return null;
                    }
                    ERROR_COUNTER = 12;
                    // records points to an array of record pointers. These lines take its first
                    // element by copying IntPtr.Size bytes (8 in a 64-bit process) out and writing
                    // them into a temporary slot, read that slot back as a pointer, and then copy
                    // the record struct found at that address.
                    byte[] recBuffer = new byte[IntPtr.Size];
                    Marshal.Copy(ansi_nist.records, recBuffer, 0, recBuffer.Length);
                    IntPtr RecPtr = Marshal.AllocHGlobal(IntPtr.Size);
                    Marshal.Copy(recBuffer, 0, RecPtr, IntPtr.Size);
                    IntPtr recFirstPtr = (IntPtr)An2k_Utils.MarshalToStruct(RecPtr,
                        typeof(IntPtr));
                    AN2K_Record RecordT1 = (AN2K_Record)An2k_Utils.MarshalToStruct(
                        recFirstPtr, typeof(AN2K_Record));
                    Marshal.FreeHGlobal(RecPtr);
                    ERROR_COUNTER = 13;
                    // Only a Type-1 first record is accepted; any other type ends the read with
                    // null before any field is fetched.
                    if (RecordT1.type != NW_AN2K_AN2007_RECORDS.NW_TYPE_1_ID)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Low Level: Record1 type not correct";
                        An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                        return null;
                    }
                    ERROR_COUNTER = 14;

                    /* Call the native function */
                    int Version;
                    // The text fields come back through pointer slots. Each *Ptr below is an
                    // unmanaged slot starting at IntPtr.Zero that the native call fills with the
                    // address of a native string, and that string's length arrives in the matching
                    // out parameter.
                    IntPtr TransactionTypePtr;
                    int Priority;
                    IntPtr DestinationAgency = IntPtr.Zero;
                    IntPtr DestinationAgencyPtr;
                    int DALength;
                    IntPtr OriginatingAgency = IntPtr.Zero;
                    IntPtr OriginatingAgencyPtr;
                    int OALength;
                    IntPtr TransactionControl = IntPtr.Zero;
                    IntPtr TransactionControlPtr;
                    int TCLength;
                    IntPtr TransactionControlRef = IntPtr.Zero;
                    IntPtr TransactionControlRefPtr;
                    int TCRLength;
                    float NominalScanningRes;
                    float NominalTxRes;
                    IntPtr Domain = IntPtr.Zero;
                    IntPtr DomainPtr;
                    int DomainLength;

                    ERROR_COUNTER = 15;
                    /* Allocate a TransactionType buffer */
                    TransactionTypePtr = Marshal.AllocHGlobal(12);
                    // TransactionType is handled differently from the other text fields. It is a
                    // fixed 12-byte block that the native call writes into directly, not a slot,
                    // and it is read back with a length of 12.
                    if (TransactionTypePtr == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Cannot allocate memory";
                        An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                        return null;
                    }
                    ERROR_COUNTER = 16;
                    /* Alloc DestinationAgency */
                    DestinationAgencyPtr = An2k_Utils.MarshalToPointer(DestinationAgency);
                    // DestinationAgency is still IntPtr.Zero, so this slot starts out holding a
                    // null pointer, as do the four slots that follow.
                    if (DestinationAgencyPtr == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Cannot allocate memory";
                        An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                        return null;
                    }
                    ERROR_COUNTER = 17;
                    OriginatingAgencyPtr = An2k_Utils.MarshalToPointer(OriginatingAgency);
                    if (OriginatingAgencyPtr == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Cannot allocate memory";
                        An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                        return null;
                    }
                    ERROR_COUNTER = 18;
                    TransactionControlPtr = An2k_Utils.MarshalToPointer(TransactionControl);
                    if (TransactionControlPtr == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Cannot allocate memory";
                        An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                        return null;
                    }
                    ERROR_COUNTER = 19;
                    TransactionControlRefPtr = An2k_Utils.MarshalToPointer(TransactionControlRef);
                    if (TransactionControlRefPtr == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Cannot allocate memory";
                        An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                        return null;
                    }
                    ERROR_COUNTER = 20;
                    DomainPtr = An2k_Utils.MarshalToPointer(Domain);
                    if (DomainPtr == IntPtr.Zero)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Cannot allocate memory";
                        An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                        return null;
                    }

                    ERROR_COUNTER = 21;
                    // The record is passed by ref as the managed copy read above. Version,
                    // Priority and the two resolutions return through out parameters; the text
                    // fields return through the 12-byte block and the five slots.
                    RetVal = An2kdll_NetWrapper.GetEFTSType1_Info(ref RecordT1, out Version,
                      TransactionTypePtr, out Priority, DestinationAgencyPtr, out DALength, OriginatingAgencyPtr, out OALength,
                      TransactionControlPtr, out TCLength, TransactionControlRefPtr, out TCRLength,
                      out NominalScanningRes, out NominalTxRes, DomainPtr, out DomainLength);

                    /* Free the record */
                    ERROR_COUNTER = 22;
                    // The tree is freed as soon as the call returns, before the slots are read.
                    // The strings are released afterwards, one by one, with free_ANSI_NIST_buffer
                    // rather than together with the tree.
                    An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                    ERROR_COUNTER = 8;
                    // Ptr2, the outer slot from the parsing stage, is the last wrapper allocation
                    // from that stage and is released here.
                    Marshal.FreeHGlobal(Ptr2);
                    ERROR_COUNTER = 9;

                    /* Handle the results */
                    ERROR_COUNTER = 23;
                    ERROR_COUNTER = 24;
                    // On failure the TransactionType block and the pointer slots are not read;
                    // they are freed and only the message is set.
                    if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                    {
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Low Level GetEFTSType1_Info. Code error was: " + RetVal;
                        Marshal.FreeHGlobal(TransactionTypePtr); Marshal.FreeHGlobal(DestinationAgencyPtr); Marshal.FreeHGlobal(OriginatingAgencyPtr);
                        Marshal.FreeHGlobal(TransactionControlPtr); Marshal.FreeHGlobal(TransactionControlRefPtr); Marshal.FreeHGlobal(DomainPtr);
                        return null;
                    }
                    ERROR_COUNTER = 25;
                    LocalVal.Version = Version;
                    // The 12-byte block is turned into the TransactionType string and then freed.
                    LocalVal.TransactionType = An2k_Utils.GetStringFromIntPtr(TransactionTypePtr, 12);
                    Marshal.FreeHGlobal(TransactionTypePtr);
                    LocalVal.Priority = Priority;
                    // Each slot is read for the native string address and then freed. The string
                    // is converted only when the address is nonzero and its length is positive,
                    // and the native copy is then released. For example, DALength 0 or a null
                    // address gives a null DestinationAgency rather than an empty string.
                    DestinationAgency = (IntPtr)An2k_Utils.MarshalToStruct(DestinationAgencyPtr, typeof(IntPtr));
                    Marshal.FreeHGlobal(DestinationAgencyPtr);
                    if (DestinationAgency != IntPtr.Zero && DALength > 0)
                    {
                        LocalVal.DestinationAgency = An2k_Utils.GetStringFromIntPtr(DestinationAgency, DALength);
                        An2kdll_NetWrapper.free_ANSI_NIST_buffer(DestinationAgency);
                    }
                    else
                    {
                        LocalVal.DestinationAgency = null;
                    }
                    // Same pattern as DestinationAgency, with OALength as the length.
                    OriginatingAgency = (IntPtr)An2k_Utils.MarshalToStruct(
                        OriginatingAgencyPtr, typeof(IntPtr));
                    Marshal.FreeHGlobal(OriginatingAgencyPtr);
                    if (OriginatingAgency != IntPtr.Zero && OALength > 0)
                    {
                        LocalVal.OriginatingAgency = An2k_Utils.GetStringFromIntPtr(OriginatingAgency, OALength);
                        An2kdll_NetWrapper.free_ANSI_NIST_buffer(OriginatingAgency);
                    }
                    else
                    {
                        LocalVal.OriginatingAgency = null;
                    }
                    // Same pattern, with TCLength as the length.
                    TransactionControl = (IntPtr)An2k_Utils.MarshalToStruct(TransactionControlPtr, typeof(IntPtr));
                    Marshal.FreeHGlobal(TransactionControlPtr);
                    if (TransactionControl != IntPtr.Zero && TCLength > 0)
                    {
                        LocalVal.TransactionControl = An2k_Utils.GetStringFromIntPtr(TransactionControl, TCLength);
                        An2kdll_NetWrapper.free_ANSI_NIST_buffer(TransactionControl);
                    }
                    else
                    {
                        LocalVal.TransactionControl = null;
                    }
                    // Same pattern, with TCRLength as the length; an absent reference gives null.
                    TransactionControlRef = (IntPtr)An2k_Utils.MarshalToStruct(
                        TransactionControlRefPtr, typeof(IntPtr));
                    Marshal.FreeHGlobal(TransactionControlRefPtr);
                    if (TransactionControlRef != IntPtr.Zero && TCRLength > 0)
                    {
                        LocalVal.TransactionControlReference = An2k_Utils.GetStringFromIntPtr(TransactionControlRef, TCRLength);
                        An2kdll_NetWrapper.free_ANSI_NIST_buffer(TransactionControlRef);
                    }
                    else
                    {
                        LocalVal.TransactionControlReference = null;
                    }
                    // The resolutions are plain floats and are copied without any check.
                    LocalVal.NominalScanRes = NominalScanningRes;
                    LocalVal.NominalTXRes = NominalTxRes;
                    // Same pattern for Domain, with DomainLength as the length.
                    Domain = (IntPtr)An2k_Utils.MarshalToStruct(DomainPtr, typeof(IntPtr));
                    Marshal.FreeHGlobal(DomainPtr);
                    if (Domain != IntPtr.Zero && DomainLength > 0)
                    {
                        LocalVal.Domain = An2k_Utils.GetStringFromIntPtr(Domain, DomainLength);
                        An2kdll_NetWrapper.free_ANSI_NIST_buffer(Domain);
                    }
                    else
                    {
                        LocalVal.Domain = null;
                    }
                    ERROR_COUNTER = 103;
                    return LocalVal;
                }
                catch (Exception e)
                {
                    // Any exception, including the NullReferenceException caused by a null
                    // BinaryBuffer, becomes a null result. The stage number and the exception text
                    // are kept in the message.
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo: " + ERROR_COUNTER + ", " + e.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Update values of NominalScanRes and NominalTXRes in the ETFStype_1 record
        /// </summary>
        /// <param name="NominalScanningResolution"> NominalScanningResolution to set </param>
        /// <param name="NominalTransmitResolution">  NominalTransmitResolution to set  </param>
        /// <returns> Error code </returns>
        public int NW_UpdateETFStype_1(
            float NominalScanningResolution,
            float NominalTransmitResolution
        )
        {
            // Reports results as codes instead of throwing. NW_AN2K_DLL_MEMORY means a local
            // allocation failed; the native code is returned for reader, update and writer
            // failures; NW_AN2K_DLL_EXCEPTION covers structural problems and caught exceptions.
            // NW_AN2K_DLL_NO_ERROR is returned only after Buffer has been replaced with the
            // re-serialized data.
            try
            {
                /* Variable declarations */
                AN2K_Struct ansi_nist;
                ansi_nist = new AN2K_Struct();

                /* Marshal the binary data to the unmanaged buffer */
                IntPtr BufPtr = Marshal.AllocHGlobal(BinaryBuffer.Length);
                if (BufPtr == IntPtr.Zero)
                {
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_MEMORY;
                }
                Marshal.Copy(BinaryBuffer, 0, BufPtr, BinaryBuffer.Length);

                /* Marshal structure pointer to IntPtr *, as required by the read_ANSI_NIST_Info function */
                IntPtr Ptr1 = An2k_Utils.MarshalToPointer(ansi_nist);
                // Memory failures here return without writing a message; only later failures set
                // NW_AN2K_DLL_EXCEPTION_STRING.
                if (Ptr1 == IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(BufPtr);
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_MEMORY;
                }
                // Uses the same two-level wrapping as Info: Ptr2 holds Ptr1, and Ptr1 holds an
                // empty AN2K_Struct for the reader.
                IntPtr Ptr2 = An2k_Utils.MarshalToPointer(Ptr1);
                if (Ptr2 == IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(BufPtr);
                    Marshal.FreeHGlobal(Ptr1);
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_MEMORY;
                }
                /* Call the native function */
                int RetVal = An2kdll_NetWrapper.read_ANSI_NIST_buffer(BufPtr, BinaryBuffer.Length, Ptr2);

                /* Process return result */
                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    // The reader's own code is returned unchanged, after the three local
                    // allocations are released.
                    Marshal.FreeHGlobal(BufPtr);
                    Marshal.FreeHGlobal(Ptr1);
                    Marshal.FreeHGlobal(Ptr2);
                    return RetVal;
                }
                Marshal.FreeHGlobal(BufPtr);
                Marshal.FreeHGlobal(Ptr1);
                // Ptr1 now takes the tree address that the reader left in the Ptr2 slot.
                Ptr1 = (IntPtr)An2k_Utils.MarshalToStruct(Ptr2, typeof(IntPtr));
                if (Ptr1 == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Low Level: Unable to read buffer";
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
                ansi_nist =
                  (AN2K_Struct)An2k_Utils.MarshalToStruct(Ptr1, typeof(AN2K_Struct));
                // A tree with no records has no Type-1 record to update.
                if (ansi_nist.num_records < 1)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Low Level: Record1 missing or not in the correct position";
                    An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
                // Takes the first entry of the native record-pointer array, in the same way as
                // Info, and copies that record's struct.
                byte[] recBuffer = new byte[IntPtr.Size];
                Marshal.Copy(ansi_nist.records, recBuffer, 0, recBuffer.Length);
                IntPtr RecPtr = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.Copy(recBuffer, 0, RecPtr, IntPtr.Size);
                IntPtr recFirstPtr = (IntPtr)An2k_Utils.MarshalToStruct(RecPtr,
                    typeof(IntPtr));
                AN2K_Record Record = (AN2K_Record)An2k_Utils.MarshalToStruct(
                    recFirstPtr, typeof(AN2K_Record));
                Marshal.FreeHGlobal(RecPtr);
                // Only a Type-1 first record is updated; any other type frees the tree and returns
                // the exception code.
                if (Record.type != NW_AN2K_AN2007_RECORDS.NW_TYPE_1_ID)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Low Level: Record1 type not correct";
                    An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }

                /* Call the native function */
                RetVal = An2kdll_NetWrapper.UpdateETFStype_1(ref Record, NominalScanningResolution, NominalTransmitResolution);
                // If the update fails, the tree is freed and the native code is returned. Buffer
                // keeps its old content.
                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_UpdateETFStype_1, Low Level: Unable to update Type-1 record";
                    An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                    return RetVal;
                }
                // A new slot is made for the writer's output. It starts with the value BufPtr
                // still holds, and write_ANSI_NIST_2_buffer is expected to leave the address of
                // the buffer it produced there.
                IntPtr AnsiBufPtr = An2k_Utils.MarshalToPointer(BufPtr);
                int BufferSize;
                // ansi_nist is the header read before the update. Its records field still
                // addresses the native record array of the tree that is serialized.
                RetVal = An2kdll_NetWrapper.write_ANSI_NIST_2_buffer(AnsiBufPtr, out BufferSize, ref ansi_nist);
                // The tree and the outer slot are released whether or not the write succeeded.
                An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr2));
                Marshal.FreeHGlobal(Ptr2);

                /* Process return result */
                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_UpdateETFStype_1, Low Level: Unable to write buffer";
                    Marshal.FreeHGlobal(AnsiBufPtr);
                    return RetVal;
                }
                // The output address is read and the slot is freed. BufferSize bytes are then
                // copied into a new array assigned through Buffer, and the native output is
                // released. Arrays obtained earlier from Buffer keep the old content.
                BufPtr = (IntPtr)An2k_Utils.MarshalToStruct(AnsiBufPtr, typeof(IntPtr));
                Marshal.FreeHGlobal(AnsiBufPtr);
                Buffer = new byte[BufferSize];
                Marshal.Copy(BufPtr, Buffer, 0, BufferSize);
                An2kdll_NetWrapper.free_ANSI_NIST_buffer(BufPtr);
            }
            catch (Exception e)
            {
                // Caught exceptions become NW_AN2K_DLL_EXCEPTION, with the message prefixed by the
                // method name.
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_UpdateETFStype_1: " + e.Message;
                return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
            }
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }

        /// <summary>
        ///  Property: Number of ANSI/NIST records in the ANSI/NIST buffer 
        /// </summary>
        public int num_records
        {
            // Parses the whole buffer just to count its records, so every read of this property
            // does a full native parse. Local allocation and reader failures come back as an error
            // code in place of a count. A missing tree and any exception are thrown instead.
            get
            {
                try
                {
                    /* Variable declarations */
                    AN2K_Struct ansi_nist;
                    ansi_nist = new AN2K_Struct();

                    /* Marshal the binary data to the unmanaged buffer */
                    IntPtr BufPtr = Marshal.AllocHGlobal(BinaryBuffer.Length);
                    if (BufPtr == IntPtr.Zero)
                    {
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_MEMORY;
                    }
                    Marshal.Copy(BinaryBuffer, 0, BufPtr, BinaryBuffer.Length);

                    /* Marshal IntPtr to "IntPtr *" required by the read_ANSI_NIST_Info function */
                    IntPtr Pointer = IntPtr.Zero;
                    // Here the reader gets a single slot that holds IntPtr.Zero, rather than the
                    // slot-to-empty-struct wrapping used by Info.
                    IntPtr Ptr1 = An2k_Utils.MarshalToPointer(Pointer);
                    if (Ptr1 == IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(BufPtr);
                        Marshal.FreeHGlobal(Pointer);
                        return NW_AN2K_ERRORS.NW_AN2K_DLL_MEMORY;
                    }

                    /* Call the native function */                   
                    int RetVal =
                      An2kdll_NetWrapper.read_ANSI_NIST_buffer(BufPtr, BinaryBuffer.Length, Ptr1);
                    /* Process return result */
                    if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                    {
                        // The reader's code is returned as the property value, after the input
                        // copy and the slot are released.
                        Marshal.FreeHGlobal(BufPtr);
                        Marshal.FreeHGlobal(Pointer);
                        Marshal.FreeHGlobal(Ptr1);
                        return RetVal;
                    }
                    Marshal.FreeHGlobal(BufPtr);
                    // Reads the tree address that the reader left in the slot.
                    Pointer = (IntPtr)An2k_Utils.MarshalToStruct(Ptr1, typeof(IntPtr));
                    if (Pointer == IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(Ptr1);
                        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_AN2K_ANSI_NIST_StoredInfo, Low Level: Unable to read buffer";
                        // This throw is caught by the catch below, which prefixes "num_records
                        // property: " and throws again.
                        throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                    }                    
                    ansi_nist =
                      (AN2K_Struct)An2k_Utils.MarshalToStruct(Pointer, typeof(AN2K_Struct));
                    // The count is taken from the managed header copy, and then the tree and the
                    // slot are freed before it is returned.
                    int NumberOfRecords = ansi_nist.num_records;
                    An2kdll_NetWrapper.free_ANSI_NIST(Marshal.ReadIntPtr(Ptr1));
                    Marshal.FreeHGlobal(Ptr1);

                    return NumberOfRecords;
                }
                catch (Exception e)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "num_records property: " + e.Message;
                    // Rethrows as a plain Exception that carries only the message; the original
                    // exception type and its stack are not kept.
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
            }
        }


        /// <summary>
        ///    Create a new ANSI/NIST Binary object
        /// </summary>
        /// <param name="Version"></param>
        /// <param name="TransactionType"></param>
        /// <param name="Priority"></param>
        /// <param name="DestinationAgency"></param>
        /// <param name="OriginatingAgency"></param>
        /// <param name="TransactionControl"></param>
        /// <param name="TransactionControlReference"></param>
        /// <param name="NominalScanRes"></param>
        /// <param name="NominalTXRes"></param>
        /// <param name="Domain"></param>
        /// <returns> </returns>
        public int NW_Create_ANSI_NIST(
            int Version,
            string TransactionType,
            int Priority,
            string DestinationAgency,
            string OriginatingAgency,
            string TransactionControl,
            string TransactionControlReference,
            float NominalScanRes,
            float NominalTXRes,
            string Domain)
        {
            /* Error Counter */
            int ERROR_COUNTER = 0;
            // Builds a new native tree from the Type-1 values, serializes it, and replaces
            // BinaryBuffer with the result. The tree and every temporary slot are freed before the
            // method returns.
            try
            {
                ERROR_COUNTER = 1;
                // Four fields are required. TransactionControlReference and Domain are passed on
                // even when null or empty. For example, OriginatingAgency "" returns
                // NW_AN2K_DLL_BAD_PARAMETER and clears any earlier BinaryBuffer content.
                if (TransactionType == null || TransactionType.Length == 0 ||
                  DestinationAgency == null || DestinationAgency.Length == 0 ||
                  OriginatingAgency == null || OriginatingAgency.Length == 0 ||
                  TransactionControl == null || TransactionControl.Length == 0)
                {
                    BinaryBuffer = null;
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER;
                }

                ERROR_COUNTER = 2;
                int RetVal;
                // PtrPtr is a slot holding a zero pointer. Create_ANSI_NIST is given that slot,
                // and the slot is read afterwards for the address of the new tree.
                IntPtr PtrAnsi = new IntPtr();
                ERROR_COUNTER = 3;
                IntPtr PtrPtr = An2k_Utils.MarshalToPointer(PtrAnsi);
                ERROR_COUNTER = 4;
                RetVal = An2kdll_NetWrapper.Create_ANSI_NIST(PtrPtr, Version, TransactionType,
                  Priority, DestinationAgency,
                  OriginatingAgency, TransactionControl,
                  TransactionControlReference, NominalScanRes, NominalTXRes, Domain);
                ERROR_COUNTER = 5;
                // On a native failure BinaryBuffer is cleared and the native code is returned. No
                // message is written here; the constructor records the code itself.
                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    BinaryBuffer = null;
                    return RetVal;
                }
                ERROR_COUNTER = 6;
                PtrAnsi = (IntPtr)An2k_Utils.MarshalToStruct(PtrPtr, typeof(IntPtr));
                ERROR_COUNTER = 7;
                if (PtrAnsi == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_Create_ANSI_NIST: a null ptr was returned by low level Create_ANSI_NIST() function";
                    BinaryBuffer = null; ERROR_COUNTER = 9;
                    // A zero tree address counts as an exception result, with its own message and
                    // a cleared BinaryBuffer.
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
                }
                ERROR_COUNTER = 8;
                // The header is copied so that it can be passed by ref to the writer; its records
                // field still points into the native tree.
                AN2K_Struct ansi_nist =
                    (AN2K_Struct)An2k_Utils.MarshalToStruct(PtrAnsi, typeof(AN2K_Struct));
                ERROR_COUNTER = 10;
                IntPtr AnsiBufPtr = new IntPtr();
                ERROR_COUNTER = 11;
                // PtrPtr_AnsiBuf is the slot that the writer fills with the address of the
                // serialized output.
                IntPtr PtrPtr_AnsiBuf = An2k_Utils.MarshalToPointer(AnsiBufPtr);
                ERROR_COUNTER = 12;
                int BufferSize;
                RetVal = An2kdll_NetWrapper.write_ANSI_NIST_2_buffer(PtrPtr_AnsiBuf, out BufferSize, ref ansi_nist);
                ERROR_COUNTER = 13;
                // Ptr3 reads the same tree address that PtrAnsi already holds. The tree and its
                // slot are released before the write result is checked, so both are freed on
                // success and on failure.
                IntPtr Ptr3 = Marshal.ReadIntPtr(PtrPtr);
                ERROR_COUNTER = 14;
                An2kdll_NetWrapper.free_ANSI_NIST(Ptr3);
                Marshal.FreeHGlobal(PtrPtr);
                ERROR_COUNTER = 15;
                // On a write failure BinaryBuffer keeps whatever it held before, unlike the
                // earlier failure paths, which set it to null.
                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    Marshal.FreeHGlobal(PtrPtr_AnsiBuf);
                    return RetVal;
                }
                ERROR_COUNTER = 16;
                AnsiBufPtr = (IntPtr)An2k_Utils.MarshalToStruct(PtrPtr_AnsiBuf, typeof(IntPtr));
                Marshal.FreeHGlobal(PtrPtr_AnsiBuf);
                ERROR_COUNTER = 17;
                // BufferSize, reported by the writer, sizes the new array exactly; the native
                // output is then copied in and freed.
                BinaryBuffer = new byte[BufferSize];
                ERROR_COUNTER = 18;
                Marshal.Copy(AnsiBufPtr, BinaryBuffer, 0, BufferSize);
                An2kdll_NetWrapper.free_ANSI_NIST_buffer(AnsiBufPtr);
                ERROR_COUNTER = 19;
            }
            catch (Exception e)
            {
                // Any exception clears BinaryBuffer and returns the exception code, with the stage
                // number in the message.
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_Create_ANSI_NIST: " + ERROR_COUNTER + ", " + e.Message;
                BinaryBuffer = null;
                return NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION;
            }
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }

        /// <summary>
        /// Parses the buffer, asks the native search for every record of RecordType, and returns
        /// independent copies of the matches. Every failure throws, including a search that finds
        /// nothing, so no match gives an exception rather than an empty list.
        /// </summary>
        private List<NW_AN2K_RECORD> NW_search_ANSI_NIST_record(uint RecordType)
        {
            try
            {
                IntPtr PtrAnsi = IntPtr.Zero;
                // PtrPtr is a slot holding zero that the reader fills with the tree address.
                IntPtr PtrPtr = An2k_Utils.MarshalToPointer(PtrAnsi);
                if (PtrPtr == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_search_ANSI_NIST_record: cannot allocate ppAnsiNist";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
                IntPtr ptrToBuffer = Marshal.AllocHGlobal(BinaryBuffer.Length);
                if (ptrToBuffer == IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(PtrPtr);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_search_ANSI_NIST_record: cannot allocate ptrToBuffer";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                Marshal.Copy(BinaryBuffer, 0, ptrToBuffer, BinaryBuffer.Length);
                int RetVal = An2kdll_NetWrapper.read_ANSI_NIST_buffer(ptrToBuffer, BinaryBuffer.Length, PtrPtr);
                // The unmanaged input copy is released right after the reader returns, before the
                // result is checked, so no later path needs to free it.
                Marshal.FreeHGlobal(ptrToBuffer);
                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    Marshal.FreeHGlobal(PtrPtr);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_search_ANSI_NIST_record, Low level: read_ANSI_NIST_buffer() returned " + RetVal;
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
                // The tree address is read and the slot is freed in one step; from here on the
                // tree is released through PtrAnsi.
                PtrAnsi = (IntPtr)An2k_Utils.MarshalToStruct(PtrPtr, typeof(IntPtr));
                Marshal.FreeHGlobal(PtrPtr);
                if (PtrAnsi == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_search_ANSI_NIST_record: pAnsiNist null ptr";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                AN2K_Struct ansi_nist =
                    (AN2K_Struct)An2k_Utils.MarshalToStruct(PtrAnsi, typeof(AN2K_Struct));

                IntPtr pList = IntPtr.Zero;
                // ppList is a slot that search_ANSI_NIST_record fills with the address of an
                // AN2K_RecordList holding the matches.
                IntPtr ppList = An2k_Utils.MarshalToPointer(pList);
                if (ppList == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_search_ANSI_NIST_record: cannot allocate ppList";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
                // The header is passed by ref as the managed copy, and its records field still
                // refers to the native tree.
                RetVal = An2kdll_NetWrapper.search_ANSI_NIST_record(ppList, RecordType, ref ansi_nist);
                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    An2kdll_NetWrapper.free_ANSI_NIST(PtrAnsi);
                    Marshal.FreeHGlobal(ppList);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_search_ANSI_NIST_record, Low level: search_ANSI_NIST_record() returned " + RetVal;
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                pList = (IntPtr)An2k_Utils.MarshalToStruct(ppList, typeof(IntPtr));
                if (pList == IntPtr.Zero)
                {
                    An2kdll_NetWrapper.free_ANSI_NIST(PtrAnsi);
                    Marshal.FreeHGlobal(ppList);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_search_ANSI_NIST_record: pList null ptr";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
                AN2K_RecordList list =
                    (AN2K_RecordList)An2k_Utils.MarshalToStruct(pList, typeof(AN2K_RecordList));

                // A null record array or a count of zero counts as a failure. The tree, the list
                // and the slot are freed before the throw.
                if (list.records == IntPtr.Zero || list.num_records == 0)
                {
                    An2kdll_NetWrapper.free_ANSI_NIST(PtrAnsi);
                    An2kdll_NetWrapper.free_ANSI_NIST_record_list(pList);
                    Marshal.FreeHGlobal(ppList);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_search_ANSI_NIST_record: pList null ptr";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                // list.records is an array of num_records record pointers, copied out in one
                // block. For example, three matches in a 64-bit process give a 24-byte buffer,
                // with match i at offset i*8.
                byte[] recBuffer = new byte[IntPtr.Size * list.num_records];
                Marshal.Copy(list.records, recBuffer, 0, recBuffer.Length);

                List<NW_AN2K_RECORD> RecordList = new List<NW_AN2K_RECORD>();

                for (int i = 0; i < list.num_records; i++)
                {
                    // Each pointer is written to a temporary slot, read back as an address, and
                    // the record struct at that address is copied; the slot is freed at the end of
                    // the iteration.
                    IntPtr RecPtr = Marshal.AllocHGlobal(IntPtr.Size);
                    Marshal.Copy(recBuffer, i * IntPtr.Size, RecPtr, IntPtr.Size);
                    IntPtr recFirstPtr = (IntPtr)An2k_Utils.MarshalToStruct(RecPtr,
                        typeof(IntPtr));
                    AN2K_Record Record = (AN2K_Record)An2k_Utils.MarshalToStruct(
                        recFirstPtr, typeof(AN2K_Record));
                    AN2K_Record outRecord = new AN2K_Record();
                    // Each record is duplicated with rec_copy before the tree is freed below, so
                    // each returned NW_AN2K_RECORD holds its own copy rather than a pointer into
                    // freed memory.
                    An2kdll_NetWrapper.rec_copy(ref outRecord, ref Record);

                    // MarshalToPointer places the copied struct in unmanaged memory, and that
                    // pointer is handed to NW_AN2K_RECORD. Nothing in this method frees it
                    // afterwards.
                    NW_AN2K_RECORD AnsiRecord = new NW_AN2K_RECORD(An2k_Utils.MarshalToPointer(outRecord));
                    RecordList.Add(AnsiRecord);
                    Marshal.FreeHGlobal(RecPtr);
                }
                // The tree, the result list and the list slot are released only after every match
                // has been copied.
                An2kdll_NetWrapper.free_ANSI_NIST(PtrAnsi);
                An2kdll_NetWrapper.free_ANSI_NIST_record_list(pList);
                Marshal.FreeHGlobal(ppList);

                return RecordList;
            }
            catch (Exception ex)
            {
                // The inner throws already carry the method prefix, so the final message repeats
                // it. For example, an empty search ends as "NW_search_ANSI_NIST_record:
                // NW_search_ANSI_NIST_record: pList null ptr".
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_search_ANSI_NIST_record: " + ex.Message;
                throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
            }
        }

        /// <summary>
        ///    Obtains the list of the records in the current object
        /// </summary>
        /// <returns> List of AN2K records </returns>
        public List<NW_AN2K_RECORD> NW_GetRecordsList()
        {
            // Works like the search above but walks every record in tree order, so a list index
            // matches the position used by NW_insert_ANSI_NIST_record_ETFS and
            // NW_delete_ANSI_NIST_record. Every failure throws, with the reason in the message.
            try
            {
                IntPtr PtrAnsi = IntPtr.Zero;
                // The slot is allocated directly with AllocHGlobal(IntPtr.Size) and later read
                // with Marshal.ReadIntPtr, instead of going through the helper.
                IntPtr PtrPtr = Marshal.AllocHGlobal(IntPtr.Size);
                if (PtrPtr == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_GetRecordsList: cannot allocate ppAnsiNist";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
                IntPtr ptrToBuffer = Marshal.AllocHGlobal(BinaryBuffer.Length);
                if (ptrToBuffer == IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(PtrPtr);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_GetRecordsList: cannot allocate ptrToBuffer";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                Marshal.Copy(BinaryBuffer, 0, ptrToBuffer, BinaryBuffer.Length);
                int RetVal = An2kdll_NetWrapper.read_ANSI_NIST_buffer(ptrToBuffer, BinaryBuffer.Length, PtrPtr);
                // The input copy is freed as soon as the reader returns, before its code is
                // checked.
                Marshal.FreeHGlobal(ptrToBuffer);

                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    Marshal.FreeHGlobal(PtrPtr);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_GetRecordsList, Low level: read_ANSI_NIST_buffer() returned " + RetVal;
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
                // The slot is kept until the end, and the tree address taken from it is what
                // free_ANSI_NIST receives after the loop.
                PtrAnsi = Marshal.ReadIntPtr(PtrPtr);
                if (PtrAnsi == IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(PtrPtr);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_GetRecordsList: pAnsiNist null ptr";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
                
                AN2K_Struct ansi_nist =
                    (AN2K_Struct)An2k_Utils.MarshalToStruct(PtrAnsi, typeof(AN2K_Struct));

                // The header's records field addresses num_records pointers. With 4 records in a
                // 64-bit process, 32 bytes are copied and record i is at offset i*8.
                byte[] recBuffer = new byte[IntPtr.Size * ansi_nist.num_records];
                Marshal.Copy(ansi_nist.records, recBuffer, 0, recBuffer.Length);

                List<NW_AN2K_RECORD> RecordVect = new List<NW_AN2K_RECORD>();

                for (int i = 0; i < ansi_nist.num_records; i++)
                {
                    // The same per-record steps as the search: a temporary slot, reading back the
                    // address, and copying the struct.
                    IntPtr RecPtr = Marshal.AllocHGlobal(IntPtr.Size);
                    Marshal.Copy(recBuffer, i * IntPtr.Size, RecPtr, IntPtr.Size);
                    IntPtr recFirstPtr = (IntPtr)An2k_Utils.MarshalToStruct(RecPtr,
                        typeof(IntPtr));
                    AN2K_Record Record = (AN2K_Record)An2k_Utils.MarshalToStruct(
                        recFirstPtr, typeof(AN2K_Record));
                    AN2K_Record outRecord = new AN2K_Record();
                    // Each record is copied with rec_copy so the returned objects do not depend on
                    // the tree freed below.
                    An2kdll_NetWrapper.rec_copy(ref outRecord, ref Record);

                    // Each returned NW_AN2K_RECORD receives a pointer to an unmanaged copy of its
                    // duplicated struct.
                    NW_AN2K_RECORD AnsiRecord = new NW_AN2K_RECORD(An2k_Utils.MarshalToPointer(outRecord));
                    RecordVect.Add(AnsiRecord);
                    Marshal.FreeHGlobal(RecPtr);
                }
                // The tree and the slot are released only after all records have been copied out.
                An2kdll_NetWrapper.free_ANSI_NIST(PtrAnsi);
                Marshal.FreeHGlobal(PtrPtr);

                return RecordVect;
            }
            catch (Exception ex)
            {
                // Rethrows with the method prefix and no inner exception.
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_GetRecordsList: " + ex.Message;
                throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
            }
        }




        /// <summary>
        ///    Insert an ANSI/NIST Record into an ANSI/NIST Binary
        /// </summary>
        /// <param name="Record"></param>
        /// <param name="Position">  indexed 0...(NumberOfRecords-1)
        /// NumberofRecords is returned by the num_records property, or
        /// NumberofRecords = NW_GetRecordsList().Count </param>
        /// <returns></returns>
        public int NW_insert_ANSI_NIST_record_ETFS(
          NW_AN2K_RECORD Record,
          int Position)
        {
            // Counter records the last stage reached for the catch message; like the other
            // counters, its values are labels and do not run in order.
            int Counter = 0;

            try
            {
                // A record with no native data is rejected with the bad-parameter code before the
                // buffer is read.
                if (Record.RecPtr == IntPtr.Zero)
                {
                    return NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER;
                }

                IntPtr pAnsiNist = IntPtr.Zero;
                // ppAnsiNist is a raw IntPtr.Size slot that the reader fills with the tree
                // address.
                IntPtr ppAnsiNist = Marshal.AllocHGlobal(IntPtr.Size);
                if (ppAnsiNist == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_insert_ANSI_NIST_record_ETFS: cannot allocate ppAnsiNist";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
                Counter = 1;

                IntPtr ptrToBuffer = Marshal.AllocHGlobal(BinaryBuffer.Length);
                if (ptrToBuffer == IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ppAnsiNist);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_insert_ANSI_NIST_record_ETFS: cannot allocate ptrToBuffer";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                Marshal.Copy(BinaryBuffer, 0, ptrToBuffer, BinaryBuffer.Length);
                int RetVal = An2kdll_NetWrapper.read_ANSI_NIST_buffer(ptrToBuffer, BinaryBuffer.Length, ppAnsiNist);
                Counter = 2;
                // The input copy is released before the reader's code is checked, so both paths
                // are covered.
                Marshal.FreeHGlobal(ptrToBuffer);
                Counter = 3;


                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    Counter = 8;
                    Marshal.FreeHGlobal(ppAnsiNist);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_insert_ANSI_NIST_record_ETFS, Low level: read_ANSI_NIST_buffer() returned " + RetVal;
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
                Counter = 9;
                // pAnsiNist is the tree that receives the new record and is later serialized.
                pAnsiNist = Marshal.ReadIntPtr(ppAnsiNist);

                if (pAnsiNist == IntPtr.Zero)
                {
                    Counter = 10;
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_insert_ANSI_NIST_record_ETFS: pAnsiNist null ptr";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }
                Counter = 11;
                AN2K_Record ansi_record;
                ansi_record = new AN2K_Record();
                // The caller's struct is copied out of its unmanaged memory and duplicated with
                // rec_copy. The tree receives ansi_record, the duplicate, not the caller's struct.
                AN2K_Record rec = (AN2K_Record)An2k_Utils.MarshalToStruct(Record.RecPtr, typeof(AN2K_Record));
                Counter = 12;
                An2kdll_NetWrapper.rec_copy(ref ansi_record, ref rec);
                Counter = 6;
                // Position is passed on unchanged; this method does no range check, and the native
                // result decides whether it is accepted.
                RetVal = An2kdll_NetWrapper.insert_ANSI_NIST_record_ETFS(
                 Position, ref ansi_record, pAnsiNist);
                Counter = 7;

                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    // On an insert failure the tree and the slot are freed and an exception is
                    // thrown, so Buffer keeps its old content.
                    An2kdll_NetWrapper.free_ANSI_NIST(pAnsiNist);
                    Counter = 4;
                    Marshal.FreeHGlobal(ppAnsiNist);
                    Counter = 5;
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_delete_ANSI_NIST_record, Low level: insert_ANSI_NIST_record_ETFS() returned " + RetVal;
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                /* Marshal structure pointer to IntPtr * */
                IntPtr BufPtr = new IntPtr();
                // pFileBuffer is the slot for the writer's output address. If this allocation
                // fails, the method throws without freeing the tree.
                IntPtr pFileBuffer = Marshal.AllocHGlobal(IntPtr.Size);
                if (pFileBuffer == IntPtr.Zero)
                {
                    Counter = 13;
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_insert_ANSI_NIST_record_ETFS: pAppBuffer null ptr";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                int BufferSize;
                // The header is read after the insertion, so num_records already counts the new
                // record.
                AN2K_Struct ansi_nist =
                  (AN2K_Struct)An2k_Utils.MarshalToStruct(pAnsiNist, typeof(AN2K_Struct));

                /* Got the an2k buffer pointed by pFileBuffer */
                RetVal = An2kdll_NetWrapper.write_ANSI_NIST_2_buffer(pFileBuffer, out BufferSize, ref ansi_nist);
                // Only the slot is released here; the tree address remains in pAnsiNist and the
                // header copy.
                Marshal.FreeHGlobal(ppAnsiNist);

                // After serialization, the record at every index except Position is released one
                // by one with free_ANSI_NIST_record. For example, if the tree holds 4 records and
                // Position is 1, this loop frees index 0 and the next frees indices 2 and 3.
                for (int i = 0; i < Position; i++)
                {
                    IntPtr Ptr = Marshal.ReadIntPtr(ansi_nist.records, i * IntPtr.Size);
                    An2kdll_NetWrapper.free_ANSI_NIST_record(Ptr);
                }

                for (int i = Position + 1; i < ansi_nist.num_records; i++)
                {
                    IntPtr Ptr = Marshal.ReadIntPtr(ansi_nist.records, i * IntPtr.Size);
                    An2kdll_NetWrapper.free_ANSI_NIST_record(Ptr);
                }


                // The write result is checked only after the two release loops, so those loops run
                // even when writing failed.
                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    Marshal.FreeHGlobal(pFileBuffer);
                    return RetVal;
                }

                // The output address is read and the slot is freed. BufferSize bytes replace
                // BinaryBuffer, and the native output is released.
                BufPtr = Marshal.ReadIntPtr(pFileBuffer);
                Marshal.FreeHGlobal(pFileBuffer);
                BinaryBuffer = new byte[BufferSize];
                Marshal.Copy(BufPtr, BinaryBuffer, 0, BufferSize);
                An2kdll_NetWrapper.free_ANSI_NIST_buffer(BufPtr);
                return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
            }
            catch (Exception ex)
            {
                // The catch message carries Counter, so the reported stage shows how far the
                // insertion got.
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_insert_ANSI_NIST_record_ETFS: Count = " + Counter + ", " + ex.Message;
                throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
            }
        }


        /// <summary>
        ///   Deletes the record using RecordIndex which is the record
        ///   number in the record list (starting with 0).
        /// </summary>
        /// <param name="RecordIndex"> 0 ... num_records  </param>
        /// <returns> error code </returns>
        public int NW_delete_ANSI_NIST_record(int RecordIndex)
        {
            // RecordIndex is 0-based, in the order returned by NW_GetRecordsList. The method
            // parses the buffer, deletes that record, serializes the tree, and replaces Buffer.
            // Reader and delete failures throw; a write failure returns the native code with a
            // message; success returns NW_AN2K_DLL_NO_ERROR.
            try
            {
                /* ppAnsiNist points to the pAnsiNist which points to AN2K_Struct
                 * (nest it for now) */
                IntPtr pAnsiNist = IntPtr.Zero;
                // ppAnsiNist is a slot holding zero that the reader fills with the tree address.
                IntPtr ppAnsiNist = An2k_Utils.MarshalToPointer(pAnsiNist);
                if (ppAnsiNist == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_delete_ANSI_NIST_record: cannot allocate ppAnsiNist";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                /* Read the buffer into an AN2K_Struct struct */
                IntPtr ptrToBuffer = Marshal.AllocHGlobal(BinaryBuffer.Length);
                if (ptrToBuffer == IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ppAnsiNist);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_delete_ANSI_NIST_record: cannot allocate ptrToBuffer";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                Marshal.Copy(BinaryBuffer, 0, ptrToBuffer, BinaryBuffer.Length);
                int RetVal = An2kdll_NetWrapper.read_ANSI_NIST_buffer(ptrToBuffer, BinaryBuffer.Length, ppAnsiNist);
                // The input copy is freed straight after the read, whatever the result.
                Marshal.FreeHGlobal(ptrToBuffer);

                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    Marshal.FreeHGlobal(ppAnsiNist);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_delete_ANSI_NIST_record, Low level: read_ANSI_NIST_buffer() returned " + RetVal;
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                /* Unmarshall the AN2K_Struct from the Ptr */
                pAnsiNist = (IntPtr)An2k_Utils.MarshalToStruct(ppAnsiNist, typeof(IntPtr));
                // The slot is freed as soon as the tree address has been taken from it.
                Marshal.FreeHGlobal(ppAnsiNist);

                if (pAnsiNist == IntPtr.Zero)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_delete_ANSI_NIST_record: pAnsiNist null ptr";
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                // RecordIndex is passed unchecked; an out-of-range value is reported only through
                // the native return code.
                RetVal = An2kdll_NetWrapper.delete_ANSI_NIST_record(RecordIndex, pAnsiNist);

                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    // On a delete failure the tree is freed and an exception is thrown; Buffer is
                    // not changed.
                    An2kdll_NetWrapper.free_ANSI_NIST(pAnsiNist);
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_delete_ANSI_NIST_record, Low level: delete_ANSI_NIST_record() returned " + RetVal;
                    throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
                }

                // ansi_nist is read after the delete, so write_ANSI_NIST_2_buffer below
                // serializes the tree without the deleted record.
                AN2K_Struct ansi_nist =
                    (AN2K_Struct)An2k_Utils.MarshalToStruct(pAnsiNist, typeof(AN2K_Struct));

                IntPtr pFileBuffer = IntPtr.Zero;
                // ppFileBuffer starts as a slot holding zero, and the writer leaves the output
                // address in it.
                IntPtr ppFileBuffer = An2k_Utils.MarshalToPointer(pFileBuffer);

                int BufferSize;
                RetVal = An2kdll_NetWrapper.write_ANSI_NIST_2_buffer(ppFileBuffer, out BufferSize, ref ansi_nist);
                // The tree is freed immediately after the write, before its result is checked, so
                // it is released on both paths.
                An2kdll_NetWrapper.free_ANSI_NIST(pAnsiNist);

                if (RetVal != NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR)
                {
                    NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_delete_ANSI_NIST_record, Low Level: Unable to write buffer";
                    Marshal.FreeHGlobal(ppFileBuffer);
                    return RetVal;
                }

                // The output address is read and the slot is freed. The new array is assigned
                // through the Buffer property, which sets BinaryBuffer, and the native output is
                // then released.
                pFileBuffer = (IntPtr)An2k_Utils.MarshalToStruct(ppFileBuffer, typeof(IntPtr));
                Marshal.FreeHGlobal(ppFileBuffer);
                Buffer = new byte[BufferSize];
                Marshal.Copy(pFileBuffer, Buffer, 0, BufferSize);
                An2kdll_NetWrapper.free_ANSI_NIST_buffer(pFileBuffer);
            }
            catch (Exception e)
            {
                // Any exception, including the throws above, is rethrown as a plain Exception with
                // the method prefix added.
                NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = "NW_delete_ANSI_NIST_record: " + e.Message;
                throw new Exception(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);
            }
            return NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR;
        }

    }
}
