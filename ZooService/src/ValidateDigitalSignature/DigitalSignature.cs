/*
 * Checks that a file's signing certificate was issued by a CA certificate embedded in this
 * assembly and that no CRL signed by that CA revokes it. The signer certificate is read from the
 * file and its signature is checked directly against the embedded root's key. Each CRL
 * distribution point is then turned into a URL and served from the registry cache shared with
 * CrlCache, or downloaded. CRLs that cannot be fetched or fail the root signature check are
 * skipped, so a missing CRL still leaves the result Valid.
 */
using System;
using System.Text;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using Org.BouncyCastle.Asn1;
using System.Reflection;
using Microsoft.Win32;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace ValidateDigitalSignature
{
  static class DigitalSignature
  {
    public enum ValidateDigitalSignatureReturnCodes
    {
      Valid = 0,
      NotSigned = 1,
      CertificateRevoked = 2,
      TrustedRootNotFound = 3
    };

    /// <summary>
    /// Any exception while reading the signer certificate, as with an unsigned file, maps to
    /// NotSigned; an exception from a distribution point without exactly one name is not caught and
    /// reaches the caller.
    /// </summary>
    public static ValidateDigitalSignatureReturnCodes IsFileSignedByTelteRa(string filename)
    {
      X509CertificateParser cp = new X509CertificateParser();
      X509Certificate cert;
      try
      {
        X509Certificate2 cert2 = new X509Certificate2(filename);
        cert = cp.ReadCertificate(cert2.RawData);
      }
      catch (Exception)
      {
        return ValidateDigitalSignatureReturnCodes.NotSigned;
      }

      X509Certificate2 root2 = GetEmbeddedRootCertificate();
      if (null == root2)
        return ValidateDigitalSignatureReturnCodes.TrustedRootNotFound;
      X509Certificate root = cp.ReadCertificate(root2.RawData);
      if (null == root)
        return ValidateDigitalSignatureReturnCodes.TrustedRootNotFound;
      try
      {
        cert.Verify(root.GetPublicKey());
      }
      catch (Exception)
      {
        // A signature that does not verify against the embedded root is reported as NotSigned, not
        // as a separate trust error.
        return ValidateDigitalSignatureReturnCodes.NotSigned;
      }

      DistributionPoint[] points = GetDistributionPoints(cert);
      foreach (DistributionPoint dp in points)
      {
        X509Crl crl = GetCrl(dp);
        if (null != crl)
        {
          try
          {
            crl.Verify(root.GetPublicKey());
          }
          catch (Exception)
          {
            // A CRL not signed by the embedded root is ignored instead of failing the check.
            continue;
          }
          if (crl.IsRevoked(cert))
            return ValidateDigitalSignatureReturnCodes.CertificateRevoked;
        }
      }
      return ValidateDigitalSignatureReturnCodes.Valid;
    }

    private static DistributionPoint[] GetDistributionPoints(X509Certificate cert)
    {
      Asn1OctetString octets = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
      if (null == octets)
        return new DistributionPoint[0];
      Asn1Object obj = Asn1Object.FromByteArray(octets.GetOctets());
      CrlDistPoint cdp = CrlDistPoint.GetInstance(obj);
      DistributionPoint[] points = cdp.GetDistributionPoints();

      return points;
    }

    private static X509Crl GetCrl(DistributionPoint distributionPoint)
    {
      DistributionPointName dpn = distributionPoint.DistributionPointName;
      GeneralNames names = GeneralNames.GetInstance(dpn.Name);
      GeneralName[] dpnNames = names.GetNames();
      if (dpnNames.Length != 1)
        throw new Exception("Unexpected DistributionPointName: " + dpn.Name.ToString());

      GeneralName fullName = dpnNames[0];
      string url_string = fullName.Name.ToString();
      return GetCrl(url_string);
    }

    #region store CRLs in registry to speed up validation
    private static X509Crl GetCachedCrl(string url)
    {
      if (string.IsNullOrEmpty(url))
        return null;
      RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\TelteRa\\CrlCache");
      if (key == null)
        return null;
      byte[] crl_bytes = (byte[])key.GetValue(url);
      if (crl_bytes == null)
        return null;
      X509CrlParser cp = new X509CrlParser();
      X509Crl crl = cp.ReadCrl(crl_bytes);
      // Same window rule as CrlCache: a cached copy is reused only between its ThisUpdate and
      // NextUpdate in UTC.
      if (crl.ThisUpdate > DateTime.Now.ToUniversalTime())
        return null;
      if (crl.NextUpdate.Value < DateTime.Now.ToUniversalTime())
        return null;
      return crl;
    }

    private static void SetCachedCrl(string url, X509Crl crl)
    {
      RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\TelteRa\\CrlCache");
      if (key == null)
        return;
      key.SetValue(url, crl.GetEncoded(), RegistryValueKind.Binary);
    }
    #endregion

    private static X509Crl GetCrl(string url)
    {
      // Null or empty URLs return null before the cache or network is touched.
      if (string.IsNullOrEmpty(url))
        return null;

      // check the cache first!
      X509Crl crl = GetCachedCrl(url);
      if (null != crl)
        return crl;
      
      string tmp_filename = System.IO.Path.GetTempFileName();
      WebClient wc = new WebClient();

      try
      {
        wc.DownloadFile(url, tmp_filename);
        X509CrlParser cp = new X509CrlParser();
        StreamReader sr = new StreamReader(tmp_filename);
        crl = cp.ReadCrl(sr.BaseStream);
        sr.Close();

        File.Delete(tmp_filename);
        SetCachedCrl(url, crl);
        return crl;
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Compares lengths first, then bytes in order, and returns at the first difference; for
    /// example {1,2} against {1,3} stops at index 1. Null arrays throw on the Length access.
    /// </summary>
    private static bool AreByteArraysIdentical(byte[] a, byte[] b)
    {
      if (a.Length != b.Length)
        return false;
      for (int i = 0; i < a.Length; i++)
      {
        if (a[i] != b[i])
          return false;
      }
      return true;
    }

    private static X509Certificate2 GetEmbeddedRootCertificate()
    {
      Assembly asm = Assembly.GetExecutingAssembly();
      string[] names = asm.GetManifestResourceNames();
      foreach (string name in names)
      {
        // The first manifest resource whose name ends with the CA file name is used; if none
        // matches, null is returned, and the caller reports that as TrustedRootNotFound.
        if (name.EndsWith("TelteRaCA.crt"))
        {
          Stream s = asm.GetManifestResourceStream(name);
          StreamReader sr = new StreamReader(s);
          string data = sr.ReadToEnd();
          // The resource is read as text and re-encoded as UTF-16 bytes before it is handed to the
          // X509Certificate2 constructor.
          byte[] bytes = System.Text.Encoding.Unicode.GetBytes(data);
          sr.Close();
          s.Close();
          return new X509Certificate2(bytes);
        }
      }

      return null;
    }

    
    private static bool CheckCrl(X509Certificate2 certificate)
    {
      X509Chain chain = new X509Chain();
      chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
      chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
      // TimeSpan(long) counts 100-nanosecond ticks, so 1000 ticks is 0.1 milliseconds.
      chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(1000);
      chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
      chain.ChainPolicy.VerificationTime = DateTime.Now;
      chain.Build(certificate);
      // Each chain status is only written to the console; the method returns false whatever the
      // statuses are.
      foreach (X509ChainStatus s in chain.ChainStatus)
      {
        Console.WriteLine("{0} = {1}", s.Status, s.StatusInformation);
      }
      
      return false;
    }
  }
}
