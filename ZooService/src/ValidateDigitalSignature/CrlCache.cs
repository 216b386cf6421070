/*
 * Collects the CRLs named in a certificate's CRL distribution points extension. Each CRL comes
 * from a registry cache under the current user when a still-current copy exists; otherwise it is
 * downloaded from its URL and its DER encoding is cached. Lookup goes from certificate to
 * distribution points, then to one URL per point, then to cache or download. Failed downloads are
 * dropped, not reported.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509.Store;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Misc;
using System.Net;
using System.IO;
using Microsoft.Win32;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace ValidateDigitalSignature
{
  static class CrlCache
  {
    public static IEnumerable<X509Crl> GetCrlCollection(X509Certificate certificate)
    {
      List<X509Crl> crl_list = new List<X509Crl>();
      // A certificate without the extension yields an empty array, so the result is then an empty
      // list, never null.
      DistributionPoint[] points = GetDistributionPoints(certificate);

      foreach (DistributionPoint dp in points)
      {
        X509Crl crl = GetCrl(dp);
        if (null != crl)
          crl_list.Add(crl);
      }
      return crl_list;
    }


    public static X509Crl GetCrl(DistributionPoint distributionPoint)
    {
      DistributionPointName dpn = distributionPoint.DistributionPointName;
      GeneralNames names = GeneralNames.GetInstance(dpn.Name);
      GeneralName[] dpnNames = names.GetNames();
      // Each point must carry exactly one name; a point listing, say, both an HTTP and an LDAP
      // location has two and throws, and GetCrlCollection does not catch that.
      if (dpnNames.Length != 1)
        throw new Exception("Unexpected DistributionPointName: " + dpn.Name.ToString());

      GeneralName fullName = dpnNames[0];
      string url_string = fullName.Name.ToString();
      return GetCrl(url_string);
    }

    public static X509Crl GetCrl(string url)
    {
      X509Crl crl = GetCachedCrl(url);
      if (null != crl)
        return crl;

      string tmp_filename = System.IO.Path.GetTempFileName();
      WebClient wc = new WebClient();
      try
      {
        // Any failure in download or parsing lands in the catch and returns null, and nothing is
        // cached.
        wc.DownloadFile(url, tmp_filename);
        X509CrlParser cp = new X509CrlParser();
        StreamReader sr = new StreamReader(tmp_filename);
        crl = cp.ReadCrl(sr.BaseStream);
        sr.Close();

        File.Delete(tmp_filename);
        // The CRL is cached only after it parsed, with its URL as the registry value name.
        SetCachedCrl(url, crl);
        return crl;
      }
      catch (Exception)
      {
        return null;
      }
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


    #region store CRLs in registry to speed up validation
    private static X509Crl GetCachedCrl(string url)
    {
      RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\TelteRa\\CrlCache");
      if (key == null)
        return null;
      byte[] crl_bytes = (byte[])key.GetValue(url);
      if (crl_bytes == null)
        return null;
      X509CrlParser cp = new X509CrlParser();
      X509Crl crl = cp.ReadCrl(crl_bytes);
      // A cached CRL is reused only while the current UTC time lies between its ThisUpdate and
      // NextUpdate; outside that window null forces a fresh download.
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
  }
}
