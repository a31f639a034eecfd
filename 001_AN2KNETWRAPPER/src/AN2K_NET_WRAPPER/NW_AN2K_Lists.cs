using System;

namespace AN2K_NET_WRAPPER
{
    /// <summary>
    /// One amputated finger: its position and the amputation code ("XX" amputated, "UP" unable to print).
    /// </summary>
    public class NW_AN2K_FING_AMP
    {
        public int fing_id;
        public string amp_code;

        public NW_AN2K_FING_AMP(int fing_id, string amp_code)
        {
            this.fing_id = fing_id;
            this.amp_code = amp_code;
        }
    }

    /// <summary>
    /// Bounding box of one finger in a multi-finger image, in pixels.
    /// </summary>
    public class NW_AN2K_FING_SEGMENT
    {
        public int fing_id;
        public short left_bound, right_bound, top_bound, bottom_bound;

        public NW_AN2K_FING_SEGMENT(int fing_id, short left_bound, short right_bound, short top_bound, short bottom_bound)
        {
            this.fing_id = fing_id;
            this.left_bound = left_bound;
            this.right_bound = right_bound;
            this.top_bound = top_bound;
            this.bottom_bound = bottom_bound;
        }
    }

    /// <summary>
    /// NFIQ quality of one finger.
    /// </summary>
    public class NW_AN2K_FING_QUALITY
    {
        public int fing_id;
        public byte quality;

        public NW_AN2K_FING_QUALITY(int fing_id, byte quality)
        {
            this.fing_id = fing_id;
            this.quality = quality;
        }
    }

    /// <summary>
    /// Quality of one finger as scored by a vendor's algorithm.
    /// </summary>
    public class NW_AN2K_ALT_QUAL
    {
        public int fing_id;
        public byte quality;
        public ushort Vendor_ID;
        public ushort Algorithm_ID;

        public NW_AN2K_ALT_QUAL(int fing_id, byte quality, ushort Vendor_ID, ushort Algorithm_ID)
        {
            this.fing_id = fing_id;
            this.quality = quality;
            this.Vendor_ID = Vendor_ID;
            this.Algorithm_ID = Algorithm_ID;
        }
    }

    /// <summary>
    /// Quality of one palm as scored by a vendor's algorithm.
    /// </summary>
    public class NW_AN2K_PALM_QUAL
    {
        public int PalmID;
        public byte quality;
        public ushort Vendor_ID;
        public ushort Algorithm_ID;

        public NW_AN2K_PALM_QUAL(int PalmID, byte quality, ushort Vendor_ID, ushort Algorithm_ID)
        {
            this.PalmID = PalmID;
            this.quality = quality;
            this.Vendor_ID = Vendor_ID;
            this.Algorithm_ID = Algorithm_ID;
        }
    }
}
