using System;
using System.Collections.Generic;
using PelteLio;

namespace RENMEVIO
{
    /// <summary>
    /// A slap image to segment: 8-bit pixels, ImageSizeX by ImageSizeY, the segmentation options,
    /// the size of each segment crop, and optional hints on where the fingers lie.
    /// </summary>
    public class NW_IXMEZA_InputData
    {
        public byte[] ImageFrame;
        public uint ImageSizeX;
        public uint ImageSizeY;
        public uint ImageType;
        public uint SegmentationOption;
        public uint SegmentImageSizeX;
        public uint SegmentImageSizeY;
        public List<IXMEZA_SEGMENT_IMAGE_EXTERNAL_INFO> ExternalInfoList;
    }

    /// <summary>
    /// Result of a segmentation: the diagnostic, the number of segments, their descriptors (left
    /// null when none was found or on the fast path) and the image as the library left it.
    /// </summary>
    public class NW_IXMEZA_OutputData
    {
        public NW_IXMEZA_SegmentationFailureDiagnostic Diag;
        public uint Segment_Number;
        public List<NW_IXMEZA_SEGMENT_IMAGE_DESCRIPTOR> Segment_List;
        public byte[] OutputFrame;
    }

    /// <summary>
    /// One segment: finger centre, bounding box, labels, quality values and its crop.
    /// </summary>
    public class NW_IXMEZA_SEGMENT_IMAGE_DESCRIPTOR
    {
        public uint FCX;
        public uint FCY;
        public int SegBoundingBoxL;
        public int SegBoundingBoxR;
        public int SegBoundingBoxT;
        public int SegBoundingBoxB;
        public uint Finger;
        public uint Hand;
        public int SegInclination;
        public uint SegPatternCompletness;
        public uint SegPatternValidity;
        public uint SegQuality;
        public uint mm2Size;
        public byte[] Frame;
    }

    /// <summary>
    /// Keeps the diagnostic value of a segmentation; each set bit names one problem.
    /// </summary>
    public class NW_IXMEZA_SegmentationFailureDiagnostic
    {
        public uint Diagnostic;

        public NW_IXMEZA_SegmentationFailureDiagnostic(uint Diagnostic)
        {
            this.Diagnostic = Diagnostic;
        }
    }

    public class NW_IXMEZA_SEGMENTATION_OPTIONS
    {
        /// <summary>
        /// Only the segment count and the diagnostic are worked out; no crops are made.
        /// </summary>
        public static uint NW_IXMEZA_FAST_PROCESSING_PRELIMINARY_SEGMENT_DATA = 1;
    }

    public class NW_IXMEZA_ErrorCodes
    {
        public static int NW_IXMEZA_NO_ERROR = 0;
        public static int NW_IXMEZA_ERROR_NO_MEMORY = -2;
    }
}
