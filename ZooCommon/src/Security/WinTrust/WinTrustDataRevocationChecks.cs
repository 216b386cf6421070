/*
 * Revocation setting for a Windows trust check, either None (0) or WholeChain (1).
 */
namespace Security.WinTrust
{
    internal enum WinTrustDataRevocationChecks : uint
    {
        None = 0x00000000,
        WholeChain = 0x00000001,
    };
}
