using System.Runtime.Serialization;

namespace ZooCommon
{
    /// <summary>
    /// Standalone is zero, so an uninitialized field of this type reads as Standalone.
    /// </summary>
    [DataContract]
    public enum LicenseNodeType
    {
        [EnumMemberAttribute()]
        Standalone = 0,        // default - local machine
        [EnumMemberAttribute()]
        Network = 1,           // i.e.   On prem LAN (ZooV1)
        [EnumMemberAttribute()]
        CloudZoo = 2,          // Chopper Account -- Cloud Based
    }
}
