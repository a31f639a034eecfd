/*
 * Plain holder of transaction header values (version, type, priority, agencies, control numbers,
 * nominal resolutions, domain) with public fields and no logic or checks.
 */
using System;

namespace AN2K_NET_WRAPPER
{
    public class NW_AN2K_ANSI_NIST_StoredInfo
    {
        public int Version;
        public String TransactionType;
        public int Priority;
        public String DestinationAgency;
        public String OriginatingAgency;
        public String TransactionControl;
        public String TransactionControlReference;
        public float NominalScanRes;
        public float NominalTXRes;
        public String Domain;
    }
}
