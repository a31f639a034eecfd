using System;
using JALBELIX.JALBELIX_Defines;
using JALBELIX.JALBELIX_DLL_Wrapper;



namespace JALBELIX.JALBELIX_LibraryFunctions
{
    public class JALBELIX_DeviceCharacteristicsRoutines
    {
		/// <summary>
		/// Width and height of the calibration image of the flat or the roll scan area.
		/// </summary>
		public static int JALBELIX_GetCalibrationImageSize( Boolean FlatScanArea, out UInt32 Width, out UInt32 Height )
		{
			int RetVal;

			try {
				int FlatScanAreaFlag = FlatScanArea ? 1 : 0;

				RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_GetCalibrationImageSize( FlatScanAreaFlag, out Width, out Height );
			} catch (Exception e) {
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING = "JALBELIX_GetCalibrationImageSize: " +
					e.Message;
				Width = 0;
				Height = 0;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_GetCalibrationImageSize.







		/// <summary>
		/// Width and height of the calibration image of a numbered scan area.
		/// </summary>
		public static int JALBELIX_GetCalibrationImageSize2( UInt32 ScanArea, out UInt32 Width, out UInt32 Height )
		{
			int RetVal;

			try {
				RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_GetCalibrationImageSize2( ScanArea, out Width, out Height );
			} catch (Exception e) {
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING = "JALBELIX_GetCalibrationImageSize2: " +
					e.Message;
				Width = 0;
				Height = 0;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_GetCalibrationImageSize2.
	}
}
