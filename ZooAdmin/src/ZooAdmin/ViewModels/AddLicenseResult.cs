/*
 * Outcome codes for adding a license, where zero is success and each failure has a fixed number,
 * grouped by stage: add-request checks from 1 to 6, pre-validation from 7 to 12, and
 * digital-signature checks from 13 to 16.
 */
namespace ZooAdmin.ViewModels
{
    public enum AddLicenseResult
    {
        Success = 0,   // Newly inserted an object into the list of valid licenses

        AddLicenseIndexOutOfRange = 1,
        AddLicenseOwnerMissing = 2,
        AddLicenseOrganizationMissing = 3,
        AddLicenseProductCodeMissing = 4,
        AddLicenseProductTypeInvalid = 5,
        AddLicenseAdminChannelException = 6,

        PreValidateLoadAssemblyFailed = 7,
        PreValidateGetTypesFailed = 8,
        PreValidateFailedNoError = 9,
        PreValidateFailedCustomError = 10,
        PreValidateException = 11,
        PreValidateLicenseMissing = 12,

        DigitalSignatureFileMissing = 13,
        DigitalSignatureCertificateRevoked = 14,
        DigitalSignatureNotSigned = 15,
        DigitalSignatureError = 16,
    };
}
