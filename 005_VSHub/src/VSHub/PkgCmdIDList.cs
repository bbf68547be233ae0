/*
 * Holds numeric command identifiers as public static int fields, so callers share one place for
 * these values.
 */
namespace VSHub
{
    public class PkgCmdIDList
    {
        public static int cmdidSetKeybindings = 2001;
        public static int cmdidEnableDisable = 2002;
        public static int cmdidViEmuSettings = 2003;
        public static int cmdidViEmuSupport = 2004;
        public static int cmdidViEmuPurchase = 2005;
        public static int cmdidViEmuDoc = 2006;
        public static int cmdidViEmuWebsite = 2007;
        public static int cmdidViEmuCustomerArea = 2008;
        public static int cmdidViEmuOpenInstallDir = 2009;
        public static int cmdidViEmuEnterLicense = 2010;
        /// <summary>
        /// The numbering jumps here from 2010 to 2020, so the identifiers form two separate runs
        /// rather than one contiguous range.
        /// </summary>
        public static int cmdidViEmuEnterInputMode = 2020;
        public static int cmdidViEmuEnterNormalMode = 2021;
        public static int cmdidViEmuEnterVisualMode = 2022;
    };
}
