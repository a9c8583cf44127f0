namespace IBM.Data.Prireria
{
    /// <summary>
    /// Holds only const strings, so the compiler copies each value into the code that reads it;
    /// changing one means rebuilding every assembly that uses it.
    /// </summary>
    internal class IFXNMPCFGConstants
    {
        internal const string FW11_VERSION = "1.1.4322";
        internal const string FW20_VERSION = "2.0.50727";
        internal const string FW40_VERSION = "4.0.30319";
        internal const string PROVIDER_CULTURE = "";
        internal const string PROVIDER_KEY = "7c307b91aa13d208";
        internal const string PROVIDER_NAME = "IBM.Data.Prireria";
        internal const string PROVIDER_SPECIFIC_DIR = "specific";
        /// <summary>
        /// These are plain dotted strings, and nothing here parses or compares them.
        /// </summary>
        internal const string PROVIDERV9_GENERIC11 = "2.81.0.0";
        internal const string PROVIDERV9_GENERIC20 = "3.0.0.2";
        internal const string PROVIDERV9_GENERIC40 = "4.0.0.0";
        internal const string VER11_DIR = "netf11";
        internal const string VER20_DIR = "netf20";
    }
}
