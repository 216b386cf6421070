/*
 * Defines the WCF service contracts shared by the license service and its callers.
 * IZooAdminService covers administration: listing plugins, licenses and license clusters; adding a
 * license from a plugin header, product key, owner, organization and cluster serial numbers;
 * deleting or force-recovering a license by its header; reading and replacing the service
 * configuration; and querying update status and license count. IZooClientService covers per-user
 * operations that lend, return, check out, check in and update licenses, and asks whether
 * check-out is enabled. Both expose Echo. ZooServiceFault lists fault categories, with
 * UnknownError as its zero value.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;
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
        List<ZooLicenseCluster> AddLicense(ZooPluginHeader header, string product_key,
            string registered_owner, string registered_organization, List<string> clusterSerialNumbers);


        [OperationContract]
        int DeleteLicense(ZooLicenseHeader header);

        [OperationContract]
        bool ForceRecoverLicense(ZooLicenseHeader header);

        /// <summary>
        /// The configuration crosses the wire as ZooServiceConfig's data contract, so only its
        /// DataMember properties travel.
        /// </summary>
        [OperationContract]
        ZooServiceConfig GetServiceConfig();
        [OperationContract]
        bool SetServiceConfig(ZooServiceConfig config);

        [OperationContract]
        ProductUpdateStatus GetUpdateStatus();
        [OperationContract]
        int GetLicenseCount();

        [OperationContract]
        ZooLicenseCluster GetLicenseCluster(Guid clusterId);

        [OperationContract]
        List<ZooLicenseCluster> GetLicenseClusters();
    }

    [ServiceContract]
    public interface IZooClientService
    {
        [OperationContract]
        string Echo(string message);

        [OperationContract]
        ZooLicense LoanOutLicense(ZooLicenseUser user, Guid productId, int productBuildType, string productTitle);

        [OperationContract]
        bool LoanInLicense(ZooLicenseUser user, ZooLicenseHeader header);

        [OperationContract]
        ZooLicenseStatus CheckOutLicense(ZooLicenseUser user, ZooLicenseHeader header);

        [OperationContract]
        ZooLicenseStatus CheckInLicense(ZooLicenseUser user, ZooLicenseHeader header);

        [OperationContract]
        bool UpdateLicense(ZooLicenseUser user, ZooLicenseHeader header);

        [OperationContract]
        bool IsCheckOutEnabled(ZooLicenseUser user);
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
}
