using System;

namespace Security.WinTrust
{
  /// <summary>
  /// Values must stay equal to the Windows WinTrust constants of the same names, since these enums
  /// mirror native WINTRUST_DATA fields.
  /// </summary>
  internal enum WinTrustDataUIContext : uint
  {
    Execute = 0,
    Install = 1
  }

  internal enum WinTrustDataChoice : uint
  {
    File = 1,
    Catalog = 2,
    Blob = 3,
    Signer = 4,
    Certificate = 5
  }

  internal enum WinTrustDataStateAction : uint
  {
    Ignore = 0,
    Verify = 1,
    Close = 2,
    AutoCache = 3,
    AutoCacheFlush = 4
  }

  /// <summary>
  /// Bits may be combined; each value is a single native provider flag.
  /// </summary>
  [Flags]
  internal enum WinTrustDataProvFlags : uint
  {
    UseIe4TrustFlag = 0x1,
    NoIe4ChainFlag = 0x2,
    NoPolicyUsageFlag = 0x4,
    RevocationCheckNone = 0x10,
    RevocationCheckEndCert = 0x20,
    RevocationCheckChain = 0x40,
    RevocationCheckChainExcludeRoot = 0x80,
    SaferFlag = 0x100,
    HashOnlyFlag = 0x200,
    UseDefaultOsverCheck = 0x400,
    LifetimeSigningFlag = 0x800,
    CacheOnlyUrlRetrieval = 0x1000
  }

  internal enum WinTrustDataUIChoice : uint
  {
    All = 1,
    None = 2,
    NoBad = 3,
    NoGood = 4
  }

  /// <summary>
  /// Unlike the other enums here, None is zero, so a default value disables whole-chain revocation
  /// checking.
  /// </summary>
  internal enum WinTrustDataRevocationChecks : uint
  {
    None = 0x00000000,
    WholeChain = 0x00000001
  }

  /// <summary>
  /// These are HRESULTs, so every failure has the high bit set and Success is the only zero value.
  /// Compare against the named members, not against "less than zero", because the underlying type
  /// is unsigned.
  /// </summary>
  internal enum WinVerifyTrustResult : uint
  {
    Success = 0,
    ErrorProviderUnknown = 0x800B0001, // trust provider is not recognized on this system
    ErrorActionUnknown = 0x800B0002, // trust provider does not support the specified action
    ErrorSubjectFormUnknown = 0x800B0003, // trust provider does not support the form specified for the subject
    ErrorSubjectNotTrusted = 0x800B0004, // subject failed the specified verification action        
    ErrorNoSignature = 0x800B0100, // subject not signed
    ErrorCertExpired = 0x800B0101, // A certificate in the chain has expired.
    ErrorValidityPeriodNesting = 0x800B0102, // The validity periods of the certification chain do not nest correctly.
    ErrorRole = 0x800B0103, // A certificate that can only be used as an end-entity is being used as a CA or visa versa.
    ErrorPathLengthConstraint = 0x800B0104, // A path length constraint in the certification chain has been violated.    
    ErrorCritical = 0x800B0105, // A certificate contains an unknown extension that is marked 'critical'.
    ErrorInvalidPurpose = 0x800B0106, // A certificate is being used for a purpose other than the ones specified by its CA.
    ErrorIssuerChaining = 0x800B0107, // A parent of a given certificate did not issue that child certificate.
    ErrorMalformed = 0x800B0108, // A certificate is missing or has an empty value for an important field, such as a subject or issuer name.
    ErrorUntrustedRoot = 0x800B0109, // A certificate chain processed, but terminated in a root certificate which is not trusted.
    ErrorChaining = 0x800B010A, // A certificate chain could not be built to a trusted root authority.
    ErrorGenericTrust = 0x800B010B, // Generic trust failure.
    ErrorRevoked = 0x800B010C, // A certificate was explicitly revoked by its issuer.
    ErrorPolicyUntrusted = 0x800B010D, // The certification chain is terminated in a root certificate that is not trusted by the trust provider.
    ErrorRevocationFailure = 0x800B010E, // The revocation process could not check the certificate.
    ErrorCNNoMatch = 0x800B010F, // Name mismatch.
    ErrorWrongUsage = 0x800B0110, // The certificate is not valid for the requested usage.
    ErrorExplicitDistrust = 0x800B0111, // The certificate or certificate chain is explicitly distrusted.
    ErrorUntrustedCA = 0x800B0112, // The certificate authority is not trusted.
    ErrorInvalidPolicy = 0x800B0113, // The certificate has invalid policy.
    ErrorInvalidName = 0x800B0114, // Invalid name.
  }
}
