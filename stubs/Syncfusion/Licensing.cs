// Stand-in for Syncfusion.Licensing (not served by any registry). It can validate no licence
// key, so it accepts none: whatever is registered, the XlsIO stand-in stays unlicensed and marks
// every workbook that it saves.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
            // No key can be validated here, so registering one licenses nothing.
        }

        internal static bool IsLicensed => false;
    }
}
