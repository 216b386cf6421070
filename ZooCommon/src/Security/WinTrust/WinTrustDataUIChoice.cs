/*
 * Selects which Windows trust-check user interface is shown; numbering starts at 1.
 */
namespace Security.WinTrust
{
    internal enum WinTrustDataUIChoice : uint
    {
        All = 1,
        None,
        NoBad,
        NoGood
    };
}
