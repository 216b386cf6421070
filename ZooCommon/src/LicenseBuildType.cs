using System.Linq;
using System.Runtime.Serialization;

namespace ZooCommon
{
    /// <summary>
    /// Values step by 100. Serialization writes member names, so renaming a member changes the
    /// serialized form.
    /// </summary>
    [DataContract]
    public enum LicenseBuildType
    {
        [EnumMemberAttribute()]
        Unspecified = 0,        // no special designation
        [EnumMemberAttribute()]
        Release = 100,          // default for licenses
        [EnumMemberAttribute()]
        Evaluation = 200,       // default for trial licenses
        [EnumMemberAttribute()]
        Beta = 300,             // default for beta - we steal from Rhino potential build types
    }
}
