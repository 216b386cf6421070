using System;
using System.Collections.Generic;
using System.Linq;
using ZooCommon;

namespace ZooAdmin.ViewModels
{
  /// <summary>
  /// The options form's values. The service listens everywhere on "localhost", which the form
  /// offers as "All". CollectValues writes the values back into the config it was built from.
  /// </summary>
  internal class OptionsFormViewModel : ViewModelBase
  {
    /// <summary>
    /// "All" is the form's text for the service's "localhost" setting; ShowValues and CollectValues
    /// translate between the two, ignoring case.
    /// </summary>
    private const string AllAddresses = "All";
    private readonly ZooServiceConfig m_config;
    private int m_recovery_attempts;
    private bool m_usage_tracking_enabled;
    private int m_usage_tracking_type;
    private bool m_license_check_out_enabled;
    private bool m_license_check_out_limited;
    private int m_license_check_out_interval;
    private string m_listen_on_ip_address;

    public OptionsFormViewModel(ZooServiceConfig config)
    {
      m_config = config;
      // ShowValues goes through the property setters, so the Enable* notifications fire just as
      // they do for user input.
      ShowValues(config);
    }

    /// <summary>
    /// "All", then the addresses of this machine.
    /// </summary>
    public List<string> IpAddressList
    {
      get
      {
        // The list is built anew on each read, so it follows the machine's current addresses, and
        // "All" is always first.
        var list = new List<string> { AllAddresses };
        list.AddRange(AdminChannel.GetSystemIpAddresses().Select(a => a.ToString()));
        return list;
      }
    }

    public int RecoveryAttempts
    {
      get { return m_recovery_attempts; }
      set { SetProperty(value, ref m_recovery_attempts, "RecoveryAttempts"); }
    }

    public bool UsageTrackingEnabled
    {
      get { return m_usage_tracking_enabled; }
      set
      {
        // SetProperty returns false for an unchanged value, so the dependent enable flag is raised
        // only on a real change.
        if (SetProperty(value, ref m_usage_tracking_enabled, "UsageTrackingEnabled"))
          RaisePropertyChanged(() => EnableUsageTrackingTypeControl);
      }
    }

    /// <summary>
    /// The index of the UsageTrackingEnum value in the drop-down.
    /// </summary>
    public int UsageTrackingType
    {
      get { return m_usage_tracking_type; }
      set { SetProperty(value, ref m_usage_tracking_type, "UsageTrackingType"); }
    }

    public bool LicenseCheckOutEnabled
    {
      get { return m_license_check_out_enabled; }
      set
      {
        // The interval control depends on both check-out flags, so a change here raises both
        // enable flags.
        if (!SetProperty(value, ref m_license_check_out_enabled, "LicenseCheckOutEnabled"))
          return;
        RaisePropertyChanged(() => EnableLicenseCheckOutLimitedControl);
        RaisePropertyChanged(() => EnableLicenseCheckOutIntervalControl);
      }
    }

    public bool LicenseCheckOutLimited
    {
      get { return m_license_check_out_limited; }
      set
      {
        if (SetProperty(value, ref m_license_check_out_limited, "LicenseCheckOutLimited"))
          RaisePropertyChanged(() => EnableLicenseCheckOutIntervalControl);
      }
    }

    public int LicenseCheckOutInterval
    {
      get { return m_license_check_out_interval; }
      set { SetProperty(value, ref m_license_check_out_interval, "LicenseCheckOutInterval"); }
    }

    public string ListenOnIpAddress
    {
      get { return m_listen_on_ip_address; }
      set { SetProperty(value, ref m_listen_on_ip_address, "ListenOnIpAddress"); }
    }

    public bool EnableUsageTrackingTypeControl
    {
      get { return UsageTrackingEnabled; }
    }

    public bool EnableLicenseCheckOutLimitedControl
    {
      get { return LicenseCheckOutEnabled; }
    }

    public bool EnableLicenseCheckOutIntervalControl
    {
      get { return LicenseCheckOutEnabled && LicenseCheckOutLimited; }
    }

    public void CollectValues()
    {
      m_config.RecoveryAttempts = RecoveryAttempts;
      m_config.UsageTrackingEnabled = UsageTrackingEnabled;
      // The cast maps the drop-down index straight to the enum, so the list must hold the values
      // in enum order, starting at zero.
      m_config.UsageTrackingType = (UsageTrackingEnum)UsageTrackingType;
      m_config.LicenseCheckOutEnabled = LicenseCheckOutEnabled;
      m_config.LicenseCheckOutLimited = LicenseCheckOutLimited;
      m_config.LicenseCheckOutInterval = LicenseCheckOutInterval;
      // "All" is written back as "localhost"; any other text, null included, is stored unchanged.
      m_config.ListenOnIpAddress = string.Equals(ListenOnIpAddress, AllAddresses, StringComparison.OrdinalIgnoreCase) ? "localhost" : ListenOnIpAddress;
    }

    public void DefaultValues()
    {
      // The defaults are only shown; m_config changes only when CollectValues runs.
      ShowValues(new ZooServiceConfig());
    }

    private void ShowValues(ZooServiceConfig config)
    {
      RecoveryAttempts = config.RecoveryAttempts;
      UsageTrackingEnabled = config.UsageTrackingEnabled;
      UsageTrackingType = (int)config.UsageTrackingType;
      LicenseCheckOutEnabled = config.LicenseCheckOutEnabled;
      LicenseCheckOutLimited = config.LicenseCheckOutLimited;
      LicenseCheckOutInterval = config.LicenseCheckOutInterval;
      ListenOnIpAddress = string.Equals(config.ListenOnIpAddress, "localhost", StringComparison.OrdinalIgnoreCase) ? AllAddresses : config.ListenOnIpAddress;
    }
  }
}
