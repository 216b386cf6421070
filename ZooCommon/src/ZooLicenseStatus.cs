using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZooCommon
{
  /// <summary>
  /// Who holds a licence. Sessions maps a process id of the user to the recovery passes it has
  /// missed. Dates are UTC.
  /// </summary>
  [DataContract]
  public class ZooLicenseStatus
  {
    public ZooLicenseStatus()
    {
      Initialize();
    }

    public ZooLicenseStatus(ZooLicenseStatus status)
    {
      StateType = status.StateType;
      User = status.User;
      Sessions = new Dictionary<int, int>(status.Sessions);
      DateAssigned = status.DateAssigned;
      DateUpdated = status.DateUpdated;
      DateToExpireCheckOut = status.DateToExpireCheckOut;
    }

    [DataMember]
    public LicenseStateType StateType { get; set; }

    [DataMember]
    public ZooLicenseUser User { get; set; }

    [DataMember]
    public Dictionary<int, int> Sessions { get; set; }

    [DataMember]
    public DateTime? DateAssigned { get; set; }

    [DataMember]
    public DateTime? DateUpdated { get; set; }

    [DataMember]
    public DateTime? DateToExpireCheckOut { get; set; }

    /// <summary>
    /// Back to available: no user, no sessions, no dates.
    /// </summary>
    public void Initialize()
    {
      StateType = LicenseStateType.Available;
      User = new ZooLicenseUser();
      Sessions = new Dictionary<int, int>();
      DateAssigned = null;
      DateUpdated = null;
      DateToExpireCheckOut = null;
    }

    public string LicenseStateString
    {
      get
      {
        switch (StateType)
        {
          case LicenseStateType.LoanedOut:
            return "Loaned Out";
          case LicenseStateType.CheckedOut:
            return "Checked Out";
          default:
            return "Available";
        }
      }
    }

    public bool IsCheckOutExpired()
    {
      return StateType == LicenseStateType.CheckedOut && DateToExpireCheckOut.HasValue && DateToExpireCheckOut.Value < DateTime.UtcNow;
    }
  }
}
