/*
 * Holds the constants the wrapper passes along and compares against: status codes, version
 * numbers, pixel depth, compression names with their numeric string codes, impression codes,
 * finger positions and a record type number. Every value is a public static field rather than
 * const or readonly, so any code can reassign it at run time.
 */
namespace AN2K_NET_WRAPPER
{
    public class NW_AN2K_ERRORS
    {
        /// <summary>
        /// Null until something assigns it, since it has no initializer, unlike the int codes
        /// below.
        /// </summary>
        public static string NW_AN2K_DLL_EXCEPTION_STRING;

        public static int NW_AN2K_DLL_NO_ERROR = 0;
        public static int NW_AN2K_DLL_BAD_PARAMETER = -1;
        public static int NW_AN2K_DLL_MEMORY = -2;
        public static int NW_AN2K_DLL_RECORD_NOT_FOUND = -3;
        /// <summary>
        /// Shares -3 with NW_AN2K_DLL_RECORD_NOT_FOUND, so a status of -3 matches both names and
        /// the value alone does not tell which lookup failed.
        /// </summary>
        public static int NW_AN2K_DLL_FIELD_NOT_FOUND = -3;
        public static int NW_AN2K_DLL_GENERIC = -4;
        public static int NW_AN2K_DLL_EXCEPTION = 255;
    }

    public class NW_AN2K_VERSIONS
    {
        public static int NW_VERSION_0200 = 200;
        public static int NW_VERSION_0300 = 300;
        public static int NW_VERSION_0400 = 400;
    }

    public class NW_AN2K_PIXEL_DEPTH_DEFINITIONS
    {
        public static int NW_PIXEL_DEPTH_8BPP = 8;
    }

    public class NW_AN2K_COMP_ALGORITHMS
    {
        /// <summary>
        /// Each line pairs a text name with a digit string, and the digits run "0" to "6" down the
        /// lines, so the two fields on one line belong together.
        /// </summary>
        public static string NW_COMP_NONE = "NONE"; public static string NW_BIN_COMP_NONE = "0";
        public static string NW_COMP_WSQ = "WSQ20"; public static string NW_BIN_COMP_WSQ = "1";
        public static string NW_COMP_JPEGB = "JPEGB"; public static string NW_BIN_COMP_JPEGB = "2";
        public static string NW_COMP_JPEGL = "JPEGL"; public static string NW_BIN_COMP_JPEGL = "3";
        public static string NW_JPG2K_COMP = "JP2"; public static string NW_BIN_COMP_JPEG2K = "4";
        public static string NW_JPG2KL_COMP = "JP2L"; public static string NW_BIN_COMP_JPEG2KL = "5";
        public static string NW_PNG_COMP = "PNG"; public static string NW_BIN_COMP_PNG = "6";
    }

    public class NW_AN2K_IMPRESSION_CODES
    {
        public static int NW_ETFS_14_LIVE_SCAN_PLAN = 0;
        public static int NW_ETFS_14_LIVE_SCAN_ROLLED = 1;
        public static int NW_ETFS_14_NON_LIVE_SCAN_PLAN = 2;
        public static int NW_ETFS_14_NON_LIVE_SCAN_ROLLED = 3;
        public static int NW_ETFS_14_LATENT_IMPRESSION = 4;
        public static int NW_ETFS_14_LATENT_TRACING = 5;
        public static int NW_ETFS_14_LATENT_PHOTO = 6;
        public static int NW_ETFS_14_LATENT_LIFT = 7;
    }

    public class NW_AN2K_FINGER_POSITIONS
    {
        /// <summary>
        /// Positions are decimal strings, not ints like the impression codes above, so callers
        /// compare or pass them as text.
        /// </summary>
        public static string NW_ETFS_14_FGP_UNKNOWN = "0";
        public static string NW_ETFS_14_FGP_RIGHT_THUMB = "1";
        public static string NW_ETFS_14_FGP_RIGHT_INDEX = "2";
        public static string NW_ETFS_14_FGP_RIGHT_MIDDLE = "3";
        public static string NW_ETFS_14_FGP_RIGHT_RING = "4";
        public static string NW_ETFS_14_FGP_RIGHT_LITTLE = "5";
        public static string NW_ETFS_14_FGP_LEFT_THUMB = "6";
        public static string NW_ETFS_14_FGP_LEFT_INDEX = "7";
        public static string NW_ETFS_14_FGP_LEFT_MIDDLE = "8";
        public static string NW_ETFS_14_FGP_LEFT_RING = "9";
        public static string NW_ETFS_14_FGP_LEFT_LITTLE = "10";
        public static string NW_ETFS_14_FGP_PLAIN_RIGHT_THUMB = "11";
        public static string NW_ETFS_14_FGP_PLAIN_LEFT_THUMB = "12";
        public static string NW_ETFS_14_FGP_RIGHT_4_FING = "13";
        public static string NW_ETFS_14_FGP_LEFT_4_FING = "14";
        public static string NW_ETFS_14_FGP_2_THUMBS = "15";
    }

    public class NW_AN2K_AN2007_RECORDS
    {
        public static uint NW_TYPE_1_ID = 1;
    }
}
