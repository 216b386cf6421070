/*
 * Checks a signed file in two stages: Windows trust verification first, then a check of the file's
 * signer certificate against the caller's CA and against CRLs taken from the certificate's
 * distribution points or added by the caller. Trusted roots and CRLs are kept in instance lists
 * that only grow, so one Authenticode object gathers roots and CRLs over repeated Verify calls.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1;
using System.Security.Cryptography.X509Certificates;
using Security.WinTrust;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace ValidateDigitalSignature
{
  class Authenticode
  {
    private List<X509Crl> m_revocation_lists = new List<X509Crl>(); 
    private List<X509Certificate> m_trusted_roots = new List<X509Certificate>();

    public WinVerifyTrustResult Verify(string filename, X509Certificate2 CAcert)
    {
      AddTrustedRoot(CAcert);

      WinVerifyTrustResult rc = WinTrust.WinVerifyTrust(filename);
      // Untrusted-root and chaining failures go on to the check against the supplied CA below;
      // every other failure is returned unchanged.
      if (rc != WinVerifyTrustResult.Success && rc != WinVerifyTrustResult.ErrorUntrustedRoot && rc != WinVerifyTrustResult.ErrorChaining)
        return rc;

      X509Certificate2 cert2 = new X509Certificate2(filename);
      X509CertificateParser cp = new X509CertificateParser();
      X509Certificate cert = cp.ReadCertificate(cert2.RawData);
      // The signer must be signed directly by a trusted root's key, so a chain through an
      // intermediate CA fails here.
      if (!IsCertificateSignedByTrustedRoot(cert))
        return WinVerifyTrustResult.ErrorUntrustedRoot;

      IEnumerable<X509Crl> crl_list = CrlCache.GetCrlCollection(cert);
      if (crl_list != null)
        AddCrlRange(crl_list);

      foreach (X509Crl crl in m_revocation_lists)
      {
        // A CRL counts only when a trusted root signed it, so null or unverifiable entries never
        // mark the file revoked.
        if (null != crl && IsCrlSignedByTrustedRoot(crl) && crl.IsRevoked(cert))
          return WinVerifyTrustResult.ErrorRevoked;
      }

      return WinVerifyTrustResult.Success;
    }

    public void AddCrl(X509Crl crl)
    {
      m_revocation_lists.Add(crl);
    }

    public void AddCrlRange(IEnumerable<X509Crl> crlList)
    {
      m_revocation_lists.AddRange(crlList);
    }

    private void AddTrustedRoot(X509Certificate trustedRoot)
    {
      m_trusted_roots.Add(trustedRoot);
    }

    private void AddTrustedRoot(X509Certificate2 trustedRoot)
    {
      X509CertificateParser cp = new X509CertificateParser();
      X509Certificate cert = cp.ReadCertificate(trustedRoot.RawData);
      AddTrustedRoot(cert);
    }

    private bool IsCrlSignedByTrustedRoot(X509Crl crl)
    {
      bool found = false;
      foreach (X509Certificate root in m_trusted_roots)
      {
        try
        {
          crl.Verify(root.GetPublicKey());
          found = true;
        }
        catch (Exception)
        {
        }
      }
      return found;
    }

    /// <summary>
    /// Verify throws when the signature does not match the key, so a root counts only if no
    /// exception was raised.
    /// </summary>
    private bool IsCertificateSignedByTrustedRoot(X509Certificate certificate)
    {
      bool found = false;
      foreach (X509Certificate root in m_trusted_roots)
      {
        try
        {
          certificate.Verify(root.GetPublicKey());
          found = true;
        }
        catch (Exception)
        {
        }
      }
      return found;
    }
  }
}
