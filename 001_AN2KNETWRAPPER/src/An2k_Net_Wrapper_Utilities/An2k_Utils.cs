/*
 * Converts finger and palm data between managed Lists and native list structs, each holding a
 * count and a pointer to an array of pointers, one per element struct in unmanaged memory. The
 * Create...FromNETList methods copy every element into its own AllocHGlobal block, collect the
 * block addresses into a second AllocHGlobal array and hand both to the caller, and
 * FreeAllocatedMemForList releases them afterwards. The CreateNETListFrom... methods walk such an
 * array, read each element back and build new managed objects without freeing anything. Numeric
 * fields travel as decimal strings, so ToString is applied going out and Parse coming back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AN2K_NET_WRAPPER;

namespace An2k_Net_Wrapper_Utilities
{
    public class An2k_Utils
    {
        /// <summary>
        /// Allocates exactly Marshal.SizeOf(data) bytes and copies the struct into them, and the
        /// caller owns the block and must FreeHGlobal it. Given a boxed IntPtr, it yields an
        /// IntPtr.Size block holding that address, which the list builders use to get a pointer's
        /// raw bytes.
        /// </summary>
        public static IntPtr MarshalToPointer(object data)
        {
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            Marshal.StructureToPtr(data, buffer, false);
            return buffer;
        }

        /// <summary>
        /// Returns a new managed copy of the struct at buf, and buf stays allocated and owned by
        /// the caller.
        /// </summary>
        public static object MarshalToStruct(IntPtr buf, Type t)
        {
            return Marshal.PtrToStructure(buf, t);
        }

        /// <summary>
        /// bufArr must hold at least as many bytes as type t occupies in unmanaged form, because
        /// the read takes SizeOf(t) bytes from a block only bufArr.Length long.
        /// </summary>
        public static object DeserializeToStruct(byte[] bufArr, Type t)
        {
            IntPtr buffer = Marshal.AllocHGlobal(bufArr.Length);

            // test to see if buffer is valid
            if (buffer == IntPtr.Zero)
            {
                throw new Exception("ByteArrayToStruct, cannot alloc memory");
            }

            {
                Marshal.Copy(bufArr, 0, buffer, bufArr.Length);
                object result = MarshalToStruct(buffer, t);
                // The temporary block is freed only after the struct has been copied out into
                // result, which no longer refers to it.
                Marshal.FreeHGlobal(buffer);
                return result;
            }
        }

        /// <summary>
        /// Reads strSize bytes and keeps those before the first zero byte, turning each byte into
        /// the char with the same code, so there is no UTF-8 decoding. For bytes 0x41 0x42 0x00
        /// 0x43 with strSize 4 the result is "AB", and with no zero byte all strSize bytes are
        /// kept.
        /// </summary>
        public static string GetStringFromIntPtr(IntPtr Source,int strSize)
        {
            string result = "";
            byte[] st;
            st = new byte[strSize];
            Marshal.Copy(Source, st, 0, strSize);
            for(int i = 0;i < strSize;i++)
            {
                if(st[i] != 0)
                {
                    result += (char)st[i];
                }
                else
                    break;
            }
            return result;
        }

        public static AN2K_FingerAmpList CreateAmpListFromNETList(List<NW_AN2K_FING_AMP> AmpList)
        {
            AN2K_FingerAmpList TempAmpList = new AN2K_FingerAmpList();
            // alloc buffers for pointers
            Byte[] TempBytes = new Byte[IntPtr.Size * AmpList.Count];
            // Each element becomes its own unmanaged block (innerBuf), which stays allocated and
            // belongs to the returned list. Its address is marshaled into a short-lived outerBuf
            // only to get its IntPtr.Size raw bytes, which go into slot i of TempBytes; with
            // 8-byte pointers, element 2 fills bytes 16 to 23.
            for (int i = 0; i < AmpList.Count; i++)
            {
                AN2K_FingerAmp TempAmp = new AN2K_FingerAmp();
                TempAmp.amp_code = AmpList[i].amp_code;
                TempAmp.fing_id = AmpList[i].fing_id;
                IntPtr innerBuf = MarshalToPointer(TempAmp);
                IntPtr outerBuf = MarshalToPointer(innerBuf);
                Marshal.Copy(outerBuf,TempBytes,(IntPtr.Size * i),IntPtr.Size);
                Marshal.FreeHGlobal(outerBuf);
            }
            // The pointer array is allocated after the loop because its size depends on the count,
            // and an empty list gives a zero-length array with num_fingers 0.
            TempAmpList.fingers = Marshal.AllocHGlobal(TempBytes.Length);
            TempAmpList.num_fingers = AmpList.Count;
            Marshal.Copy(TempBytes,0,TempAmpList.fingers,TempBytes.Length);
            return TempAmpList;
        }

        public static List<NW_AN2K_FING_AMP> CreateNETListFromAmpList(AN2K_FingerAmpList AmpList)
        {
            Byte[] TempBytes = new Byte[IntPtr.Size * AmpList.num_fingers];
            Marshal.Copy(AmpList.fingers,TempBytes,0,TempBytes.Length);
            List<NW_AN2K_FING_AMP> result = new List<NW_AN2K_FING_AMP>();
            // Each pointer slot is copied into a fresh outerBuf and read back as an IntPtr to
            // recover the element address, and then the element struct at that address is read.
            // Neither the element blocks nor AmpList.fingers are freed, so the caller still owns
            // them.
            for(int i = 0; i < AmpList.num_fingers;i++)
            {
                IntPtr outerBuf = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.Copy(TempBytes,i*IntPtr.Size,outerBuf,IntPtr.Size);
                IntPtr innerBuf = (IntPtr)MarshalToStruct(outerBuf, typeof(IntPtr));
                AN2K_FingerAmp TempAmp =(AN2K_FingerAmp)MarshalToStruct(innerBuf, typeof(AN2K_FingerAmp));
                NW_AN2K_FING_AMP TempNet = new NW_AN2K_FING_AMP(TempAmp.fing_id, TempAmp.amp_code);
                result.Add(TempNet);
                Marshal.FreeHGlobal(outerBuf);
            }
            return result;
        }

        public static AN2K_FourFingBound CreateSegmListFromNETList(List<NW_AN2K_FING_SEGMENT> SegmList)
        {
            AN2K_FourFingBound TempSegmList = new AN2K_FourFingBound();
            Byte[] TempBytes = new Byte[IntPtr.Size * SegmList.Count];
            for (int i = 0; i < SegmList.Count; i++)
            {
                AN2K_FingerSegment TempSegm = new AN2K_FingerSegment();
                // Bounds are written as decimal text, so a left_bound of 120 becomes "120", and
                // CreateNETListFromSegmList parses them back.
                TempSegm.bottom_bound = SegmList[i].bottom_bound.ToString();
                TempSegm.left_bound = SegmList[i].left_bound.ToString();
                TempSegm.right_bound = SegmList[i].right_bound.ToString();
                TempSegm.top_bound = SegmList[i].top_bound.ToString();
                TempSegm.fing_id = SegmList[i].fing_id;
                IntPtr innerBuf = MarshalToPointer(TempSegm);
                IntPtr outerBuf = MarshalToPointer(innerBuf);
                Marshal.Copy(outerBuf, TempBytes, (IntPtr.Size * i), IntPtr.Size);
                Marshal.FreeHGlobal(outerBuf);
            }
            TempSegmList.fingers = Marshal.AllocHGlobal(TempBytes.Length);
            TempSegmList.num_fingers = SegmList.Count;
            Marshal.Copy(TempBytes, 0, TempSegmList.fingers, TempBytes.Length);
            return TempSegmList;
        }

        public static List<NW_AN2K_FING_SEGMENT> CreateNETListFromSegmList(AN2K_FourFingBound SegmList)
        {
            Byte[] TempBytes = new Byte[IntPtr.Size * SegmList.num_fingers];
            Marshal.Copy(SegmList.fingers, TempBytes, 0, TempBytes.Length);
            List<NW_AN2K_FING_SEGMENT> result = new List<NW_AN2K_FING_SEGMENT>();
            for (int i = 0; i < SegmList.num_fingers; i++)
            {
                IntPtr outerBuf = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.Copy(TempBytes, i * IntPtr.Size, outerBuf, IntPtr.Size);
                IntPtr innerBuf = (IntPtr)MarshalToStruct(outerBuf, typeof(IntPtr));
                Marshal.FreeHGlobal(outerBuf);
                AN2K_FingerSegment TempSegm = (AN2K_FingerSegment)MarshalToStruct(innerBuf, typeof(AN2K_FingerSegment));
                // short.Parse throws on text that is not a whole number from -32768 to 32767,
                // which stops the whole conversion, and the bounds are passed in left, right, top,
                // bottom order.
                NW_AN2K_FING_SEGMENT TempNet = new NW_AN2K_FING_SEGMENT(TempSegm.fing_id, short.Parse(TempSegm.left_bound),
                                                    short.Parse(TempSegm.right_bound), short.Parse(TempSegm.top_bound), short.Parse(TempSegm.bottom_bound));
                result.Add(TempNet);
            }
            return result;
        }

        public static AN2K_FourFingerQuality CreateNfiqListFromNETList(List<NW_AN2K_FING_QUALITY> QualList)
        {
            AN2K_FourFingerQuality TempQualList = new AN2K_FourFingerQuality();
            // Unlike the other builders, this one allocates the pointer array first and writes
            // each element address straight into slot i with WriteIntPtr, which gives the same
            // layout without a staging byte array.
            TempQualList.fingers = Marshal.AllocHGlobal(IntPtr.Size * QualList.Count);
            for (int i = 0; i < QualList.Count;i++)
            {
                AN2K_FingerQuality TempQual = new AN2K_FingerQuality();
                TempQual.quality = QualList[i].quality.ToString();
                TempQual.fing_id = QualList[i].fing_id;
                IntPtr innerBuf = MarshalToPointer(TempQual);
                Marshal.WriteIntPtr(TempQualList.fingers, ((IntPtr.Size * i)), innerBuf);
            }
            TempQualList.num_fingers = QualList.Count;
            return TempQualList;
        }

        public static List<NW_AN2K_FING_QUALITY> CreateNETListFromNfiqList(AN2K_FourFingerQuality QualList)
        {
            Byte[] TempBytes = new Byte[IntPtr.Size * QualList.num_fingers];
            Marshal.Copy(QualList.fingers, TempBytes, 0, TempBytes.Length);
            List<NW_AN2K_FING_QUALITY> result = new List<NW_AN2K_FING_QUALITY>();
            for (int i = 0; i < QualList.num_fingers; i++)
            {
                IntPtr outerBuf = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.Copy(TempBytes, i * IntPtr.Size, outerBuf, IntPtr.Size);
                IntPtr innerBuf = (IntPtr)MarshalToStruct(outerBuf, typeof(IntPtr));
                Marshal.FreeHGlobal(outerBuf);
                AN2K_FingerQuality TempQual = (AN2K_FingerQuality)MarshalToStruct(innerBuf, typeof(AN2K_FingerQuality));
                // byte.Parse accepts only 0 to 255, so a quality string outside that range throws
                // OverflowException and ends the conversion.
                NW_AN2K_FING_QUALITY TempNet = new NW_AN2K_FING_QUALITY(TempQual.fing_id, byte.Parse(TempQual.quality));
                result.Add(TempNet);
            }
            return result;
        }

        public static AN2K_AlternateQualityList CreateAltQualListFromNETList(List<NW_AN2K_ALT_QUAL> AltQualList)
        {
            AN2K_AlternateQualityList TempAltQualList = new AN2K_AlternateQualityList();
            Byte[] TempBytes = new Byte[IntPtr.Size * AltQualList.Count];
            for (int i = 0; i < AltQualList.Count; i++)
            {
                AN2K_AlternateQuality TempQual = new AN2K_AlternateQuality();
                TempQual.Algorithm_ID = AltQualList[i].Algorithm_ID.ToString();
                TempQual.Vendor_ID = AltQualList[i].Vendor_ID.ToString();
                TempQual.quality = AltQualList[i].quality.ToString();
                TempQual.fing_id = AltQualList[i].fing_id;
                IntPtr innerBuf = MarshalToPointer(TempQual);
                IntPtr outerBuf = MarshalToPointer(innerBuf);
                Marshal.Copy(outerBuf, TempBytes, (IntPtr.Size * i), IntPtr.Size);
                Marshal.FreeHGlobal(outerBuf);
            }
            TempAltQualList.fingers = Marshal.AllocHGlobal(TempBytes.Length);
            TempAltQualList.num_fingers = AltQualList.Count;
            Marshal.Copy(TempBytes, 0, TempAltQualList.fingers, TempBytes.Length);
            return TempAltQualList;
        }

        public static List<NW_AN2K_ALT_QUAL> CreateNETListFromAltQualList(AN2K_AlternateQualityList AltQualList)
        {
            Byte[] TempBytes = new Byte[IntPtr.Size * AltQualList.num_fingers];
            Marshal.Copy(AltQualList.fingers, TempBytes, 0, TempBytes.Length);
            List<NW_AN2K_ALT_QUAL> result = new List<NW_AN2K_ALT_QUAL>();
            for (int i = 0; i < AltQualList.num_fingers; i++)
            {
                IntPtr outerBuf = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.Copy(TempBytes, i * IntPtr.Size, outerBuf, IntPtr.Size);
                IntPtr innerBuf = (IntPtr)MarshalToStruct(outerBuf, typeof(IntPtr));
                Marshal.FreeHGlobal(outerBuf);
                AN2K_AlternateQuality TempQual = (AN2K_AlternateQuality)MarshalToStruct(innerBuf, typeof(AN2K_AlternateQuality));
                // Arguments go in the order fing_id, quality, Vendor_ID, Algorithm_ID, and the two
                // IDs are parsed as ushort, so each must be from 0 to 65535.
                NW_AN2K_ALT_QUAL TempNet = new NW_AN2K_ALT_QUAL(TempQual.fing_id, byte.Parse(TempQual.quality), ushort.Parse(TempQual.Vendor_ID), ushort.Parse(TempQual.Algorithm_ID));
                result.Add(TempNet);
            }
            return result;
        }

        public static AN2K_PalmQualityList CreatePalmQualListFromNETList(List<NW_AN2K_PALM_QUAL> PalmQualList)
        {
            AN2K_PalmQualityList TempPalmQualList = new AN2K_PalmQualityList();
            Byte[] TempBytes = new Byte[IntPtr.Size * PalmQualList.Count];
            for (int i = 0; i < PalmQualList.Count; i++)
            {
                AN2K_PalmQuality TempQual = new AN2K_PalmQuality();
                TempQual.Algorithm_ID = PalmQualList[i].Algorithm_ID.ToString();
                TempQual.Vendor_ID = PalmQualList[i].Vendor_ID.ToString();
                TempQual.quality = PalmQualList[i].quality.ToString();
                TempQual.PalmID = PalmQualList[i].PalmID;
                IntPtr innerBuf = MarshalToPointer(TempQual);
                IntPtr outerBuf = MarshalToPointer(innerBuf);
                Marshal.Copy(outerBuf, TempBytes, (IntPtr.Size * i), IntPtr.Size);
                Marshal.FreeHGlobal(outerBuf);
            }
            // The palm struct keeps its count and pointer array in AlgorhythmsNumber and
            // Algorhythms rather than num_fingers and fingers, but the layout is the same as in
            // the finger lists.
            TempPalmQualList.Algorhythms = Marshal.AllocHGlobal(TempBytes.Length);
            TempPalmQualList.AlgorhythmsNumber = PalmQualList.Count;
            Marshal.Copy(TempBytes, 0, TempPalmQualList.Algorhythms, TempBytes.Length);
            return TempPalmQualList;
        }

        public static List<NW_AN2K_PALM_QUAL> CreateNETListFromPalmQualList(AN2K_PalmQualityList PalmQualList)
        {
            Byte[] TempBytes = new Byte[IntPtr.Size * PalmQualList.AlgorhythmsNumber];
            Marshal.Copy(PalmQualList.Algorhythms, TempBytes, 0, TempBytes.Length);
            List<NW_AN2K_PALM_QUAL> result = new List<NW_AN2K_PALM_QUAL>();
            for (int i = 0; i < PalmQualList.AlgorhythmsNumber; i++)
            {
                IntPtr outerBuf = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.Copy(TempBytes, i * IntPtr.Size, outerBuf, IntPtr.Size);
                IntPtr innerBuf = (IntPtr)MarshalToStruct(outerBuf, typeof(IntPtr));
                Marshal.FreeHGlobal(outerBuf);
                AN2K_PalmQuality TempQual = (AN2K_PalmQuality)MarshalToStruct(innerBuf, typeof(AN2K_PalmQuality));
                // PalmID is copied unchanged, while quality and the two IDs are parsed with the
                // same ranges as in the alternate-quality reader.
                NW_AN2K_PALM_QUAL TempNet = new NW_AN2K_PALM_QUAL(TempQual.PalmID, byte.Parse(TempQual.quality), ushort.Parse(TempQual.Vendor_ID), ushort.Parse(TempQual.Algorithm_ID));
                result.Add(TempNet);
            }
            return result;
        }

        /// <summary>
        /// Frees each element block and then the pointer array itself. Use it only for lists built
        /// by the Create...FromNETList helpers, since it calls FreeHGlobal on both levels. NumElem
        /// must match the number of slots.
        /// </summary>
        public static void FreeAllocatedMemForList(IntPtr ListToFree,int NumElem)
        {
            Byte[] TempBytes = new Byte[IntPtr.Size * NumElem];
            Marshal.Copy(ListToFree, TempBytes, 0, TempBytes.Length);
            for (int i = 0; i < NumElem; i++)
            {
                IntPtr outerBuf = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.Copy(TempBytes, i * IntPtr.Size, outerBuf, IntPtr.Size);
                IntPtr innerBuf = (IntPtr)MarshalToStruct(outerBuf, typeof(IntPtr));
                // Each element block is freed before the array at the end, because once the array
                // is freed those addresses can no longer be read from it.
                Marshal.FreeHGlobal(innerBuf);
                Marshal.FreeHGlobal(outerBuf);
            }
            Marshal.FreeHGlobal(ListToFree);
        }
    }
}
