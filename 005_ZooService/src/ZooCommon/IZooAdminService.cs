using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using TelteRaUpdateClient;

namespace ZooCommon
{
  [ServiceContract]
  public interface IZooAdminService
  {
    [OperationContract]
    string Echo(string message);

    [OperationContract]
    List<ZooPluginHeader> GetPlugins();

    [OperationContract]
    List<ZooLicense> GetLicenses();

    [OperationContract]
    List<ZooLicenseCluster> AddLicense(ZooPluginHeader header, string product_key, string registered_owner, string registered_organization, List<string> clusterSerialNumbers);

    [OperationContract]
    int DeleteLicense(ZooLicenseHeader header);

    [OperationContract]
    bool ForceRecoverLicense(ZooLicenseHeader header);

    [OperationContract]
    ZooServiceConfig GetServiceConfig();

    [OperationContract]
    bool SetServiceConfig(ZooServiceConfig config);

    [OperationContract]
    ProductUpdateStatus GetUpdateStatus();

    [OperationContract]
    int GetLicenseCount();

    [OperationContract]
    ZooLicenseCluster GetLicenseCluster(System.Guid clusterId);

    [OperationContract]
    List<ZooLicenseCluster> GetLicenseClusters();
  }

  public enum ZooServiceFault
  {
    UnknownError,
    UnauthorizedClient,
    LicenseTableError,
    NoLicenseAvailable,
    LicenseCheckOutNotEnabled,
    LicenseCheckOutFailure,
    LicenseCheckInNotEnabled,
    LicenseCheckInFailure
  }

  [DataContract]
  public enum UsageTrackingEnum
  {
    [EnumMember]
    Daily,

    [EnumMember]
    Weekly,

    [EnumMember]
    Monthly
  }
}
