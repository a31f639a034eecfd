/*
 * Wraps calls into the native layer exposed by JALBELIX_DLL_WRAPPER so that managed callers get
 * integer status codes plus managed arrays or plain values. Byte buffers are copied into or out of
 * unmanaged memory from AllocHGlobal around each native call. The two calibration-image readers
 * first ask JALBELIX_DeviceCharacteristicsRoutines for the image dimensions so they can size that
 * memory. Every method except the assembly-version one catches any exception, writes a message
 * prefixed with the method name into the static JALBELIX_ERROR_CODE_EXCEPTION_STRING, and returns
 * JALBELIX_ERR_EXCEP, so that string is state shared with every other routine that writes it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using JALBELIX.JALBELIX_Defines;
using JALBELIX.JALBELIX_DLL_Wrapper;



namespace JALBELIX.JALBELIX_LibraryFunctions
{
    public class JALBELIX_AuxiliaryRoutines
    {
		public static int JALBELIX_GetUserDataSize( out int UserDataSize )
		{
			int RetVal;

			try {
                // Passes the out parameter straight through to the native call, and the native
                // status comes back unchanged.
                RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_GetUserDataSize(out UserDataSize);
			} catch (Exception e) {
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING = "JALBELIX_GetUserDataSize: " +
					e.Message;
				// C# requires every out parameter to be assigned on every path, so the exception
				// path sets it to 0 before returning.
				UserDataSize = 0;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
            }

			return RetVal;
		}
		// End of JALBELIX_GetUserDataSize.







		public static int JALBELIX_ReadUserData( UInt32 Address, UInt32 Size, Byte[] Data )
		{
			int RetVal;

          	IntPtr DataNative = IntPtr.Zero;

			try {
				// A null array, or one shorter than Size, is rejected with
				// JALBELIX_ERR_NULL_POINTER before any native memory is touched and without
				// setting the exception string; for example, Size 16 with an 8-byte array fails
				// here.
				if ( (Data == null) || (Data.Length < (int)Size) )
					RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_NULL_POINTER;
				else {
					// The native buffer is sized by the whole array, not by Size, so a 64-byte
					// array with Size 16 allocates 64 bytes.
					DataNative = Marshal.AllocHGlobal( Data.Length );
					if ( DataNative == IntPtr.Zero ) {
						JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
							"JALBELIX_ReadUserData: cannot alloc memory";
						return (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
					}
					RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_ReadUserData( Address, Size, DataNative );
					// Copies only the first Size bytes back into Data from index 0, and this runs
					// whatever status the native call returned, so the array contents mean
					// something only when RetVal is OK.
					Marshal.Copy( DataNative, Data, 0, (int)Size );
					Marshal.FreeHGlobal( DataNative );
				}
			} catch (Exception e) {
				Marshal.FreeHGlobal( DataNative );
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING = "LORVAZA_ReadUserData: " + e.Message;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_ReadUserData.







		public static int JALBELIX_WriteUserData( UInt32 Address, UInt32 Size, Byte[] Data )
		{
			int RetVal;

          	IntPtr DataNative = IntPtr.Zero;

			try {
				// The int length is compared against the UInt32 Size with both widened to long, so
				// the comparison holds for any Size value.
				if ( (Data == null) || (Data.Length < Size) )
					return (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_NULL_POINTER;
				// Unlike the read path, only Size bytes are allocated and copied, so array
				// elements past Size are never sent.
				DataNative = Marshal.AllocHGlobal( (int)Size );
				if ( DataNative == IntPtr.Zero ) {
					JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
						"JALBELIX_WriteUserData: cannot alloc memory";
					return (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
				}
				// The managed bytes must sit in native memory before the native write reads them,
				// which is why the copy comes before the call.
				Marshal.Copy( Data, 0, DataNative, (int)Size );
				RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_WriteUserData( Address, Size, DataNative );
				Marshal.FreeHGlobal( DataNative );
			} catch (Exception e) {
				Marshal.FreeHGlobal( DataNative );
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING = "JALBELIX_WriteUserData: " + e.Message;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_WriteUserData.






        public static int JALBELIX_SetCalibrationImage( Boolean FlatScanArea, Byte[] CalibrationImage )
		{
			int RetVal;

          	IntPtr CalibrationImageNative = IntPtr.Zero;

			try {
				// A null or empty image skips allocation and leaves the pointer at IntPtr.Zero,
				// and that zero pointer is what the native call then receives.
				if ( (CalibrationImage != null) && (CalibrationImage.Length > 0) ) {
					CalibrationImageNative = Marshal.AllocHGlobal( CalibrationImage.Length );
					if ( CalibrationImageNative == IntPtr.Zero ) {
						JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
							"JALBELIX_SetCalibrationImage: cannot alloc memory";
						return (int)JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
					}

					Marshal.Copy( CalibrationImage, 0, CalibrationImageNative, CalibrationImage.Length );
				}

				// The native side takes an int flag rather than a bool: true becomes 1 and false
				// becomes 0.
				int FlatScanAreaFlag = FlatScanArea ? 1 : 0;

				RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_SetCalibrationImage( FlatScanAreaFlag, CalibrationImageNative );

				// Frees only when a buffer was actually allocated, which matches the null-or-empty
				// case above.
				if ( CalibrationImageNative != IntPtr.Zero )
					Marshal.FreeHGlobal( CalibrationImageNative );
				
			} catch (Exception e) {
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING = "JALBELIX_SetCalibrationImage: " +
					e.Message;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_SetCalibrationImage.






        public static int JALBELIX_SetCalibrationImage2( UInt32 ScanArea, Byte[] CalibrationImage )
		{
			int RetVal;

          	IntPtr CalibrationImageNative = IntPtr.Zero;

			try {
				// Same flow as JALBELIX_SetCalibrationImage, except the scan area is a UInt32
				// passed through unchanged instead of a converted flag.
				if ( (CalibrationImage != null) && (CalibrationImage.Length > 0) ) {
					CalibrationImageNative = Marshal.AllocHGlobal( CalibrationImage.Length );
					if ( CalibrationImageNative == IntPtr.Zero ) {
						JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
							"JALBELIX_SetCalibrationImage2: cannot alloc memory";
						return (int)JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
					}

					Marshal.Copy( CalibrationImage, 0, CalibrationImageNative, CalibrationImage.Length );
				}

				RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_SetCalibrationImage2( ScanArea, CalibrationImageNative );

				if ( CalibrationImageNative != IntPtr.Zero )
					Marshal.FreeHGlobal( CalibrationImageNative );
				
			} catch (Exception e) {
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING = "JALBELIX_SetCalibrationImage2: " +
					e.Message;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_SetCalibrationImage2.







        public static int JALBELIX_GetCalibrationImage( Boolean FlatScanArea, out Byte[] CalibrationImage, out UInt32 CalibrationDiagnostic )
		{
			int RetVal;

          	IntPtr CalibrationImageNative;

			try {
				UInt32 SpecifiedScanWidth;
				UInt32 SpecifiedScanHeight;
				// The buffer size comes from the device rather than the caller, so this size query
				// must succeed first; any other status is reported as JALBELIX_ERR_EXCEP, with the
				// original status written into the message.
				RetVal = JALBELIX_DeviceCharacteristicsRoutines.JALBELIX_GetCalibrationImageSize( FlatScanArea, out SpecifiedScanWidth, out SpecifiedScanHeight  );
				if ( RetVal != (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_OK ) {
					JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
						"JALBELIX_GetCalibrationImage: cannot get image size; JALBELIX_GetImageSize returned " + RetVal;
					CalibrationImage = null;
					CalibrationDiagnostic = 0;
					return (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
				}

				// The buffer holds one byte per pixel: width 256 and height 360 give 92160 bytes.
				// The product is formed in UInt32 and then cast to int.
				CalibrationImageNative = Marshal.AllocHGlobal( (int)(SpecifiedScanWidth * SpecifiedScanHeight) );
				if ( CalibrationImageNative == IntPtr.Zero ) {
					JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
						"JALBELIX_GetCalibrationImage: cannot alloc memory";
					CalibrationImage = null;
					CalibrationDiagnostic = 0;
					return (int)JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
				}

				int FlatScanAreaFlag = FlatScanArea ? 1 : 0;

				// The native call fills the buffer and the diagnostic value; on a non-OK status
				// both outputs are cleared and the native status is returned as is.
				RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_GetCalibrationImage( FlatScanAreaFlag, CalibrationImageNative, out CalibrationDiagnostic );

				if ( RetVal != (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_OK ) {
					CalibrationImage = null;
					CalibrationDiagnostic = 0;
				}
				else {
					// The managed array has the same width-times-height length as the native
					// buffer, so the copy below transfers every byte.
					CalibrationImage = new Byte[SpecifiedScanWidth * SpecifiedScanHeight];
					if ( CalibrationImage == null ) {
						Marshal.FreeHGlobal( CalibrationImageNative );
						JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
							"JALBELIX_GetCalibrationImage: cannot alloc memory";
						CalibrationImage = null;
						CalibrationDiagnostic = 0;
						return (int)JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
					}
					Marshal.Copy( CalibrationImageNative, CalibrationImage, 0, CalibrationImage.Length );
				}

				// Frees the buffer after both OK and non-OK native results; the early-return
				// branch above frees it on its own.
				Marshal.FreeHGlobal( CalibrationImageNative );
				
			} catch (Exception e) {
				// AllocHGlobal reports failure by throwing OutOfMemoryException, so an allocation
				// failure normally arrives here, with both outputs cleared.
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING = "JALBELIX_GetCalibrationImage: " +
					e.Message;
				CalibrationImage = null;
				CalibrationDiagnostic = 0;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_GetCalibrationImage.







        public static int JALBELIX_GetCalibrationImage2( UInt32 ScanArea, out Byte[] CalibrationImage, out UInt32 CalibrationDiagnostic )
		{
			int RetVal;

          	IntPtr CalibrationImageNative;

			try {
				UInt32 SpecifiedScanWidth;
				UInt32 SpecifiedScanHeight;
				// Mirrors JALBELIX_GetCalibrationImage but sizes the buffer through
				// JALBELIX_GetCalibrationImageSize2 with the UInt32 scan area, then calls
				// LORVAZA_GetCalibrationImage2.
				RetVal = JALBELIX_DeviceCharacteristicsRoutines.JALBELIX_GetCalibrationImageSize2( ScanArea, out SpecifiedScanWidth, out SpecifiedScanHeight  );
				if ( RetVal != (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_OK ) {
					JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
						"JALBELIX_GetCalibrationImage2: cannot get image size; JALBELIX_GetCalibrationImageSize2 returned " + RetVal;
					CalibrationImage = null;
					CalibrationDiagnostic = 0;
					return (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
				}

				CalibrationImageNative = Marshal.AllocHGlobal( (int)(SpecifiedScanWidth * SpecifiedScanHeight) );
				if ( CalibrationImageNative == IntPtr.Zero ) {
					JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
						"JALBELIX_GetCalibrationImage: cannot alloc memory";
					CalibrationImage = null;
					CalibrationDiagnostic = 0;
					return (int)JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
				}

				RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_GetCalibrationImage2( ScanArea, CalibrationImageNative, out CalibrationDiagnostic );

				if ( RetVal != (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_OK ) {
					CalibrationImage = null;
					CalibrationDiagnostic = 0;
				}
				else {
					CalibrationImage = new Byte[SpecifiedScanWidth * SpecifiedScanHeight];
					if ( CalibrationImage == null ) {
						Marshal.FreeHGlobal( CalibrationImageNative );
						JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
							"JALBELIX_GetCalibrationImage2: cannot alloc memory";
						CalibrationImage = null;
						CalibrationDiagnostic = 0;
						return (int)JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
					}
					Marshal.Copy( CalibrationImageNative, CalibrationImage, 0, CalibrationImage.Length );
				}

				Marshal.FreeHGlobal( CalibrationImageNative );
				
			} catch (Exception e) {
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING = "JALBELIX_GetCalibrationImage2: " +
					e.Message;
				CalibrationImage = null;
				CalibrationDiagnostic = 0;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_GetCalibrationImage2.





        public static void JALBELIX_GetMultiScanAPIVersion( out Byte VersionField1, out Byte VersionField2, out Byte VersionField3, out Byte VersionField4 )
		{
			// Reads the version of the assembly that contains this code, not of the native library
			// and not of the calling application.
			System.Reflection.Assembly MyAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			System.Version Version = MyAssembly.GetName().Version;
			
			// Each Version component is an int narrowed to Byte; in the default unchecked context
			// only the low 8 bits survive, so a build number of 300 comes back as 44.
			VersionField1 = (Byte)Version.Major;
			VersionField2 = (Byte)Version.Minor;
			VersionField3 = (Byte)Version.Build;
			VersionField4 = (Byte)Version.Revision;
		}
		// End of JALBELIX_GetMultiScanAPIVersion.







		public static int JALBELIX_GetUnderlyingLibraryDllVersion( out Byte VersionField1, out Byte VersionField2,
			out Byte VersionField3, out Byte VersionField4, out String LowLevelDllName )
		{
			int RetVal;

			try {
				const int SIZE = 200;

				// Pre-sized to a capacity of 200 characters as the buffer the native call writes
				// the library name into.
				StringBuilder LowLevelDllNameNative = new StringBuilder( SIZE );
				if ( LowLevelDllNameNative == null ) {
					JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
						"JALBELIX_GetUnderlyingLibraryDllVersion: cannot alloc memory";
					VersionField1 = 0;
					VersionField2 = 0;
					VersionField3 = 0;
					VersionField4 = 0;
					LowLevelDllName = null;
					return (int)JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
				}

                RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_GetUnderlyingLibraryDllVersion( out VersionField1, out VersionField2, out VersionField3,
					out VersionField4, LowLevelDllNameNative );

				// The name is read out only on success; any other status zeroes all four version
				// fields and nulls the name while still returning the native status.
				if ( RetVal == (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_OK )
					LowLevelDllName = LowLevelDllNameNative.ToString();
				else {
					VersionField1 = 0;
					VersionField2 = 0;
					VersionField3 = 0;
					VersionField4 = 0;
					LowLevelDllName = null;
				}
			} catch (Exception e) {
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
					"JALBELIX_GetUnderlyingLibraryDllVersion: " + e.Message;
				VersionField1 = 0;
				VersionField2 = 0;
				VersionField3 = 0;
				VersionField4 = 0;
				LowLevelDllName = null;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_GetUnderlyingLibraryDllVersion.






		public static int JALBELIX_GetUSBErrorCode( out UInt32 USBErrorCode )
		{
			int RetVal;

			try {
                // Returns the native status unchanged; only an exception turns into
                // JALBELIX_ERR_EXCEP.
                RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_GetUSBErrorCode(out USBErrorCode);
            } catch (Exception e) {
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
					"JALBELIX_GetUSBErrorCode: " + e.Message;
				USBErrorCode = 0;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_GetUSBErrorCode.






		public static int JALBELIX_GetScannerStatistics( out UInt32 Counter, out UInt32 ProductionDate )
		{
			int RetVal;

			try {
                // Both values come straight from the native call; the catch zeroes them because
                // out parameters must be assigned on every path.
                RetVal = JALBELIX_DLL_WRAPPER.LORVAZA_GetScannerStatistics(out Counter, out ProductionDate);
            } catch (Exception e) {
				JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ErrorCodes.JALBELIX_ERROR_CODE_EXCEPTION_STRING =
					"JALBELIX_GetScannerStatistics: " + e.Message;
				Counter = 0;
				ProductionDate = 0;
				RetVal = (int) JALBELIX_Defines.JALBELIX_ErrorCodesDefines.JALBELIX_ERROR_CODE.JALBELIX_ERR_EXCEP;
			}

			return RetVal;
		}
		// End of JALBELIX_GetScannerStatistics.
	}
}
