// Stand-in for the product-key library (McNeel.License) that the product plug-in calls; the real
// one is not served by any registry. It knows no key format, so the licence check stays in force:
// every key is refused (Key(string) throws BadKeyException), and nothing is ever valid or
// validated. It makes no keys.
using System;

namespace McNeel.License
{
  public enum Product { Unknown, Rhino, Rhinoceros, RhinocerosMac, RhinocerosWip, Flamingo, Bongo, Brazil, Penguin }

  public enum Edition { Commercial, Educational, Education, Evaluation, Beta }

  public enum ExpirationMethod { None, ExpirationDate }

  public class BadKeyException : Exception
  {
    public BadKeyException(string message) : base(message) { }
  }

  public interface IKey
  {
    string KeyString { get; set; }
    string SerialNumber { get; }
    string ProductString { get; }
    bool RequiresValidation { get; }
    bool Upgrade { get; }
    int LicenseCount { get; }
    double Version { get; }
    ExpirationMethod ExpirationMethod { get; }
    DateTime ExpirationDate { get; }
    bool IsValid();
  }

  /// <summary>
  /// An empty key; no key string can be read into one.
  /// </summary>
  public class Key : IKey
  {
    public Key() { }

    public Key(string keyString)
    {
      throw new BadKeyException(string.Format("'{0}' is not a recognized product key.", keyString));
    }

    public string KeyString { get; set; }
    public string SerialNumber { get { return null; } }
    public string ProductString { get { return null; } }
    public bool RequiresValidation { get { return true; } }
    public bool Upgrade { get { return false; } }
    public int LicenseCount { get { return 0; } }
    public double Version { get { return 0; } }
    public int MajorVersion { get { return 0; } }
    public int MinorVersion { get { return 0; } }
    public Product Product { get { return Product.Unknown; } }
    public Edition Edition { get { return Edition.Evaluation; } }
    public string EditionString { get { return Edition.ToString(); } }
    public ExpirationMethod ExpirationMethod { get { return ExpirationMethod.None; } }
    public DateTime ExpirationDate { get { return DateTime.MinValue; } }

    public bool IsValid()
    {
      return false;
    }

    public bool CanUpgradeFromKey(Key previousKey)
    {
      return false;
    }
  }

  public class ValidationCode
  {
    public ValidationCode(string validationCode, DateTime installDate)
    {
      ValidationCodeString = validationCode;
    }

    public string ValidationCodeString { get; private set; }
  }

  public class License
  {
    public License()
    {
      Key = new Key();
    }

    public License(string licenseString) : this()
    {
      LicenseString = licenseString;
    }

    public IKey Key { get; set; }
    public ValidationCode ValidationCode { get; set; }

    public bool HasBeenValidated
    {
      get { return Key.IsValid() && null != ValidationCode; }
    }

    public string LicenseString
    {
      get { return Key.KeyString; }
      set { Key = new Key(value); }
    }
  }
}
