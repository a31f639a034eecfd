using System;



namespace JALBELIX.JALBELIX_Defines
{
    public class JALBELIX_ErrorCodesDefines
    {
        public class JALBELIX_ErrorCodes
        {
            /// <summary>
            /// Message of the last exception caught by a routine.
            /// </summary>
            public static String JALBELIX_ERROR_CODE_EXCEPTION_STRING;
        }

        public enum JALBELIX_ERROR_CODE
        {
            JALBELIX_OK = 0,
            JALBELIX_ERR_EXCEP = -1,
            JALBELIX_ERR_NULL_POINTER = -2
        }
    }
}
