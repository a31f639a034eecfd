/*
 * Declares a plain holder for three strings, Mak, Modl and SerNo, and a list of NW_AN2K_FING_AMP
 * values.
 */
using An2k_Net_Wrapper_Utilities;
using System.Collections.Generic;

namespace AN2K_NET_WRAPPER
{
    public class NW_AN2K_Type2_StoredInfo
    {
        public string Mak;

        public List<NW_AN2K_FING_AMP> amp_list;

        public string Modl;
        public string SerNo;
    }
}
