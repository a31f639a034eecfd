/*
 * Declares the stdcall entry points of IXMEZAdll_Net_Wrapper.dll and a static holder for one
 * unmanaged rotation buffer and its byte size. NW_IXMEZA_ProcessImage allocates that buffer,
 * records it in the holder and passes it to IXMEZA_SetRotationBuffer1000DPI, and later passes
 * IntPtr.Zero and 0 before freeing it, so between those calls the holder and the native library
 * refer to the same buffer.
 */
using System;
using AN2K_NET_WRAPPER;
using System.Runtime.InteropServices;

namespace PelteLio
{
    /******************************************************************************/
    /******************************     Globals     *******************************/
    /******************************************************************************/
    public class IXMEZA_Globals
    {
        //TrFingerCorrectionBuffer data=========================================================
        public static IntPtr RotationBuffer1000Dpi;
        /// <summary>
        /// Process-wide state shared by every NW_IXMEZA_ProcessImage instance. No locking is
        /// applied, so concurrent calls to set the rotation buffer race on these fields.
        /// </summary>
        public static uint RotationBufferSize;
        //======================================================================================
    }

    /******************************************************************************/
    /**********************     Function Wrapper Classes     **********************/
    /******************************************************************************/
    // Class responsible for all functions wrapper
    public class IXMEZAdll_NetWrapper
    {
        [DllImport("IXMEZAdll_Net_Wrapper.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void IXMEZA_Slap4_MissingFingers(byte MissingFingerMask);

        /// <summary>
        /// The two struct arrays are marshalled in and back out, so the descriptor fields the
        /// native side writes can be read from the managed SegmentList after the call. The
        /// diagnostic buffer is a raw pointer whose byte capacity travels in the last argument.
        /// Callers compare the int result with NW_IXMEZA_NO_ERROR.
        /// </summary>
        [DllImport("IXMEZAdll_Net_Wrapper.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int IXMEZA_ProcessImage(
                        [In] IntPtr InputImageFrame,
                        [In] uint InputImageSizeX,
                        [In] uint InputImageSizeY,
                        [In] uint InputImageType,
                        [In] uint SegmentationOptions,
                        [In, Out] IXMEZA_SEGMENT_IMAGE_DESCRIPTOR[] SegmentList,
                        [In] uint SegmentImageSizeX,
                        [In] uint SegmentImageSizeY,
                        out uint ImageSegmentsNumber,
                        out uint ImageSegmentationMessageDiagnostic,
                        [In, Out] IXMEZA_SEGMENT_IMAGE_EXTERNAL_INFO[] IntelligenceExternalInformationList,
                        [In] uint IntelligenceExternalInformationListSize,
                        [In, Out] IntPtr IXMEZAProcessingDiagnostic,
                        [In] uint IXMEZAProcessingDiagnosticSize);

        [DllImport("IXMEZAdll_Net_Wrapper.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int IXMEZA_GetFingerprintCounter();

        [DllImport("IXMEZAdll_Net_Wrapper.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void IXMEZA_CheckFingerRotation180Degree(out int Probability, out byte PatternDiagnostic);

        /// <summary>
        /// Receives IntPtr.Zero with size 0 when the wrapper releases its buffer.
        /// </summary>
        [DllImport("IXMEZAdll_Net_Wrapper.dll",  CallingConvention = CallingConvention.StdCall)]
        public extern static int IXMEZA_SetRotationBuffer1000DPI([In] IntPtr TrFingerCorrectionBuffer, [In] UInt32 TrFingerCorrectionBufferSize);

        [DllImport("IXMEZAdll_Net_Wrapper.dll",  CallingConvention = CallingConvention.StdCall)]
        public extern static void IXMEZA_SetInternalParameterValue(int InternalParameterType, int InternalParameterValue);
    }
}
