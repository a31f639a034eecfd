/*
 * Holds the values read back from one Type-14 fingerprint record: the image bytes with their
 * geometry, the text fields, and five lists. The lists are amputations, segment boxes, NFIQ
 * qualities, segmentation qualities and alternate qualities. The Info of a Type-14 record returns
 * one of these.
 */
using System;
using System.Collections.Generic;

namespace AN2K_NET_WRAPPER
{
    /// <summary>
    /// Fields read back from a Type14 record, with its five lists.
    /// </summary>
    public class NW_AN2K_Type14_StoredInfo
    {
        public byte[] ImagePtr;
        public int ImageSize;
        /// <summary>
        /// Width and height are in pixels. For uncompressed 8-bit data ImageSize is w*h, so 80x50
        /// gives 4000.
        /// </summary>
        public int w, h;
        public int PixelDepth;
        public double Resolution_ppmm;
        public string ImageCompression;
        public int ImageImpression;
        public string source_str;
        public string comment;
        public List<string> finger_position_list;
        public List<NW_AN2K_FING_AMP> amp_list;
        public List<NW_AN2K_FING_SEGMENT> segmentation_list;
        public List<NW_AN2K_FING_QUALITY> NFIQ_quality_list;
        public List<NW_AN2K_ALT_QUAL> segmentation_quality_list;
        public List<NW_AN2K_ALT_QUAL> alternate_quality_list;
    }
}
