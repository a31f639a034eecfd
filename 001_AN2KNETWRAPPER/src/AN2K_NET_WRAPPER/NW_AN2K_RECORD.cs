using System;

namespace AN2K_NET_WRAPPER
{
    /// <summary>
    /// Base of the typed records. RecPtr holds the address of a native record, either one built by
    /// a typed record or a copy listed by NW_AN2K_ANSI_NIST.NW_GetRecordsList; a listed record can be
    /// read by handing its RecPtr to a typed record.
    /// </summary>
    public class NW_AN2K_RECORD
    {
        public IntPtr RecPtr;

        public NW_AN2K_RECORD() { RecPtr = IntPtr.Zero; }
        public NW_AN2K_RECORD(IntPtr Ptr) { RecPtr = Ptr; }
    }
}
