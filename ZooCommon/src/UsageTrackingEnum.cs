/*
 * Data contract choices for how often usage tracking starts a new log file.
 */
using System.Runtime.Serialization;

namespace ZooCommon
{
    [DataContract]
    public enum UsageTrackingEnum
    {
        [EnumMemberAttribute()]
        Daily = 0,
        [EnumMemberAttribute()]
        Weekly = 1,
        [EnumMemberAttribute()]
        Monthly = 2,
    }
}
