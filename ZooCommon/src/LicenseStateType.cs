/*
 * Lists the three license states, each serialized by its member name through data contracts.
 */
using System.Runtime.Serialization;

namespace ZooCommon
{
	[DataContract]
	public enum LicenseStateType
	{
		[EnumMember]
		Available = 0,
		[EnumMember]
		LoanedOut = 1,
		[EnumMember]
		CheckedOut = 2
	}
}
