/*
 * xUnit tests of the scanner wrappers, which take managed arrays and flags and return the
 * library's status codes. They cover the user-data area (size, offset reads and writes, bounds and
 * argument checks) and the USB error code left by a refused call. They also cover calibration
 * images kept per scan area and cleared with null, the version queries, and the image counter.
 * User data and calibration images persist between calls, so later tests see what earlier ones
 * wrote.
 */
using System;
using System.Linq;
using JALBELIX.JALBELIX_Defines;
using JALBELIX.JALBELIX_LibraryFunctions;
using Xunit;
using Codes = JALBELIX.JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE;

public class ScannerTests
{
    const int OK = (int)Codes.JALBELIX_OK;

    [Fact]
    public void UserData_IsWrittenAndReadBack()
    {
        int size;
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_GetUserDataSize(out size));
        Assert.Equal(1024, size);
        // Only Size = 4 bytes are written, so the fifth array element, 99, never reaches the area.
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_WriteUserData(100, 4, new byte[] { 1, 2, 3, 4, 99 }));
        var back = new byte[6];
        // Reading 6 bytes from 99 covers one byte on each side of the written range, and both stay
        // 0.
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_ReadUserData(99, 6, back));
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 0 }, back);
    }

    [Fact]
    public void UserData_RefusesANullOrShortArray()
    {
        // Both a null array and one shorter than Size give the null-pointer code, for reads and
        // writes alike.
        Assert.Equal((int)Codes.JALBELIX_ERR_NULL_POINTER, JALBELIX_AuxiliaryRoutines.JALBELIX_ReadUserData(0, 4, null));
        Assert.Equal((int)Codes.JALBELIX_ERR_NULL_POINTER, JALBELIX_AuxiliaryRoutines.JALBELIX_ReadUserData(0, 4, new byte[3]));
        Assert.Equal((int)Codes.JALBELIX_ERR_NULL_POINTER, JALBELIX_AuxiliaryRoutines.JALBELIX_WriteUserData(0, 4, null));
        Assert.Equal((int)Codes.JALBELIX_ERR_NULL_POINTER, JALBELIX_AuxiliaryRoutines.JALBELIX_WriteUserData(0, 4, new byte[3]));
    }

    [Fact]
    public void USBErrorCode_ShowsARefusedWriteUntilTheNextSuccess()
    {
        uint code;
        // 1020 + 8 runs past the 1024-byte end, so the write fails and leaves a non-zero USB code.
        // The write of 1016 + 8 ends exactly at 1024 and resets the code to 0.
        Assert.NotEqual(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_WriteUserData(1020, 8, new byte[8]));
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_GetUSBErrorCode(out code));
        Assert.NotEqual(0u, code);
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_WriteUserData(1016, 8, new byte[8]));
        JALBELIX_AuxiliaryRoutines.JALBELIX_GetUSBErrorCode(out code);
        Assert.Equal(0u, code);
    }

    [Fact]
    public void CalibrationImage_ByFlatOrRollFlag_IsStoredPerAreaAndCleared()
    {
        uint w, h, diag;
        byte[] image;
        // true selects the flat area, and the image must be exactly w*h bytes.
        JALBELIX_DeviceCharacteristicsRoutines.JALBELIX_GetCalibrationImageSize(true, out w, out h);
        var flat = Enumerable.Range(0, (int)(w * h)).Select(i => (byte)(i % 200)).ToArray();
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_SetCalibrationImage(true, flat));
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_GetCalibrationImage(true, out image, out diag));
        Assert.Equal(flat, image);
        Assert.Equal(0u, diag);

        // Passing null clears the stored image. Reading it then gives w*h zero bytes and
        // diagnostic 1.
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_SetCalibrationImage(true, null));
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_GetCalibrationImage(true, out image, out diag));
        Assert.Equal(1u, diag);
        Assert.Equal((int)(w * h), image.Length);
        Assert.All(image, b => Assert.Equal(0, b));
    }

    [Fact]
    public void CalibrationImage_ByScanArea_IsStoredAndAnUnknownAreaFails()
    {
        uint w, h, diag;
        byte[] image;
        // Area 2 is known. Area 9 is not, so setting it fails, and getting it returns
        // JALBELIX_ERR_EXCEP with a null image.
        Assert.Equal(OK, JALBELIX_DeviceCharacteristicsRoutines.JALBELIX_GetCalibrationImageSize2(2, out w, out h));
        var img = Enumerable.Repeat((byte)77, (int)(w * h)).ToArray();
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_SetCalibrationImage2(2, img));
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_GetCalibrationImage2(2, out image, out diag));
        Assert.Equal(img, image);

        Assert.NotEqual(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_SetCalibrationImage2(9, img));
        Assert.Equal((int)Codes.JALBELIX_ERR_EXCEP, JALBELIX_AuxiliaryRoutines.JALBELIX_GetCalibrationImage2(9, out image, out diag));
        Assert.Null(image);
    }

    [Fact]
    public void Versions_AreThisAssemblysAndTheLibrarys()
    {
        byte a, b, c, d;
        string name;
        // The API version is this assembly's own version, field by field. The underlying version
        // and name come from the native library.
        JALBELIX_AuxiliaryRoutines.JALBELIX_GetMultiScanAPIVersion(out a, out b, out c, out d);
        var v = typeof(JALBELIX_AuxiliaryRoutines).Assembly.GetName().Version;
        Assert.Equal((v.Major, v.Minor, v.Build, v.Revision), (a, b, c, d));
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_GetUnderlyingLibraryDllVersion(out a, out b, out c, out d, out name));
        Assert.Equal(("LORVAZA.dll", 1, 0), (name, (int)a, (int)b));
    }

    [Fact]
    public void Statistics_CountTheImagesHandedOut()
    {
        uint before, after, date, w, h, diag;
        byte[] image;
        Assert.Equal(OK, JALBELIX_AuxiliaryRoutines.JALBELIX_GetScannerStatistics(out before, out date));
        Assert.Equal(20240115u, date);
        JALBELIX_DeviceCharacteristicsRoutines.JALBELIX_GetCalibrationImageSize(false, out w, out h);
        JALBELIX_AuxiliaryRoutines.JALBELIX_SetCalibrationImage(false, new byte[w * h]);
        JALBELIX_AuxiliaryRoutines.JALBELIX_GetCalibrationImage(false, out image, out diag);
        JALBELIX_AuxiliaryRoutines.JALBELIX_GetScannerStatistics(out after, out date);
        // A set followed by one get raises the counter by exactly one.
        Assert.Equal(before + 1, after);
    }
}
