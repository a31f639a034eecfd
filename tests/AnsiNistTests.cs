/*
 * xUnit tests that drive the AN2K wrapper end to end. They build a transaction or record through
 * the NW_ classes, then check both the values read back through Info and the serialised bytes in
 * Buffer. The builder helpers make one valid record of each type with fixed values, and the
 * matching AssertTypeN helpers check those same values. A record can therefore be checked right
 * after creation and again after the whole transaction is written and parsed. Parallel runs are
 * switched off for the assembly, so two tests never set the static NW_AN2K_DLL_EXCEPTION_STRING or
 * enter the native library at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AN2K_NET_WRAPPER;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AnsiNistTests
{
    /// <summary>
    /// Fills every optional field, so Info can be checked for all ten Type-1 values.
    /// </summary>
    static NW_AN2K_ANSI_NIST NewTransaction()
    {
        return new NW_AN2K_ANSI_NIST(NW_AN2K_VERSIONS.NW_VERSION_0300, "CAR", 4, "DEST00001", "ORIG00001",
            "TCN-0001", "TCR-0001", 19.69f, 19.69f, "NORAM");
    }

    /// <summary>
    /// Byte i is (7i + seed) mod 256, so seed 2 gives 2, 9, 16 and so on. Different seeds let a
    /// replaced image be told apart from the one it replaced.
    /// </summary>
    static byte[] Image(int w, int h, int seed)
    {
        return Enumerable.Range(0, w * h).Select(i => (byte)((i * 7 + seed) % 256)).ToArray();
    }

    static NW_AN2K_Type2_RECORD Type2()
    {
        var rec = new NW_AN2K_Type2_RECORD();
        // Two amputations, fingers 7 and 10 with codes XX and UP. AssertType2 expects them back in
        // this order.
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR, rec.NW_CreateETFStype_2("ACME", "Slap-4", "SN-12345",
            new List<NW_AN2K_FING_AMP> { new NW_AN2K_FING_AMP(7, "XX"), new NW_AN2K_FING_AMP(10, "UP") }));
        return rec;
    }

    static NW_AN2K_Type4_RECORD Type4()
    {
        var rec = new NW_AN2K_Type4_RECORD();
        // 40x30 at one byte per pixel is 1200 bytes. The position is given as the text "2" and
        // stored as a number, with impression 1 and resolution ID 1.
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR, rec.NW_image2ETFStype_4(Image(40, 30, 1), 1200, 1, "2", 1, 40, 30, NW_AN2K_COMP_ALGORITHMS.NW_COMP_NONE));
        return rec;
    }

    static NW_AN2K_Type14_RECORD Type14()
    {
        var rec = new NW_AN2K_Type14_RECORD();
        // Every list has entries, so all five come back for AssertType14. The alternate quality
        // uses 255 and 65535, the top values of a byte and of a 16-bit number.
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR, rec.NW_image2ETFStype_14(Image(80, 50, 2), 4000, 80, 50, 8, 20.0,
            NW_AN2K_COMP_ALGORITHMS.NW_COMP_NONE, NW_AN2K_IMPRESSION_CODES.NW_ETFS_14_LIVE_SCAN_PLAN, "ORIG00001",
            "four fingers", NW_AN2K_FINGER_POSITIONS.NW_ETFS_14_FGP_RIGHT_4_FING,
            new List<NW_AN2K_FING_AMP> { new NW_AN2K_FING_AMP(5, "XX") },
            new List<NW_AN2K_FING_SEGMENT> { new NW_AN2K_FING_SEGMENT(2, 1, 19, 2, 48), new NW_AN2K_FING_SEGMENT(3, 21, 39, 0, 49) },
            new List<NW_AN2K_FING_QUALITY> { new NW_AN2K_FING_QUALITY(2, 1), new NW_AN2K_FING_QUALITY(3, 4) },
            new List<NW_AN2K_ALT_QUAL> { new NW_AN2K_ALT_QUAL(2, 80, 15, 7) },
            new List<NW_AN2K_ALT_QUAL> { new NW_AN2K_ALT_QUAL(3, 255, 65535, 1) }));
        return rec;
    }

    static NW_AN2K_Type15_RECORD Type15()
    {
        var rec = new NW_AN2K_Type15_RECORD();
        // 60x60 = 3600 bytes. The palm position is the text "21", and its single quality entry
        // uses the same palm ID.
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR, rec.NW_image2ETFStype_15(Image(60, 60, 3), 3600, 60, 60, 8, 20.0, NW_AN2K_COMP_ALGORITHMS.NW_COMP_NONE,
            1, "ORIG00001", "palm", "21", new List<NW_AN2K_PALM_QUAL> { new NW_AN2K_PALM_QUAL(21, 90, 300, 2) }));
        return rec;
    }

    [Fact]
    public void Create_WritesTheType1HeaderThatInfoReadsBack()
    {
        var an = NewTransaction();
        // The written transaction opens with the Type-1 length field.
        Assert.StartsWith("1.001:", Encoding.ASCII.GetString(an.Buffer));
        var info = an.Info;
        Assert.Equal(300, info.Version);
        Assert.Equal("CAR", info.TransactionType);
        Assert.Equal(4, info.Priority);
        Assert.Equal("DEST00001", info.DestinationAgency);
        Assert.Equal("ORIG00001", info.OriginatingAgency);
        Assert.Equal("TCN-0001", info.TransactionControl);
        Assert.Equal("TCR-0001", info.TransactionControlReference);
        Assert.Equal(19.69f, info.NominalScanRes);
        Assert.Equal(19.69f, info.NominalTXRes);
        Assert.Equal("NORAM", info.Domain);
        // A new transaction holds only its Type-1 record.
        Assert.Equal(1, an.num_records);
    }

    [Fact]
    public void Create_WithAnEmptyRequiredField_GivesBadParameterAndNoBuffer()
    {
        var an = new NW_AN2K_ANSI_NIST();
        // An empty control number gives BAD_PARAMETER and leaves Buffer null. The constructor with
        // an empty transaction type also ends with no Buffer instead of throwing.
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER,
            an.NW_Create_ANSI_NIST(300, "CAR", 4, "DEST", "ORIG", "", null, 19.69f, 19.69f, null));
        Assert.Null(an.Buffer);
        Assert.Null(new NW_AN2K_ANSI_NIST(300, "", 4, "DEST", "ORIG", "TCN", null, 19.69f, 19.69f, null).Buffer);
    }

    [Fact]
    public void Create_WithoutOptionalFields_ReadsThemBackAsNull()
    {
        var info = new NW_AN2K_ANSI_NIST(200, "CAR", 1, "DEST", "ORIG", "TCN", null, 19.69f, 19.69f, null).Info;
        Assert.Equal(200, info.Version);
        Assert.Null(info.TransactionControlReference);
        Assert.Null(info.Domain);
    }

    [Fact]
    public void Info_OnBytesThatAreNotATransaction_GivesNullAndTheReason()
    {
        // The static message is cleared first, so the check below can only pass on a message from
        // this read.
        NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING = null;
        Assert.Null(new NW_AN2K_ANSI_NIST(Encoding.ASCII.GetBytes("not a transaction")).Info);
        Assert.Contains("Unable to read buffer", NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION_STRING);

        // A transaction cut short is refused as well.
        var an = NewTransaction();
        // Dropping just the last byte is enough to make the read fail.
        Assert.Null(new NW_AN2K_ANSI_NIST(an.Buffer.Take(an.Buffer.Length - 1).ToArray()).Info);
    }

    [Fact]
    public void UpdateType1_ChangesTheResolutionsInTheBytes()
    {
        var an = NewTransaction();
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR, an.NW_UpdateETFStype_1(39.37f, 19.69f));
        // Field 1.011 holds the nominal scanning resolution as text.
        Assert.Contains("1.011:39.37", Encoding.ASCII.GetString(an.Buffer));
        Assert.Equal(39.37f, an.Info.NominalScanRes);
        Assert.Equal(19.69f, an.Info.NominalTXRes);
    }

    static void AssertType2(NW_AN2K_Type2_StoredInfo info)
    {
        Assert.Equal("ACME", info.Mak);
        Assert.Equal("Slap-4", info.Modl);
        Assert.Equal("SN-12345", info.SerNo);
        Assert.Equal(new[] { "7 XX", "10 UP" }, info.amp_list.Select(a => a.fing_id + " " + a.amp_code));
    }

    static void AssertType4(NW_AN2K_Type4_StoredInfo info)
    {
        Assert.Equal(Image(40, 30, 1), info.ImagePtr);
        Assert.Equal(1200, info.ImageSize);
        Assert.Equal(1, info.ImageImpression);
        // The single position comes back as six slots: the given 2, then five unused slots of 255.
        Assert.Equal(new[] { "2", "255", "255", "255", "255", "255" }, info.finger_position_list);
        Assert.Equal(1, info.ImageResolution);
        Assert.Equal(40, info.w);
        Assert.Equal(30, info.h);
        // NW_COMP_NONE reads back as the text NONE.
        Assert.Equal("NONE", info.ImageCompression);
    }

    [Fact]
    public void Type4_RefusesAPositionThatIsNotANumberAndAShortImage()
    {
        var rec = new NW_AN2K_Type4_RECORD();
        // A position that is not a number fails with NW_AN2K_DLL_EXCEPTION, and a stated size of
        // 17 for a 16-byte image fails as a bad parameter. Neither leaves a record pointer behind.
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_EXCEPTION, rec.NW_image2ETFStype_4(Image(4, 4, 0), 16, 1, "thumb", 1, 4, 4, "NONE"));
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER, rec.NW_image2ETFStype_4(Image(4, 4, 0), 17, 1, "1", 1, 4, 4, "NONE"));
        Assert.Equal(IntPtr.Zero, rec.RecPtr);
    }

    static void AssertType14(NW_AN2K_Type14_StoredInfo info)
    {
        Assert.Equal(Image(80, 50, 2), info.ImagePtr);
        Assert.Equal(4000, info.ImageSize);
        Assert.Equal((80, 50, 8, 20.0), (info.w, info.h, info.PixelDepth, info.Resolution_ppmm));
        Assert.Equal("NONE", info.ImageCompression);
        // NW_ETFS_14_LIVE_SCAN_PLAN reads back as 0, and NW_ETFS_14_FGP_RIGHT_4_FING as position
        // 13.
        Assert.Equal(0, info.ImageImpression);
        Assert.Equal("ORIG00001", info.source_str);
        Assert.Equal("four fingers", info.comment);
        Assert.Equal(new[] { "13" }, info.finger_position_list);
        Assert.Equal(new[] { "5 XX" }, info.amp_list.Select(a => a.fing_id + " " + a.amp_code));
        Assert.Equal(new[] { "2 1 19 2 48", "3 21 39 0 49" }, info.segmentation_list.Select(s =>
            $"{s.fing_id} {s.left_bound} {s.right_bound} {s.top_bound} {s.bottom_bound}"));
        Assert.Equal(new[] { "2 1", "3 4" }, info.NFIQ_quality_list.Select(q => q.fing_id + " " + q.quality));
        Assert.Equal(new[] { "2 80 15 7" }, info.segmentation_quality_list.Select(q => $"{q.fing_id} {q.quality} {q.Vendor_ID} {q.Algorithm_ID}"));
        Assert.Equal(new[] { "3 255 65535 1" }, info.alternate_quality_list.Select(q => $"{q.fing_id} {q.quality} {q.Vendor_ID} {q.Algorithm_ID}"));
    }

    [Fact]
    public void Type14_UpdateReplacesImageAndLists()
    {
        var rec = Type14();
        // The nulls empty the amputation and quality lists instead of keeping the old entries. The
        // comment, which the update does not take, survives unchanged.
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR, rec.NW_UpdateETFStype_14(Image(10, 10, 9), 100, 10, 10, 50.0, null,
            new List<NW_AN2K_FING_SEGMENT> { new NW_AN2K_FING_SEGMENT(4, 0, 9, 0, 9) }, null, null, null));
        var info = rec.Info;
        Assert.Equal(Image(10, 10, 9), info.ImagePtr);
        Assert.Equal((10, 10, 50.0), (info.w, info.h, info.Resolution_ppmm));
        Assert.Empty(info.amp_list);
        Assert.Equal(4, info.segmentation_list.Single().fing_id);
        Assert.Empty(info.NFIQ_quality_list);
        Assert.Equal("four fingers", info.comment);
    }

    static void AssertType15(NW_AN2K_Type15_StoredInfo info)
    {
        Assert.Equal(Image(60, 60, 3), info.ImagePtr);
        Assert.Equal((60, 60, 8, 20.0, 1), (info.w, info.h, info.PixelDepth, info.Resolution_ppmm, info.ImageImpression));
        Assert.Equal(("ORIG00001", "palm", "21", "NONE"), (info.source_str, info.comment, info.PalmPosition, info.ImageCompression));
        Assert.Equal(new[] { "21 90 300 2" }, info.palm_quality_list.Select(q => $"{q.PalmID} {q.quality} {q.Vendor_ID} {q.Algorithm_ID}"));
    }

    [Fact]
    public void Type2_GivesBackDeviceAndAmputations() { AssertType2(Type2().Info); }

    [Fact]
    public void Type4_GivesBackImageAndHeader() { AssertType4(Type4().Info); }

    [Fact]
    public void Type14_GivesBackImageAndAllFiveLists() { AssertType14(Type14().Info); }

    [Fact]
    public void Type15_GivesBackPalm() { AssertType15(Type15().Info); }

    [Fact]
    public void Type15_UpdateReplacesImageAndQualities()
    {
        var rec = Type15();
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR, rec.NW_UpdateETFStype_15(Image(20, 30, 4), 600, 20, 30, 39.4,
            new List<NW_AN2K_PALM_QUAL> { new NW_AN2K_PALM_QUAL(22, 10, 1, 1) }));
        var info = rec.Info;
        Assert.Equal(Image(20, 30, 4), info.ImagePtr);
        Assert.Equal((20, 30, 39.4), (info.w, info.h, info.Resolution_ppmm));
        Assert.Equal(22, info.palm_quality_list.Single().PalmID);
    }

    [Fact]
    public void Insert_PutsTheRecordAtItsPosition()
    {
        var an = NewTransaction();
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR, an.NW_insert_ANSI_NIST_record_ETFS(Type4(), 1));
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR, an.NW_insert_ANSI_NIST_record_ETFS(Type2(), 1));
        Assert.Equal(3, an.num_records);
        var text = Encoding.ASCII.GetString(an.Buffer);
        // In 1.003, 0x1F separates a type from its value and 0x1E separates entries. The header
        // entry says type 1 with two further records. The Type-2, inserted last but at index 1,
        // comes first with 01, and the Type-4 moves to 02.
        Assert.Contains("1.003:1\x1F" + "2\x1E" + "2\x1F" + "01\x1E" + "4\x1F" + "02", text);
        // The Type-2 length field is written before its make field, so fields keep their numeric
        // order.
        Assert.True(text.IndexOf("2.001:") < text.IndexOf("2.067:ACME"));
    }

    [Fact]
    public void Insert_RefusesARecordWithNoDataAndABadPosition()
    {
        var an = NewTransaction();
        // A record wrapper with nothing built is refused as a bad parameter. An index past the end
        // throws instead. Neither changes the record count.
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_BAD_PARAMETER, an.NW_insert_ANSI_NIST_record_ETFS(new NW_AN2K_Type2_RECORD(), 1));
        Assert.Throws<Exception>(() => an.NW_insert_ANSI_NIST_record_ETFS(Type2(), 2));
        Assert.Equal(1, an.num_records);
    }

    [Fact]
    public void Delete_RemovesTheRecordFromTheBytes()
    {
        var an = NewTransaction();
        an.NW_insert_ANSI_NIST_record_ETFS(Type2(), 1);
        an.NW_insert_ANSI_NIST_record_ETFS(Type15(), 2);
        // Removes the Type-2 at index 1, leaving the header and the palm record.
        Assert.Equal(NW_AN2K_ERRORS.NW_AN2K_DLL_NO_ERROR, an.NW_delete_ANSI_NIST_record(1));
        Assert.Equal(2, an.num_records);
        Assert.DoesNotContain("2.067:", Encoding.ASCII.GetString(an.Buffer));
        Assert.Equal("TCN-0001", an.Info.TransactionControl);
        // Two records remain, so index 2 is past the end and throws.
        Assert.Throws<Exception>(() => an.NW_delete_ANSI_NIST_record(2));
    }

    static NW_AN2K_ANSI_NIST FullTransaction()
    {
        var an = NewTransaction();
        an.NW_insert_ANSI_NIST_record_ETFS(Type2(), 1);
        an.NW_insert_ANSI_NIST_record_ETFS(Type4(), 2);
        an.NW_insert_ANSI_NIST_record_ETFS(Type14(), 3);
        an.NW_insert_ANSI_NIST_record_ETFS(Type15(), 4);
        return an;
    }

    [Fact]
    public void FullTransaction_WrittenReadBackAndListed_GivesBackEveryValue()
    {
        // The bytes are parsed from a separate array.
        var read = new NW_AN2K_ANSI_NIST(FullTransaction().Buffer.ToArray());
        Assert.Equal("TCN-0001", read.Info.TransactionControl);
        var list = read.NW_GetRecordsList();
        // The header plus the four inserted records.
        Assert.Equal(5, list.Count);
        AssertType2(new NW_AN2K_Type2_RECORD { RecPtr = list[1].RecPtr }.Info);
        AssertType4(new NW_AN2K_Type4_RECORD { RecPtr = list[2].RecPtr }.Info);
        AssertType14(new NW_AN2K_Type14_RECORD { RecPtr = list[3].RecPtr }.Info);
        AssertType15(new NW_AN2K_Type15_RECORD { RecPtr = list[4].RecPtr }.Info);
    }

    [Fact]
    public void WrittenBytes_HaveEachLenEqualToItsRecordAndTheSeparatorsInPlace()
    {
        byte[] b = FullTransaction().Buffer;
        int pos = 0;
        foreach (int type in new[] { 1, 2, 4, 14, 15 })
        {
            int len;
            if (type == 4)
            {
                // Type-4 is binary. Its length is the first four bytes, big-endian, and covers an
                // 18-byte fixed header plus the 1200 image bytes.
                len = (b[pos] << 24) | (b[pos + 1] << 16) | (b[pos + 2] << 8) | b[pos + 3];
                Assert.Equal(18 + 1200, len);
            }
            else
            {
                // Tagged records begin "type.001:length", and 16 bytes hold that whole field.
                string head = Encoding.ASCII.GetString(b, pos, 16);
                Assert.StartsWith(type + ".001:", head);
                // The length runs up to the 0x1D group separator. It counts the whole record, so
                // the record's last byte must be the 0x1C file separator.
                len = int.Parse(head.Substring(head.IndexOf(':') + 1).Split('\x1D')[0]);
                Assert.Equal(0x1C, b[pos + len - 1]);
                string fields = Encoding.ASCII.GetString(b, pos, len - 1);
                // Types 14 and 15 end with raw image bytes in field 999, which may contain 0x1D,
                // so only the all-text records are split into fields.
                if (type < 14)
                    Assert.All(fields.Split('\x1D'), f => Assert.StartsWith(type + ".", f));
            }
            pos += len;
        }
        // Walking the lengths must land exactly on the buffer end, so no record is short, long or
        // extra.
        Assert.Equal(b.Length, pos);
        Assert.Contains("14.999:", Encoding.ASCII.GetString(b));
        Assert.Contains("15.999:", Encoding.ASCII.GetString(b));
    }
}
