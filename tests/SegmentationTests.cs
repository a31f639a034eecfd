/*
 * Tests for NW_IXMEZA_ProcessImage that paint synthetic slap images of dark bars on white, pass
 * them in through NW_IXMEZA_InputData, and check the segment count, boxes, finger labels, crops
 * and diagnostic bits that come back. Reading OutputAfterProcess or OutputAfterFastProcess runs
 * the processing on whatever input is set at that moment. Some tests change settings that outlive
 * a single input, such as the missing-finger mask, an internal parameter or the rotation buffer
 * held in IXMEZA_Globals. Those tests put the setting back afterwards, so the other tests run with
 * the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteLio;
using RENMEVIO;
using Xunit;

public class SegmentationTests
{
    /// <summary>
    /// Image is 400x300 and each crop is 64x240. Each Fingers entry is {left column, right column
    /// inclusive, top row}, and Slap fills every finger down to row 249.
    /// </summary>
    const uint W = 400, H = 300, CropX = 64, CropY = 240;
    // Four fingers side by side, the middle two reaching highest.
    static readonly int[][] Fingers = { new[] { 40, 90, 70 }, new[] { 120, 170, 40 }, new[] { 200, 250, 45 }, new[] { 280, 330, 80 } };

    /// <summary>
    /// Row-major 8-bit canvas where 255 is background and 30 is ridge. With upsideDown, row y is
    /// drawn at H-1-y, so the finger spanning rows 70..249 lands on rows 50..229 with its tip
    /// pointing down.
    /// </summary>
    static byte[] Slap(IEnumerable<int[]> fingers, bool upsideDown = false)
    {
        var img = Enumerable.Repeat((byte)255, (int)(W * H)).ToArray();
        foreach (var f in fingers)
            for (int y = f[2]; y < 250; y++)
                for (int x = f[0]; x <= f[1]; x++)
                    img[(upsideDown ? H - 1 - y : y) * W + x] = 30;
        return img;
    }

    /// <summary>
    /// Option defaults to 0, the full processing path with crops. The crop size always comes from
    /// CropX and CropY.
    /// </summary>
    static NW_IXMEZA_InputData Input(byte[] img, uint option = 0)
    {
        return new NW_IXMEZA_InputData { ImageFrame = img, ImageSizeX = W, ImageSizeY = H, ImageType = 0,
            SegmentationOption = option, SegmentImageSizeX = CropX, SegmentImageSizeY = CropY };
    }

    [Fact]
    public void Process_FindsTheFourFingersWhereDrawnWithTheirCrops()
    {
        var outp = new NW_IXMEZA_ProcessImage(Input(Slap(Fingers))).OutputAfterProcess;
        Assert.Equal(4u, outp.Segment_Number);
        Assert.Equal(0u, outp.Diag.Diagnostic);
        for (int i = 0; i < 4; i++)
        {
            var s = outp.Segment_List[i];
            // The bottom edge is 249 because Slap stops filling before row 250.
            Assert.Equal((Fingers[i][0], Fingers[i][1], Fingers[i][2], 249), (s.SegBoundingBoxL, s.SegBoundingBoxR, s.SegBoundingBoxT, s.SegBoundingBoxB));
            // The expected centre is the midpoint of the box, for example (40+90)/2 = 65.
            Assert.Equal((uint)(Fingers[i][0] + Fingers[i][1]) / 2, s.FCX);
            // With no hints, the expected labels run 2 to 5 from left to right.
            Assert.Equal((uint)(2 + i), s.Finger);
            Assert.Equal(100u, s.SegQuality);
            Assert.Equal(0, s.SegInclination);
            Assert.Equal((int)(CropX * CropY), s.Frame.Length);
            // The crop's middle pixel, at row 120 and column 32, should fall on the finger, while
            // its top-left corner should be background.
            Assert.Equal(30, s.Frame[CropY / 2 * CropX + CropX / 2]);
            Assert.Equal(255, s.Frame[0]);
        }
        // The input frame is expected to come back unchanged.
        Assert.Equal(Slap(Fingers), outp.OutputFrame);
    }

    [Fact]
    public void Process_LabelsTheFingersFromTheHints()
    {
        var input = Input(Slap(Fingers));
        // The expected labels follow whichever hint is closer to each finger. Centres 65 and 145
        // lie nearer x=60 and take 10, while 225 and 305 lie nearer x=310 and take 7.
        input.ExternalInfoList = new List<IXMEZA_SEGMENT_IMAGE_EXTERNAL_INFO> {
            new IXMEZA_SEGMENT_IMAGE_EXTERNAL_INFO { FingerCenterX = 60, FingerCenterY = 150, Hand = 1, Finger = 10 },
            new IXMEZA_SEGMENT_IMAGE_EXTERNAL_INFO { FingerCenterX = 310, FingerCenterY = 150, Hand = 1, Finger = 7 } };
        var segs = new NW_IXMEZA_ProcessImage(input).OutputAfterProcess.Segment_List;
        Assert.Equal(new uint[] { 10, 10, 7, 7 }, segs.Select(s => s.Finger));
        Assert.All(segs, s => Assert.Equal(1u, s.Hand));
    }

    [Fact]
    public void Process_RefusesNullInputAndReportsANativeFailure()
    {
        // Null input is refused both at construction and through the setter, and reading either
        // output before any input is set also throws.
        Assert.Throws<Exception>(() => new NW_IXMEZA_ProcessImage(null));
        var proc = new NW_IXMEZA_ProcessImage();
        Assert.Throws<Exception>(() => proc.InputToSet = null);
        Assert.Throws<Exception>(() => proc.OutputAfterProcess);
        Assert.Throws<Exception>(() => proc.OutputAfterFastProcess);

        var input = Input(Slap(Fingers));
        // A zero width makes processing fail, and the exception message is expected to carry the
        // return value 1.
        input.ImageSizeX = 0;
        proc.InputToSet = input;
        var e = Assert.Throws<Exception>(() => proc.OutputAfterProcess);
        Assert.Contains("returned 1", e.Message);
    }

    [Fact]
    public void FastProcess_GivesTheCountAndNoCrops()
    {
        var proc = new NW_IXMEZA_ProcessImage(Input(Slap(Fingers), NW_IXMEZA_SEGMENTATION_OPTIONS.NW_IXMEZA_FAST_PROCESSING_PRELIMINARY_SEGMENT_DATA));
        var fast = proc.OutputAfterFastProcess;
        Assert.Equal(4u, fast.Segment_Number);
        // Fast output gives only the count. A full pass under the same option also produces
        // segments without crop frames.
        Assert.Null(fast.Segment_List);
        Assert.All(proc.OutputAfterProcess.Segment_List, s => Assert.Null(s.Frame));
    }

    [Fact]
    public void MissingFingers_ChangeWhatIsExpectedAndTheLabels_AndTheCounterFollows()
    {
        // Skip(1) drops the leftmost finger, so only three are drawn and diagnostic bit 1 flags
        // the shortfall.
        var proc = new NW_IXMEZA_ProcessImage(Input(Slap(Fingers.Skip(1))));
        var outp = proc.OutputAfterProcess;
        Assert.Equal(3u, outp.Segment_Number);
        Assert.Equal(1u, outp.Diag.Diagnostic & 1);
        Assert.Equal(3, proc.NW_IXMEZA_GetFingerprintCounter());
        try
        {
            // Mask 0x01 declares the first finger missing, which clears the diagnostic and shifts
            // the labels to 3, 4 and 5.
            proc.NW_IXMEZA_Slap4_MissingFingers(0x01);
            outp = proc.OutputAfterProcess;
            Assert.Equal(0u, outp.Diag.Diagnostic);
            Assert.Equal(new uint[] { 3, 4, 5 }, outp.Segment_List.Select(s => s.Finger));

            // The mask stays in force for the next input, so a full four-finger slap is still cut
            // to three segments and raises bit 2. For that reason finally clears the mask.
            proc.InputToSet = Input(Slap(Fingers));
            outp = proc.OutputAfterProcess;
            Assert.Equal(3u, outp.Segment_Number);
            Assert.Equal(2u, outp.Diag.Diagnostic & 2);
        }
        finally { proc.NW_IXMEZA_Slap4_MissingFingers(0); }
    }

    [Fact]
    public void RotationCheck_TellsAnUpsideDownSlap()
    {
        var proc = new NW_IXMEZA_ProcessImage(Input(Slap(Fingers)));
        int upright, turned;
        byte diag;
        // The rotation check works on the most recent processing result, so processing has to run
        // before each call.
        _ = proc.OutputAfterProcess;
        proc.NW_IXMEZA_CheckFingerRotation180Degree(out upright, out diag);
        Assert.Equal(0, diag);
        proc.InputToSet = Input(Slap(Fingers, upsideDown: true));
        _ = proc.OutputAfterProcess;
        proc.NW_IXMEZA_CheckFingerRotation180Degree(out turned, out diag);
        Assert.True(upright < 50 && turned > 50, $"upright {upright}, turned {turned}");
    }

    [Fact]
    public void RotationBuffer_IsSetAndReleased()
    {
        var proc = new NW_IXMEZA_ProcessImage();
        // The buffer lives in static IXMEZA_Globals fields shared by every instance. Release sets
        // both the pointer and the size back to zero.
        Assert.Equal(NW_IXMEZA_ErrorCodes.NW_IXMEZA_NO_ERROR, proc.NW_IXMEZA_SetRotationBuffer1000DPI(4096));
        Assert.NotEqual(IntPtr.Zero, IXMEZA_Globals.RotationBuffer1000Dpi);
        Assert.Equal(4096u, IXMEZA_Globals.RotationBufferSize);
        proc.NW_IXMEZA_ReleaseRotationBuffer1000DPI();
        Assert.Equal(IntPtr.Zero, IXMEZA_Globals.RotationBuffer1000Dpi);
        Assert.Equal(0u, IXMEZA_Globals.RotationBufferSize);

        // A size that can't be allocated leaves no freed buffer behind to be freed again.
        Assert.Equal(NW_IXMEZA_ErrorCodes.NW_IXMEZA_NO_ERROR, proc.NW_IXMEZA_SetRotationBuffer1000DPI(1024));
        // The failed allocation throws and leaves the pointer at zero, and a later set still
        // succeeds.
        Assert.Throws<Exception>(() => proc.NW_IXMEZA_SetRotationBuffer1000DPI(uint.MaxValue));
        Assert.Equal(IntPtr.Zero, IXMEZA_Globals.RotationBuffer1000Dpi);
        Assert.Equal(NW_IXMEZA_ErrorCodes.NW_IXMEZA_NO_ERROR, proc.NW_IXMEZA_SetRotationBuffer1000DPI(1024));
        proc.NW_IXMEZA_ReleaseRotationBuffer1000DPI();
    }

    [Fact]
    public void InternalParameter_SetsTheThreshold()
    {
        var proc = new NW_IXMEZA_ProcessImage(Input(Slap(Fingers)));
        try
        {
            // Setting parameter 1 to 20 yields no segments and a null list. finally writes 128
            // back so later tests do not run with 20.
            proc.NW_IXMEZA_SetInternalParameterValue(1, 20);
            var outp = proc.OutputAfterProcess;
            Assert.Equal(0u, outp.Segment_Number);
            Assert.Null(outp.Segment_List);
        }
        finally { proc.NW_IXMEZA_SetInternalParameterValue(1, 128); }
    }
}
