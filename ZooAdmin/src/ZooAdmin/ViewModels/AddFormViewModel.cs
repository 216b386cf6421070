/*
 * Backs a form that adds a product license. It keeps the owner, organization, license key and
 * chosen product as bindable properties. The constructor fills owner and organization from the
 * service config, registers an assembly resolver once per process, and loads the plugin table.
 * TryAddLicense checks the inputs, then has TryValidateProductKeyUi check the plugin file's
 * signature, load it and let the matching plugin validate the key. Only then is the key sent over
 * an AdminChannel. Failures set m_error_message, which FormatMessage reads, so call it right after
 * the attempt it describes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Forms;

using ValidateDigitalSignature;

namespace ZooAdmin.ViewModels
{
  internal class AddFormViewModel : ViewModelBase
  {
    /// <summary>
    /// Static so the AssemblyResolve handler is added only once, however many forms are opened in
    /// the process.
    /// </summary>
    static bool g_have_assembly_resolver = false;
    /// <summary>
    /// Remembers the last product index that passed validation, so the next form opens with that
    /// product selected.
    /// </summary>
    static int g_selected_index = 0;
    int m_selected_index;
    string m_registered_owner;
    string m_registered_organization;
    string m_license_key;
    LicenseTable LicenseTable { get; set; }
    string m_error_message;

    public AddFormViewModel(LicenseTable licenseTable)
    {
      LicenseTable = licenseTable;

      var zoo_service_config = ZooCommon.ZooServiceConfig.TheServiceConfig;
      m_registered_owner = zoo_service_config.RegisteredOwner;
      m_registered_organization = zoo_service_config.RegisteredOrganization;

      if (false == g_have_assembly_resolver)
      {
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnResolveAssembly);
        g_have_assembly_resolver = true;
      }

      string error_message = string.Empty;
      // Holding Shift while the form opens makes the plugin table include unreleased plugins.
      if ((Keyboard.Modifiers & Keys.Shift) != 0)
        PluginTable.ShowUnreleasedPlugins = true;
      else
        PluginTable.ShowUnreleasedPlugins = false;

      // A table with fewer than one entry only shows a message box; construction carries on with
      // the empty table.
      if (PluginTable.FillTable(ref error_message) < 1)
      {
        MessageBox.Show(error_message, "Error Loading Plug-ins", MessageBoxType.Error);
      }

      SelectedIndex = g_selected_index;
    }

    public PluginTable PluginTable
    {
      get
      {
        return ZooAdmin.PluginTable.ThePluginTable;
      }
    }

    public int SelectedIndex
    {
      get
      {
        return m_selected_index;
      }
      set
      {
        // When SetProperty reports no change, the mask and key are left alone; otherwise the mask
        // provider is raised again and the typed key is cleared, because a key for one product's
        // mask does not fit another's.
        if (!SetProperty(value, ref m_selected_index, "SelectedIndex"))
          return;

        // notify dependent VM property of change
        RaisePropertyChanged(() => MaskedTextProvider);
        // clear text so mask will be displayed
        m_license_key = string.Empty;
        RaisePropertyChanged(() => LicenseKey);
      }
    }

    public string RegisteredOwner
    {
      get
      {
        return m_registered_owner;
      }
      set
      {
        // Trimming means an owner of "   " is stored as "", which keeps DefaultButtonEnabled
        // false.
        if (!SetProperty(value.Trim(), ref m_registered_owner, "RegisteredOwner"))
          return;
        RaisePropertyChanged(() => DefaultButtonEnabled);
      }
    }

    public string RegisteredOrganization
    {
      get
      {
        return m_registered_organization;
      }
      set
      {
        if (!SetProperty(value.Trim(), ref m_registered_organization, "RegisteredOrganization"))
          return;
        RaisePropertyChanged(() => DefaultButtonEnabled);
      }
    }

    public string LicenseKey
    {
      get
      {
        return m_license_key;
      }
      set
      {
        if (!SetProperty(value.Trim(), ref m_license_key, "LicenseKey"))
          return;
        RaisePropertyChanged(() => DefaultButtonEnabled);
      }
    }

    public string TextMask
    {
      get
      {
        var mask = string.Empty;
        // An index outside the table, such as -1 with nothing selected or any index on an empty
        // table, gives an empty mask rather than throwing.
        if (SelectedIndex >= 0 && SelectedIndex < PluginTable.Count)
        {
          var selected_mask = PluginTable[SelectedIndex].ProductKeyTextMask;
          if (!string.IsNullOrEmpty(selected_mask))
            mask = selected_mask;
        }
        return mask;
      }
    }

    public IMaskedTextProvider MaskedTextProvider
    {
      get
      {
        var mask = TextMask;
        // A product with no key mask gets a provider with no mask and empty text; any other gets a
        // fixed mask built from its text.
        if (string.IsNullOrEmpty(mask))
        {
          return new NullMaskedTextProvider { Text = string.Empty };
        }
        return new FixedMaskedTextProvider(mask);
      }
    }

    public bool DefaultButtonEnabled
    {
      get
      {
        // All three fields must be non-empty after trimming; for example owner "A", organization
        // "" and any key gives false.
        if (string.IsNullOrEmpty(RegisteredOwner) || string.IsNullOrEmpty(RegisteredOrganization) || string.IsNullOrEmpty(LicenseKey))
          return false;
        return true;
      }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure's code is returned. The error text is
    /// cleared first so FormatMessage never shows a message left over from an earlier attempt.
    /// </summary>
    public AddLicenseResult TryAddLicense()
    {
      m_error_message = null;

      if (SelectedIndex < 0 || SelectedIndex >= PluginTable.Count)
        return AddLicenseResult.AddLicenseIndexOutOfRange;

      if (string.IsNullOrEmpty(RegisteredOwner))
        return AddLicenseResult.AddLicenseOwnerMissing;

      if (string.IsNullOrEmpty(RegisteredOrganization))
        return AddLicenseResult.AddLicenseOrganizationMissing;

      if (string.IsNullOrEmpty(LicenseKey))
        return AddLicenseResult.AddLicenseProductCodeMissing;

      var header = PluginTable[SelectedIndex];
      if (null == header || false == header.IsValid())
        return AddLicenseResult.AddLicenseProductTypeInvalid;

      List<string> clusterSerialNumbers = new List<string>();
      string validated_licence = null;
      AddLicenseResult pre_validate_result = TryValidateProductKeyUi(header, LicenseKey, out validated_licence, out clusterSerialNumbers);
      if (AddLicenseResult.Success != pre_validate_result)
        return pre_validate_result;

      // Stored after pre-validation and before the service call, so the choice is remembered even
      // if the admin channel then fails.
      g_selected_index = SelectedIndex;

      try
      {
        var admin_channel = new AdminChannel();
        admin_channel.Create();
        // Sends the validated key, not the typed one, along with any cluster serial numbers from
        // the plugin.
        List<ZooCommon.ZooLicenseCluster> cluster = admin_channel.AddLicense(header, validated_licence, RegisteredOwner, RegisteredOrganization, clusterSerialNumbers);
        admin_channel.Dispose();

        // A null or empty reply still ends in Success, but then no license is added and the config
        // keeps its old owner and organization.
        if (null != cluster && cluster.Count > 0)
        {
          foreach (var license in cluster)
          {
            LicenseTable.AddLicense(license);
          }

          // Written back so the next form's constructor prefills these values.
          ZooCommon.ZooServiceConfig.TheServiceConfig.RegisteredOwner = RegisteredOwner;
          ZooCommon.ZooServiceConfig.TheServiceConfig.RegisteredOrganization = RegisteredOrganization;
        }
      }
      catch (Exception exception)
      {
        m_error_message = exception.Message;
        return AddLicenseResult.AddLicenseAdminChannelException;
      }

      return AddLicenseResult.Success;
    }

    /// <summary>
    /// Both out parameters get defaults first, so every early return leaves them set.
    /// </summary>
    AddLicenseResult TryValidateProductKeyUi(ZooCommon.ZooPluginHeader header, string productKey, out string validatedKey, out List<string> clusterSerialNumbers)
    {
      clusterSerialNumbers = new List<string>();
      validatedKey = null;
      if (!header.IsValid() || string.IsNullOrEmpty(productKey))
        return AddLicenseResult.AddLicenseProductTypeInvalid;

      // The signature is checked before Assembly.LoadFrom, so a file that fails the check is never
      // loaded into the process.
      var sign_result = IsDigitallySigned(header.PluginPath);
      if (AddLicenseResult.Success != sign_result)
        return sign_result;

      try
      {
        // A load that throws is caught below and reported as PreValidateException with the
        // exception's message.
        var plugin_assembly = Assembly.LoadFrom(header.PluginPath);
        if (null == plugin_assembly)
        {
          m_error_message = string.Format("Unable to load product plugin assembly \"{0}\".", header.PluginPath);
          return AddLicenseResult.PreValidateLoadAssemblyFailed;
        }

        var types = plugin_assembly.GetTypes();
        if (types.Length == 0)
          return AddLicenseResult.PreValidateGetTypesFailed;

        // Only public types implementing IZooPlugin are tried; a type whose instance cannot be
        // created is skipped. The first plugin whose id equals the header's decides the outcome,
        // and if none matches, validatedKey stays null and the result is
        // PreValidateLicenseMissing.
        foreach (var type in types)
        {
          if (type.IsPublic && typeof(ZooPlugin.IZooPlugin).IsAssignableFrom(type))
          {
            ZooPlugin.IZooPlugin plugin;
            try
            {
              plugin = Activator.CreateInstance(type) as ZooPlugin.IZooPlugin;
              if (null == plugin)
                continue;
            }
            catch (Exception)
            {
              continue;
            }

            if (header.ZooPluginId.Equals(plugin.ZooPluginId()))
            {
              // Only the IZooPlugin3 call fills cluster serial numbers; the older call leaves the
              // empty list made above.
              ZooPlugin.IZooPlugin3 plugin3 = plugin as ZooPlugin.IZooPlugin3;
              int return_code = 0;
              if (null != plugin3)
              {
                return_code = plugin3.ValidateProductKeyUI(productKey, out validatedKey, out clusterSerialNumbers);
              }
              else
              {
                return_code = plugin.ValidateProductKeyUI(productKey, out validatedKey);
              }

              // Return code 0 means success, -1 a failure with no text, and any other value a
              // failure the plugin can describe.
              if (return_code == 0) //No error
              {
                break;
              }
              else if (-1 == return_code) //Error, but no message
              {
                return AddLicenseResult.PreValidateFailedNoError;
              }
              else //Error with message
              {
                // The plugin's text is followed by the code, so code 5 gives "text (5)"; the
                // culture is fixed rather than taken from the user.
                m_error_message = string.Format("{0} ({1})", plugin.FormatErrorMessage(return_code, new System.Globalization.CultureInfo(1033)), return_code.ToString());
                return AddLicenseResult.PreValidateFailedCustomError;
              }
            }
          }
        }
      }
      catch (Exception exception)
      {
        m_error_message = exception.Message;
        return AddLicenseResult.PreValidateException;
      }

      // A plugin can return 0 yet give no key, so an empty result is still rejected here.
      if (string.IsNullOrEmpty(validatedKey))
        return AddLicenseResult.PreValidateLicenseMissing;

      return AddLicenseResult.Success;
    }

    AddLicenseResult IsDigitallySigned(string filename)
    {
      if (string.IsNullOrEmpty(filename))
        return AddLicenseResult.DigitalSignatureFileMissing;

      // Only Valid passes; revoked, unsigned and every other return code each set a message naming
      // the file.
      switch (ValidateDigitalSignature.DigitalSignature.IsFileSignedByTelteRa(filename))
      {
        case ValidateDigitalSignature.DigitalSignature.ValidateDigitalSignatureReturnCodes.Valid:
          return AddLicenseResult.Success;

        case ValidateDigitalSignature.DigitalSignature.ValidateDigitalSignatureReturnCodes.CertificateRevoked:
          m_error_message = string.Format("Digital certificate has been revoked for \"{0}\".", filename);
          return AddLicenseResult.DigitalSignatureCertificateRevoked;

        case ValidateDigitalSignature.DigitalSignature.ValidateDigitalSignatureReturnCodes.NotSigned:
          m_error_message = string.Format("Digital signature missing for \"{0}\".", filename);
          return AddLicenseResult.DigitalSignatureNotSigned;

        default:
          m_error_message = string.Format("Digital signature problem with \"{0}\".", filename);
          return AddLicenseResult.DigitalSignatureError;
      }
    }

    /// <summary>
    /// Any requested assembly whose name starts with "ZooPlugin" is answered with the copy this
    /// program already loaded, so the IsAssignableFrom test compares against one type identity.
    /// Other names return null and are left to normal resolution.
    /// </summary>
    private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
    {
      // Resolve ZooPlugin assemblies to the one this program references.
      if (args.Name.StartsWith("ZooPlugin", StringComparison.OrdinalIgnoreCase))
      {
        return typeof(ZooPlugin.IZooPlugin).Assembly;
      }
      return null;
    }

    /// <summary>
    /// Codes whose text depends on the failing file or plugin return m_error_message, which holds
    /// the message from the last attempt only.
    /// </summary>
    public string FormatMessage(AddLicenseResult result)
    {
      switch (result)
      {
        case AddLicenseResult.Success:
          return "Success.";
        case AddLicenseResult.AddLicenseIndexOutOfRange:
          return "Selected product type index is out of range.";
        case AddLicenseResult.AddLicenseOwnerMissing:
          return "Registered owner not specified.";
        case AddLicenseResult.AddLicenseOrganizationMissing:
          return "Registered organization not specified.";
        case AddLicenseResult.AddLicenseProductCodeMissing:
          return "Product license code or CD key not specified.";
        case AddLicenseResult.AddLicenseProductTypeInvalid:
          return "Selected product type is invalid.";
        case AddLicenseResult.AddLicenseAdminChannelException:
          return m_error_message;

        case AddLicenseResult.PreValidateLoadAssemblyFailed:
          return m_error_message;
        case AddLicenseResult.PreValidateGetTypesFailed:
          return "Unable to get types from product plugin assembly.";
        case AddLicenseResult.PreValidateFailedNoError:
          // The plugin reported failure without text, so the caller gets null and has no message
          // to show.
          return null;
        case AddLicenseResult.PreValidateFailedCustomError:
        case AddLicenseResult.PreValidateException:
          return m_error_message;
        case AddLicenseResult.PreValidateLicenseMissing:
          return "Validated license is null or empty.";

        case AddLicenseResult.DigitalSignatureFileMissing:
          return "Filename is null or empty.";
        case AddLicenseResult.DigitalSignatureCertificateRevoked:
        case AddLicenseResult.DigitalSignatureNotSigned:
        case AddLicenseResult.DigitalSignatureError:
          return m_error_message;

        default:
          return "Unexpected error.";
      }
    }
  }

  /// <summary>
  /// Empty subclass used for products with no key mask, giving the masked text box a provider that
  /// imposes no mask.
  /// </summary>
  internal class NullMaskedTextProvider : VariableMaskedTextProvider
  {
  }
}
