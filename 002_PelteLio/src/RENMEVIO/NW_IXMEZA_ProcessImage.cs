/*
 * Runs the native IXMEZA_ProcessImage segmentation on one input image held by the instance and
 * converts the results into NW_IXMEZA_OutputData. Input arrives through the Inp constructor or
 * InputToSet. Each read of either output getter copies the frame into unmanaged memory, allocates
 * descriptors, segment buffers when needed and a diagnostic buffer, calls the native function,
 * copies results back and frees the unmanaged memory, cleaning up likewise in each explicit error
 * branch before throwing. The rotation buffer methods manage one process-wide buffer kept in
 * IXMEZA_Globals; the rest forward straight to native calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PelteLio;

namespace RENMEVIO
{
    public class NW_IXMEZA_ProcessImage
    {

        /// <summary>
        /// Input for both output getters. Within this class it is set only by the Inp constructor
        /// and InputToSet, and both reject null. It is therefore null only after the parameterless
        /// constructor, and until InputToSet is called both getters throw.
        /// </summary>
        protected NW_IXMEZA_InputData FinImg_Input;


        public NW_IXMEZA_ProcessImage() { }



        /******************************************************************************/
        /*****************************   Public Methods   *****************************/
        /******************************************************************************/
        public void NW_IXMEZA_Slap4_MissingFingers(byte MissingFingerMask)
        {
            IXMEZAdll_NetWrapper.IXMEZA_Slap4_MissingFingers(MissingFingerMask);
        }


        public int NW_IXMEZA_GetFingerprintCounter()
        {
            // The value comes straight from the native library; this object keeps no counter of
            // its own.
            return IXMEZAdll_NetWrapper.IXMEZA_GetFingerprintCounter();
        }

        public void NW_IXMEZA_CheckFingerRotation180Degree(out int Probability, out byte PatternDiagnostic)
        {
            // Both results come only from the native library; this method adds no checks on them.
            IXMEZAdll_NetWrapper.IXMEZA_CheckFingerRotation180Degree(out Probability, out PatternDiagnostic);
        }


        public NW_IXMEZA_ProcessImage(NW_IXMEZA_InputData Inp)
        {
            if (Inp == null)
            {
                throw new Exception("NW_IXMEZA_ProcessImage consturctor exception: Inp parameter cannot be null");
            }
            FinImg_Input = Inp;
        }

        /// <summary>
        /// Each read reruns the full native processing on FinImg_Input, so reading it twice
        /// processes the image twice and returns two separate output objects. The result carries
        /// the diagnostic, the segment count, a managed copy of each reported segment and a managed
        /// copy of the image buffer as it stands after the native call.
        /// </summary>
        public NW_IXMEZA_OutputData OutputAfterProcess
        {
            get
            {
                if (FinImg_Input == null)
                {
                    throw new Exception("OutputAfterProcess exception: Input parameters are set to null, try setting them again");
                }
                // Image Frame should be copied to unmanaged memory here. In the case of multithreating when we need many frames, do it before thread execution, so reuse will be possible
                IntPtr ImageStorage = Marshal.AllocHGlobal(FinImg_Input.ImageFrame.Length);
                if (ImageStorage == IntPtr.Zero)
                {
                    throw new Exception("OutputAfterProcess exception: Not enough memory");
                }
                // The native call works on this unmanaged copy and ImageFrame itself is never
                // passed, so any change the native side makes shows up only in OutputFrame.
                Marshal.Copy(FinImg_Input.ImageFrame, 0, ImageStorage, FinImg_Input.ImageFrame.Length);


                // all these need to get to process function parameters
                IntPtr ErrorDiagnostic = Marshal.AllocHGlobal(21299031);

                // Four descriptors are passed whatever the input; the copy loop below reads back
                // only the first OutputSegmentsNumber of them.
                IXMEZA_SEGMENT_IMAGE_DESCRIPTOR[] SegmentList = new IXMEZA_SEGMENT_IMAGE_DESCRIPTOR[4];
                if (SegmentList == null)
                {   // Free Input Image Frame before raising exception
                    Marshal.FreeHGlobal(ImageStorage);
                    Marshal.FreeHGlobal(ErrorDiagnostic);
                    throw new Exception("OutputAfterProcess exception: Not enough memory");
                }
                // When the fast-preliminary bit is clear, each descriptor gets its own unmanaged
                // image buffer of SegmentImageSizeX * SegmentImageSizeY bytes: for 400 x 500 that
                // is 200000 bytes each, 800000 for all four. When the bit is set, SegmentImagePtr
                // keeps IntPtr.Zero from the default struct. Every later free of these buffers
                // tests the same bit, so allocation and release stay paired.
                for (int ind = 0; ind < 4; ind++)
                {   // SegmentList structure initialization and its segment data allocation
                    SegmentList[ind] = new IXMEZA_SEGMENT_IMAGE_DESCRIPTOR();
                    if ((FinImg_Input.SegmentationOption & NW_IXMEZA_SEGMENTATION_OPTIONS.NW_IXMEZA_FAST_PROCESSING_PRELIMINARY_SEGMENT_DATA) == 0)
                    {
                        // The size product is computed in uint and then cast to int for
                        // AllocHGlobal.
                        SegmentList[ind].SegmentImagePtr = Marshal.AllocHGlobal((int)(FinImg_Input.SegmentImageSizeX * FinImg_Input.SegmentImageSizeY));
                    }
                }
                // With no ExternalInfoList, the native call gets a null array and a size of 0.
                // Otherwise each entry's centre, hand and finger are copied one for one into the
                // packed struct, and the count goes in ExtInfoListSize.
                IXMEZA_SEGMENT_IMAGE_EXTERNAL_INFO [] ExtInfoList = null;
                uint ExtInfoListSize = 0;
                if (FinImg_Input.ExternalInfoList != null)
                {
                    ExtInfoList = new IXMEZA_SEGMENT_IMAGE_EXTERNAL_INFO[FinImg_Input.ExternalInfoList.Count];
                    if (ExtInfoList == null)
                    {   // Free Input Image Frame and segments storage before raising exception
                        if ((FinImg_Input.SegmentationOption & NW_IXMEZA_SEGMENTATION_OPTIONS.NW_IXMEZA_FAST_PROCESSING_PRELIMINARY_SEGMENT_DATA) == 0)
                        {
                            for (int ind = 0; ind < 4; ind++) { Marshal.FreeHGlobal(SegmentList[ind].SegmentImagePtr); }
                        }
                        Marshal.FreeHGlobal(ImageStorage);
                        Marshal.FreeHGlobal(ErrorDiagnostic);
                        throw new Exception("OutputAfterProcess exception: Not enough memory");
                    }
                    ExtInfoListSize = (uint)FinImg_Input.ExternalInfoList.Count;
                    for (int Cntr = 0; Cntr < ExtInfoListSize; Cntr++)
                    {
                        ExtInfoList[Cntr].FingerCenterX = FinImg_Input.ExternalInfoList[Cntr].FingerCenterX;
                        ExtInfoList[Cntr].FingerCenterY = FinImg_Input.ExternalInfoList[Cntr].FingerCenterY;
                        ExtInfoList[Cntr].Finger = FinImg_Input.ExternalInfoList[Cntr].Finger;
                        ExtInfoList[Cntr].Hand = FinImg_Input.ExternalInfoList[Cntr].Hand;
                    }
                }
                uint OutputSegmentsNumber;
                uint OutputMessageDiagnostic;
                // The diagnostic buffer's capacity is passed as the same literal used to allocate
                // it above, so the two must change together.
                int RetCode = IXMEZAdll_NetWrapper.IXMEZA_ProcessImage(ImageStorage,
                                                                           FinImg_Input.ImageSizeX, FinImg_Input.ImageSizeY,
                                                                           FinImg_Input.ImageType, FinImg_Input.SegmentationOption,
                                                                           SegmentList,FinImg_Input.SegmentImageSizeX, FinImg_Input.SegmentImageSizeY,
                                                                           out OutputSegmentsNumber, out OutputMessageDiagnostic, ExtInfoList, ExtInfoListSize,
                                                                           ErrorDiagnostic, 21299031);
                // Any status other than NW_IXMEZA_NO_ERROR frees all unmanaged memory and throws
                // with the numeric code in the message, so no partial output is returned.
                if (RetCode != NW_IXMEZA_ErrorCodes.NW_IXMEZA_NO_ERROR)
                {
                    // Free all allocated memory
                    if ((FinImg_Input.SegmentationOption & NW_IXMEZA_SEGMENTATION_OPTIONS.NW_IXMEZA_FAST_PROCESSING_PRELIMINARY_SEGMENT_DATA) == 0)
                    {
                        for (int ind = 0; ind < 4; ind++) { Marshal.FreeHGlobal(SegmentList[ind].SegmentImagePtr); }
                    }
                    Marshal.FreeHGlobal(ImageStorage);
                    Marshal.FreeHGlobal(ErrorDiagnostic);
                    throw new Exception("OutputAfterProcess exception: Low level IXMEZA_ProcessImage() function returned " + RetCode);
                }

                // Now copy all data to output structure
                NW_IXMEZA_OutputData Outp = new NW_IXMEZA_OutputData();

                // The raw message diagnostic is wrapped even when the call reports no segments.
                Outp.Diag = new NW_IXMEZA_SegmentationFailureDiagnostic(OutputMessageDiagnostic);
                Outp.Segment_Number = OutputSegmentsNumber;
                // With zero segments, Segment_List is never created and stays at whatever default
                // NW_IXMEZA_OutputData gives it.
                if (OutputSegmentsNumber != 0)
                {
                    Outp.Segment_List = new List<NW_IXMEZA_SEGMENT_IMAGE_DESCRIPTOR>();
                    if (Outp.Segment_List == null)
                    {   // Free all allocated memory
                        if ((FinImg_Input.SegmentationOption & NW_IXMEZA_SEGMENTATION_OPTIONS.NW_IXMEZA_FAST_PROCESSING_PRELIMINARY_SEGMENT_DATA) == 0)
                        {
                            for (int ind = 0; ind < 4; ind++) { Marshal.FreeHGlobal(SegmentList[ind].SegmentImagePtr); }
                        }
                        Marshal.FreeHGlobal(ImageStorage);
                        Marshal.FreeHGlobal(ErrorDiagnostic);
                        throw new Exception("OutputAfterProcess exception: Not enough memory");
                    }
                    // Copies the first OutputSegmentsNumber descriptors into managed objects with
                    // renamed fields: for 3 segments, entries 0, 1 and 2 are copied and entry 3 is
                    // ignored. Size goes to mm2Size and Inclination goes to SegInclination, both
                    // unchanged.
                    for (int Ind = 0; Ind < OutputSegmentsNumber; Ind++)
                    {
                        NW_IXMEZA_SEGMENT_IMAGE_DESCRIPTOR OutputSegDesc = new NW_IXMEZA_SEGMENT_IMAGE_DESCRIPTOR();
                        OutputSegDesc.FCX = SegmentList[Ind].FingerCenterX;
                        OutputSegDesc.FCY = SegmentList[Ind].FingerCenterY;
                        OutputSegDesc.SegBoundingBoxB = SegmentList[Ind].BoundingBoxB;
                        OutputSegDesc.SegBoundingBoxL = SegmentList[Ind].BoundingBoxL;
                        OutputSegDesc.SegBoundingBoxR = SegmentList[Ind].BoundingBoxR;
                        OutputSegDesc.SegBoundingBoxT = SegmentList[Ind].BoundingBoxT;
                        OutputSegDesc.Finger = SegmentList[Ind].Finger;
                        OutputSegDesc.Hand = SegmentList[Ind].Hand;
                        OutputSegDesc.SegInclination = SegmentList[Ind].Inclination;
                        OutputSegDesc.SegPatternCompletness = SegmentList[Ind].PatternCompleteness;
                        OutputSegDesc.SegPatternValidity = SegmentList[Ind].PatternValidity;
                        OutputSegDesc.SegQuality = SegmentList[Ind].Quality;
                        OutputSegDesc.mm2Size = SegmentList[Ind].Size;
                        // copy segment image to managed memory
                        if ((FinImg_Input.SegmentationOption & NW_IXMEZA_SEGMENTATION_OPTIONS.NW_IXMEZA_FAST_PROCESSING_PRELIMINARY_SEGMENT_DATA) == 0)
                        {
                            // The pixels are copied out now because the unmanaged buffers are
                            // freed before returning. When the fast-preliminary bit is set there
                            // is no buffer to copy, and Frame is null.
                            OutputSegDesc.Frame = new byte[FinImg_Input.SegmentImageSizeX * FinImg_Input.SegmentImageSizeY];
                            Marshal.Copy(SegmentList[Ind].SegmentImagePtr, OutputSegDesc.Frame, 0, (int)(FinImg_Input.SegmentImageSizeX * FinImg_Input.SegmentImageSizeY));
                        }
                        else { OutputSegDesc.Frame = null; }
                        Outp.Segment_List.Add(OutputSegDesc);
                    }
                }
                // Copy modified Input Image to output
                Outp.OutputFrame = new byte[FinImg_Input.ImageFrame.Length];
                if (Outp.OutputFrame == null)
                {   // Free all allocated memory
                    if ((FinImg_Input.SegmentationOption & NW_IXMEZA_SEGMENTATION_OPTIONS.NW_IXMEZA_FAST_PROCESSING_PRELIMINARY_SEGMENT_DATA) == 0)
                    {
                        for (int ind = 0; ind < 4; ind++) { Marshal.FreeHGlobal(SegmentList[ind].SegmentImagePtr); }
                    }
                    Marshal.FreeHGlobal(ImageStorage);
                    Marshal.FreeHGlobal(ErrorDiagnostic);
                    throw new Exception("OutputAfterProcess exception: memory allocation failed");
                }
                // Copies the same byte count back from the unmanaged image buffer, so OutputFrame
                // holds the buffer as it is after the native call and matches ImageFrame in
                // length.
                Marshal.Copy(ImageStorage, Outp.OutputFrame, 0, FinImg_Input.ImageFrame.Length);
                // ------------ Free allocated memory
                if ((FinImg_Input.SegmentationOption & NW_IXMEZA_SEGMENTATION_OPTIONS.NW_IXMEZA_FAST_PROCESSING_PRELIMINARY_SEGMENT_DATA) == 0)
                {
                    // Cleanup on the success path mirrors the error branches: segment buffers only
                    // when they were allocated, then the image and diagnostic buffers.
                    for (int ind = 0; ind < 4; ind++) { Marshal.FreeHGlobal(SegmentList[ind].SegmentImagePtr); }
                }
                Marshal.FreeHGlobal(ImageStorage);
                Marshal.FreeHGlobal(ErrorDiagnostic);
                return Outp;
            }
        }
        /// <summary>
        /// Runs the same native call as OutputAfterProcess but without external information, and
        /// returns only the diagnostic and the segment count. Segment_List and OutputFrame keep
        /// NW_IXMEZA_OutputData's defaults. Like the other getter, each read reruns the processing
        /// and allocates and frees its own unmanaged memory.
        /// </summary>
        public NW_IXMEZA_OutputData OutputAfterFastProcess
        {   // For fast processing we are to use hardcoded value 4 for number of segments in SegmentationOptions structure
            get
            {
                if (FinImg_Input == null)
                {
                    throw new Exception("OutputAfterProcess exception: Input parameters are set to null, try setting them again");
                }
                // Image Frame should be copied to unmanaged memory here. In the case of multithreating when we need many frames, do it before thread execution, so reuse will be possible
                IntPtr ImageStorage = Marshal.AllocHGlobal(FinImg_Input.ImageFrame.Length);
                if (ImageStorage == IntPtr.Zero)
                {
                    throw new Exception("OutputAfterProcess exception: Not enough memory");
                }
                Marshal.Copy(FinImg_Input.ImageFrame, 0, ImageStorage, FinImg_Input.ImageFrame.Length);

                uint OutputSegmentsNumber;
                uint OutputMessageDiagnostic;

                // all these need to get to process function parameters
                IntPtr ErrorDiagnostic = Marshal.AllocHGlobal(21299031);

                IXMEZA_SEGMENT_IMAGE_DESCRIPTOR[] SegmentList = new IXMEZA_SEGMENT_IMAGE_DESCRIPTOR[4];
                if (SegmentList == null)
                {   // Free Input Image Frame before raising exception
                    Marshal.FreeHGlobal(ImageStorage);
                    Marshal.FreeHGlobal(ErrorDiagnostic);
                    throw new Exception("OutputAfterProcess exception: Not enough memory");
                }
                for (int ind = 0; ind < 4; ind++)
                {   // SegmentList structure initialization and its segment data allocation
                    SegmentList[ind] = new IXMEZA_SEGMENT_IMAGE_DESCRIPTOR();
                    // Unlike OutputAfterProcess, the segment buffers are allocated whatever the
                    // SegmentationOption bits are, so each free below releases all four without
                    // testing the fast-preliminary bit.
                    SegmentList[ind].SegmentImagePtr = Marshal.AllocHGlobal((int)(FinImg_Input.SegmentImageSizeX * FinImg_Input.SegmentImageSizeY));
                }

                // Passes a null external information array with a size of 0.
                int RetCode = IXMEZAdll_NetWrapper.IXMEZA_ProcessImage(ImageStorage,
                                                                           FinImg_Input.ImageSizeX, FinImg_Input.ImageSizeY,
                                                                           FinImg_Input.ImageType, FinImg_Input.SegmentationOption,
                                                                           SegmentList, FinImg_Input.SegmentImageSizeX, FinImg_Input.SegmentImageSizeY,
                                                                           out OutputSegmentsNumber, out OutputMessageDiagnostic, null, 0,
                                                                           ErrorDiagnostic, 21299031);
                if (RetCode != NW_IXMEZA_ErrorCodes.NW_IXMEZA_NO_ERROR)
                {
                    // Free all allocated memory
                    for (int ind = 0; ind < 4; ind++) { Marshal.FreeHGlobal(SegmentList[ind].SegmentImagePtr); }
                    Marshal.FreeHGlobal(ImageStorage);
                    Marshal.FreeHGlobal(ErrorDiagnostic);
                    throw new Exception("OutputAfterProcess exception: Low level IXMEZA_ProcessImage() function returned " + RetCode);
                }

                // Now copy all data to output structure
                NW_IXMEZA_OutputData Outp = new NW_IXMEZA_OutputData();

                // Whatever the native call wrote into the descriptors and segment buffers is
                // discarded: they are freed right after this, with nothing copied out.
                Outp.Diag = new NW_IXMEZA_SegmentationFailureDiagnostic(OutputMessageDiagnostic);
                Outp.Segment_Number = OutputSegmentsNumber;
                // ------------ Free allocated memory
                for (int ind = 0; ind < 4; ind++) { Marshal.FreeHGlobal(SegmentList[ind].SegmentImagePtr); }
                Marshal.FreeHGlobal(ImageStorage);
                Marshal.FreeHGlobal(ErrorDiagnostic);
                return Outp;
            }
        }
        /// <summary>
        /// Write-only. It replaces the input for this instance, and the next read of either output
        /// getter processes the new value. Null is rejected, so FinImg_Input never becomes null
        /// through this setter.
        /// </summary>
        public NW_IXMEZA_InputData InputToSet
        {
            set
            {
                if (value == null)
                {
                    throw new Exception("InputToSet property set exception: value to set cannot be null");
                }
                FinImg_Input = value;
            }
        }

        /******************************************************************************/
        /*****************************   Unsafe Methods   *****************************/
        /******************************************************************************/
        // Functions for trifinger correction buffer allocation
        public int NW_IXMEZA_SetRotationBuffer1000DPI(uint RotationBufferSize)
        {
            // Replaces the process-wide rotation buffer with a fresh unmanaged block of
            // RotationBufferSize bytes and registers it with the native library. On success the
            // pointer and size in IXMEZA_Globals describe the registered buffer. NO_ERROR is
            // returned without checking the int that the native call returns.
            try
            {
                // Any earlier buffer is freed before it is replaced, and the global is cleared so
                // a failed allocation below leaves nothing to free twice. If the native side still
                // holds the old pointer, it is left dangling until the
                // IXMEZA_SetRotationBuffer1000DPI call below hands it the new one.
                if (IXMEZA_Globals.RotationBuffer1000Dpi != IntPtr.Zero)
                {   // free preallocated buffer first
                    Marshal.FreeHGlobal(IXMEZA_Globals.RotationBuffer1000Dpi);
                    IXMEZA_Globals.RotationBuffer1000Dpi = IntPtr.Zero;
                }
                IXMEZA_Globals.RotationBuffer1000Dpi = Marshal.AllocHGlobal((int)RotationBufferSize);
                if (IXMEZA_Globals.RotationBuffer1000Dpi == IntPtr.Zero)
                {
                    return NW_IXMEZA_ErrorCodes.NW_IXMEZA_ERROR_NO_MEMORY;
                }
                // The size is recorded only after allocation succeeds. On the NO_MEMORY path the
                // global size still holds the previous value while the pointer is IntPtr.Zero.
                IXMEZA_Globals.RotationBufferSize = RotationBufferSize;
                IXMEZAdll_NetWrapper.IXMEZA_SetRotationBuffer1000DPI(IXMEZA_Globals.RotationBuffer1000Dpi, IXMEZA_Globals.RotationBufferSize);
                return NW_IXMEZA_ErrorCodes.NW_IXMEZA_NO_ERROR;
            }
            catch (Exception e)
            {
                // Any exception, including one from the native call, is rethrown as a plain
                // Exception that carries only the original message behind this method's prefix.
                throw new Exception("NW_IXMEZA_SetRotationBuffer1000DPI exception: " + e.Message);
            }
        }
        /// <summary>
        /// Detaches and frees the process-wide rotation buffer. With no buffer held, it still sends
        /// IntPtr.Zero and 0 to the native side and resets both globals, so calling it twice in a
        /// row causes no double free.
        /// </summary>
        public void NW_IXMEZA_ReleaseRotationBuffer1000DPI()
        {
            // The native side is told first, so it never holds the freed buffer.
            IXMEZAdll_NetWrapper.IXMEZA_SetRotationBuffer1000DPI(IntPtr.Zero, 0);
            if (IXMEZA_Globals.RotationBuffer1000Dpi != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(IXMEZA_Globals.RotationBuffer1000Dpi);
            }
            IXMEZA_Globals.RotationBuffer1000Dpi = IntPtr.Zero;
            IXMEZA_Globals.RotationBufferSize = 0;
        }

        public void NW_IXMEZA_SetInternalParameterValue(int ParameterType, int ParameterValue)
        {
            // Both integers pass through unchanged, and the native call gives no result back.
            IXMEZAdll_NetWrapper.IXMEZA_SetInternalParameterValue(ParameterType, ParameterValue);
        }
    }
}
