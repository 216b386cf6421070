namespace ZooCommon
{
  /// <summary>
  /// A new status for one licence; available unless set.
  /// </summary>
  public class ZooAdminStatus
  {
    public ZooAdminStatus()
    {
      LicenseStatus = new ZooLicenseStatus();
    }

    public ZooLicenseHeader LicenseHeader { get; set; }

    public ZooLicenseStatus LicenseStatus { get; set; }

    public bool IsValid()
    {
      return null != LicenseHeader && LicenseHeader.IsValid() && null != LicenseStatus;
    }
  }
}
