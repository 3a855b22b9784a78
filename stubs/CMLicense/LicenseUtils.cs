namespace CMLicense
{
    /// <summary>
    /// Stand-in for the vendor's licence library. The licence is never confirmed here, so the
    /// program stays in demo mode; no key, setting or date passes this check.
    /// </summary>
    public static class LicenseUtils
    {
        public static string RegistryPath;

        public static bool CheckLicenseKey()
        {
            return false;
        }
    }
}
