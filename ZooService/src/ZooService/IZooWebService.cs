/*
 * Declares a WCF service contract whose single Status operation answers HTTP GET with a raw
 * stream, plus an enum of usage event kinds.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace ZooService
{
  [ServiceContract]
  public interface IZooWebService
  {
    [OperationContract]
    [WebGet]
    Stream Status();
  }



  public enum UsageEventType
  {
    Unknown,
    LoanOut,
    LoanIn,
    CheckOut,
    CheckIn,
    Recover,
    CheckOutExpire,
    LicenseExpire,
    LicenseAdd,
    LicenseDelete,
    ForceLoanIn,
    ForceCheckIn,
    Update,
    NotAvailable
  }
}
