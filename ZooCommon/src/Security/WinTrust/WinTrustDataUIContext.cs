/*
 * Context for a Windows trust check: Execute is zero and Install is one.
 */
namespace Security.WinTrust
{
    internal enum WinTrustDataUIContext : uint
    {
        Execute = 0,
        Install
    };
}
