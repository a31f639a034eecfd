/*
 * Byte-packed structs that mirror records exchanged with the native IXMEZA_ProcessImage call: a
 * per-segment descriptor the caller reads back after the call, and a per-finger position and hand
 * and finger hint the caller passes in. Field order and widths must match the native layout
 * exactly.
 */
using System;
using System.Runtime.InteropServices;
using AN2K_NET_WRAPPER;

namespace PelteLio
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IXMEZA_SEGMENT_IMAGE_DESCRIPTOR
    {
        public IntPtr SegmentImagePtr;
        public UInt32 FingerCenterX;
        public UInt32 FingerCenterY;
        public UInt32 Quality;
        public UInt32 Hand;
        public UInt32 Finger;
        public Int32 BoundingBoxL;
        public Int32 BoundingBoxR;
        public Int32 BoundingBoxT;
        public Int32 BoundingBoxB;
        public UInt32 PatternValidity;
        public UInt32 PatternCompleteness;
        public UInt32 Size;
        public Int32 Inclination;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IXMEZA_SEGMENT_IMAGE_EXTERNAL_INFO
    {
        public UInt32 FingerCenterX;
        public UInt32 FingerCenterY;
        public UInt32 Hand;
        public UInt32 Finger;
    };
}
