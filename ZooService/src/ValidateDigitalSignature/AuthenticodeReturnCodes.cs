/*
 * Result codes for signature validation, numbered 0 to 3 like DigitalSignature's codes.
 */
namespace ValidateDigitalSignature
{
  internal enum AuthenticodeReturnCodes
  {
    Valid = 0,
    NotSigned = 1,
    CertificateRevoked = 2,
    RootCertificateNotFound = 3
  };
}
