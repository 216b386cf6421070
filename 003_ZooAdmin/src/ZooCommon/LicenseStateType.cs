using System.Runtime.Serialization;

namespace ZooCommon
{
    [DataContract]
    public enum LicenseStateType
    {
        [EnumMemberAttribute()]
        Available = 0,      //-- really free!
        [EnumMemberAttribute()]
        LoanedOut = 1,
        [EnumMemberAttribute()]
        CheckedOut = 2
    }

}
