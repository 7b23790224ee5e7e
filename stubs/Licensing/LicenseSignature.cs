// Stand-in for the licence vendor's validation library, which is outside code and not available
// here. It ALWAYS refuses: no licence ever validates on these machines.
namespace LicenseVendor
{
    public static class LicenseSignature
    {
        /// <summary>
        /// Whether <paramref name="signature"/> is the vendor's signature of
        /// <paramref name="content"/>. The vendor's key is not here, so no signature is accepted.
        /// </summary>
        public static bool Verify(string content, string signature) => false;
    }
}
