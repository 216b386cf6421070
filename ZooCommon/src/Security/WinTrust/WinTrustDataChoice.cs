/*
 * Selects which kind of subject a Windows trust check examines; numbering starts at 1.
 */
namespace Security.WinTrust
{
    internal enum WinTrustDataChoice : uint
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Certificate
    };
}
