/*
 * Result codes of a Windows trust check, typed as uint because every error value has its top bit
 * set and would not fit in an int. Success is zero; the remaining members are named as errors and
 * fall into two groups sharing a high word, 0x8009 for trust provider errors and 0x800B for
 * signature errors, numbered consecutively within each group.
 */
namespace Security.WinTrust
{
    internal enum WinVerifyTrustResult : uint
    {
        // success
        Success = 0,
        // Trust provider errors
        ErrorProviderUnknown = 0x80096001,
        ErrorActionUnknown = 0x80096002,
        ErrorSubjectFormUnknown = 0x80096003,
        ErrorSubjectNotTrusted = 0x80096004,
        // Signature errors
        ErrorNoSignature = 0x800B0100,
        ErrorCertExpired = 0x800B0101,
        ErrorValidityPeriodNesting = 0x800B0102,
        ErrorRole = 0x800B0103,
        ErrorPathLengthConstraint = 0x800B0104,
        ErrorCritical = 0x800B0105,
        ErrorInvalidPurpose = 0x800B0106,
        ErrorIssuerChaining = 0x800B0107,
        ErrorMalformed = 0x800B0108,
        ErrorUntrustedRoot = 0x800B0109,
        ErrorChaining = 0x800B010A,
        ErrorGenericTrust = 0x800B010B,
        ErrorRevoked = 0x800B010C,
        ErrorPolicyUntrusted = 0x800B010D,
        ErrorRevocationFailure = 0x800B010E,
        ErrorCNNoMatch = 0x800B010F,
        ErrorWrongUsage = 0x800B0110,
        ErrorExplicitDistrust = 0x800B0111,
        ErrorUntrustedCA = 0x800B0112,
        ErrorInvalidPolicy = 0x800B0113,
        ErrorInvalidName = 0x800B0114
    }
}
