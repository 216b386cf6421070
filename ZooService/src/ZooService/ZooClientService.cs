/*
 * Exposes the license operations that Zoo clients call over WCF and turns each request into a call
 * on the shared license table. Every operation first checks the caller against the shared service
 * configuration, then fetches the license table singleton. Most operations then build a usage
 * item, pass it by reference to the table, and on success write it to the event log and, when
 * usage tracking is on, add it to the usage queue. Failures reach the client as FaultException
 * objects whose fault code name is the numeric value of a ZooServiceFault member. Because
 * ConcurrencyMode is Multiple, calls may run at once, and all shared state is reached through the
 * static singletons.
 */
using System;
using System.ServiceModel;
using ZooCommon;

namespace ZooService
{
	/// <summary>
	/// The ZooClientService class.
	/// </summary>
	[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class ZooClientService : IZooClientService
	{ 
		/// <summary>
		/// The class has no fields, so instances carry no per-call state and the empty constructor
		/// has nothing to set up.
		/// </summary>
		public ZooClientService()
		{}

		#region "WCF Service interface implementation."

		/// <summary>
		/// Implements the IZooClientService Echo function.
		///
		/// Warning: This is reporting the Zoo service binary's version, not the running
		/// Zoo service's version.
		/// </summary>
		/// <param name="message">Not used.</param>
		/// <returns>The Zoo service version</returns>
		public string Echo(string message)
		{
			// GetExecutingAssembly resolves to the assembly that contains this method, so the
			// result comes from that assembly's metadata and never depends on the message
			// argument.
			return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		/// <summary>
		/// Implements the IZooClientService LoanOutLicense function.
		/// </summary>
		/// <param name="user">The client information.</param>
		/// <param name="productId">The product's guid.</param>
		/// <param name="productBuildType">The product's license build type.</param>
		/// <param name="productTitle">The product's title, used in the warning when no license is available.</param>
		/// <returns>ZooLicense</returns>
		public ZooLicense LoanOutLicense(ZooLicenseUser user, Guid productId, int productBuildType, string productTitle)
		{
			ZooServiceConfig ZooSvcConfig = ZooServiceConfig.TheServiceConfig;

			// Authorization runs before the license table is touched, so a rejected caller never
			// changes license state; the warning is logged before the fault is thrown.
			if (!ZooSvcConfig.IsValidLicenseUser(user))
			{
				ZooService.WriteUnauthorizedClientWarning(user);

				// The fault code name is the enum's integer value as text, which lets clients
				// match on it without sharing the message string.
				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.UnauthorizedClient));
				throw new System.ServiceModel.FaultException("This host is not an authorized client of this Zoo server.", FCode);
			}

			ZooLicenseTable LT = ZooLicenseTable.TheLicenseTable;
			// A null table is reported to the client as LicenseTableError rather than surfacing as
			// a NullReferenceException inside the service.
			if (LT == null)
			{
				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.LicenseTableError));
				throw new System.ServiceModel.FaultException("Zoo server license table error.", FCode);
			}

			// The tracking flag is read once per call, so the enqueue checks on the failure and
			// success paths both use the same value even if the configuration changes mid-call.
			bool UsageTrackingEnabled = ZooServiceConfig.TheServiceConfig.UsageTrackingEnabled;
			ZooUsageItem ZUI = new ZooUsageItem(UsageTrackingEnabled);

			// The int build type is cast straight to LicenseBuildType; the cast accepts any int
			// value, so the table sees whatever number the client sent.
			ZooLicense ZLic = LT.LoanOutLicenses(user, productId, (LicenseBuildType)productBuildType, ref ZUI);
			// A null license means none could be loaned. On this path the usage item is still
			// queued when tracking is on, but no transaction entry is written to the event log.
			if (ZLic == null)
			{
				// If productTitle is null, String.Format treats it as an empty string, giving "No
				// licenses available.".
				string command = String.Format("No {0} licenses available.", productTitle);

				ZooService.WriteEventLogWarning(command);

				if (UsageTrackingEnabled)
				{
					ZooUsageQueue.TheUsageQueue.Enqueue(ZUI);
				}

				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.NoLicenseAvailable));
				throw new System.ServiceModel.FaultException(command, FCode);
			}

			// The transaction is written to the event log before the item is queued, and only
			// after the table has returned a license.
			ZooService.WriteEventLogTransaction(ZUI);

			if (UsageTrackingEnabled)
			{
				ZooUsageQueue.TheUsageQueue.Enqueue(ZUI);
			}

			return ZLic;
		}

		/// <summary>
		/// Implements the IZooClientService interface LoanInLicense function.
		/// </summary>
		/// <param name="user">The client information.</param>
		/// <param name="header">The product's license header.</param>
		/// <returns>bool</returns>
		public bool LoanInLicense(ZooLicenseUser user, ZooLicenseHeader header)
		{
			ZooServiceConfig ZooSvcConfig = ZooServiceConfig.TheServiceConfig;

			if (!ZooSvcConfig.IsValidLicenseUser(user))
			{
				ZooService.WriteUnauthorizedClientWarning(user);

				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.UnauthorizedClient));
				throw new System.ServiceModel.FaultException("This host is not an authorized client of this Zoo server.", FCode);
			}

			ZooLicenseTable LT = ZooLicenseTable.TheLicenseTable;
			if (LT == null)
			{
				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.LicenseTableError));
				throw new System.ServiceModel.FaultException("Zoo server license table error.", FCode);
			}

			bool UsageTrackingEnabled = ZooServiceConfig.TheServiceConfig.UsageTrackingEnabled;
			ZooUsageItem ZUI = new ZooUsageItem(UsageTrackingEnabled);

			// A failed loan-in returns false to the client instead of throwing a fault, and on
			// that path nothing is logged or queued.
			bool success = LT.LoanInLicenses(user, header, ref ZUI);

			if (success)
			{
				ZooService.WriteEventLogTransaction(ZUI);

				if (UsageTrackingEnabled)
				{
					ZooUsageQueue.TheUsageQueue.Enqueue(ZUI);
				}
			}

			return success;
		}

		/// <summary>
		/// Implements the IZooClientService interface CheckOutLicense function.
		/// </summary>
		/// <param name="user">The client information.</param>
		/// <param name="header">The product's license header.</param>
		/// <returns>ZooLicenseStatus</returns>
		public ZooLicenseStatus CheckOutLicense(ZooLicenseUser user, ZooLicenseHeader header)
		{
			ZooServiceConfig ZooSvcConfig = ZooServiceConfig.TheServiceConfig;

			if (!ZooSvcConfig.IsValidLicenseUser(user))
			{
				ZooService.WriteUnauthorizedClientWarning(user);

				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.UnauthorizedClient));
				throw new System.ServiceModel.FaultException("This host is not an authorized client of this Zoo server.", FCode);
			}

			// Check-out is refused with its own fault code when the configuration disables it,
			// before the license table is fetched.
			if (!ZooSvcConfig.LicenseCheckOutEnabled)
			{
				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.LicenseCheckOutNotEnabled));
				throw new System.ServiceModel.FaultException("License check out not enabled on this Zoo server.", FCode);
			}

			ZooLicenseTable LT = ZooLicenseTable.TheLicenseTable;
			if (LT == null)
			{
				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.LicenseTableError));
				throw new System.ServiceModel.FaultException("Zoo server license table error.", FCode);
			}

			bool UsageTrackingEnabled = ZooServiceConfig.TheServiceConfig.UsageTrackingEnabled;
			ZooUsageItem ZUI = new ZooUsageItem(UsageTrackingEnabled);

			ZooLicenseStatus LicStatus = LT.CheckOutLicenses(user, header, ref ZUI);
			// A null status from the table becomes a LicenseCheckOutFailure fault, so callers
			// never receive a null status.
			if (LicStatus == null)
			{
				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.LicenseCheckOutFailure));
				throw new System.ServiceModel.FaultException("Zoo server license check out failure.", FCode);
			}

			ZooService.WriteEventLogTransaction(ZUI);

			if (UsageTrackingEnabled)
			{
				ZooUsageQueue.TheUsageQueue.Enqueue(ZUI);
			}

			return LicStatus;
		}

		/// <summary>
		/// Implements the IZooClientService interface CheckInLicense function.
		/// </summary>
		/// <param name="user">The client information.</param>
		/// <param name="header">The product's license header.</param>
		/// <returns>ZooLicenseStatus</returns>
		public ZooLicenseStatus CheckInLicense(ZooLicenseUser user, ZooLicenseHeader header)
		{
			ZooServiceConfig ZooSvcConfig = ZooServiceConfig.TheServiceConfig;

			if (!ZooSvcConfig.IsValidLicenseUser(user))
			{
				ZooService.WriteUnauthorizedClientWarning(user);

				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.UnauthorizedClient));
				throw new System.ServiceModel.FaultException("This host is not an authorized client of this Zoo server.", FCode);
			}

			// Check-in is gated on the same LicenseCheckOutEnabled flag as check-out but reports
			// the LicenseCheckInNotEnabled code, so disabling check-out also blocks check-in.
			if (!ZooSvcConfig.LicenseCheckOutEnabled)
			{
				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.LicenseCheckInNotEnabled));
				throw new System.ServiceModel.FaultException("License check in not enabled on this Zoo server.", FCode);
			}

			ZooLicenseTable LT = ZooLicenseTable.TheLicenseTable;
			if (LT == null)
			{
				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.LicenseTableError));
				throw new System.ServiceModel.FaultException("Zoo server license table error.", FCode);
			}

			bool UsageTrackingEnabled = ZooServiceConfig.TheServiceConfig.UsageTrackingEnabled;
			ZooUsageItem ZUI = new ZooUsageItem(UsageTrackingEnabled);

			ZooLicenseStatus LicStatus = LT.CheckInLicenses(user, header, ref ZUI);
			// A null status here is turned into a LicenseCheckInFailure fault, mirroring
			// check-out.
			if (LicStatus == null)
			{
				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.LicenseCheckInFailure));
				throw new System.ServiceModel.FaultException("Zoo server license check in failure.", FCode);
			}

			ZooService.WriteEventLogTransaction(ZUI);

			if (UsageTrackingEnabled)
			{
				ZooUsageQueue.TheUsageQueue.Enqueue(ZUI);
			}

			return LicStatus;
		}
		
		/// <summary>
		/// Implements the IZooClientService interface UpdateLicense function.
		/// </summary>
		/// <param name="user">The client information.</param>
		/// <param name="header">The product's license header.</param>
		/// <returns>bool</returns>
		public bool UpdateLicense(ZooLicenseUser user, ZooLicenseHeader header)
		{
			ZooServiceConfig ZooSvcConfig = ZooServiceConfig.TheServiceConfig;
			
			if (!ZooSvcConfig.IsValidLicenseUser(user))
			{
				ZooService.WriteUnauthorizedClientWarning(user);

				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.UnauthorizedClient));
				throw new System.ServiceModel.FaultException("This host is not an authorized client of this Zoo server.", FCode);
			}

			ZooLicenseTable LT = ZooLicenseTable.TheLicenseTable;
			if (LT == null)
			{
				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.LicenseTableError));
				throw new System.ServiceModel.FaultException("Zoo server license table error.", FCode);
			}

			// Unlike the other operations, the update builds its usage item with the parameterless
			// constructor and never queues it; only a successful update reaches the event log.
			ZooUsageItem ZUI = new ZooUsageItem();
			bool success = LT.UpdateLicenses(user, header, ref ZUI);

			if (success)
			{
				ZooService.WriteEventLogTransaction(ZUI);
			}

			return success;
		}

		/// <summary>
		///  Implements the IZooClientService interface IsCheckOutEnabled function.
		/// </summary>
		/// <param name="user">The client information.</param>
		/// <returns>bool</returns>
		public bool IsCheckOutEnabled(ZooLicenseUser user)
		{
			ZooServiceConfig ZooSvcConfig = ZooServiceConfig.TheServiceConfig;

			if (!ZooSvcConfig.IsValidLicenseUser(user))
			{
				ZooService.WriteUnauthorizedClientWarning(user);

				FaultCode FCode = new FaultCode(ZooServiceFaultCodeString(ZooServiceFault.UnauthorizedClient));
				throw new System.ServiceModel.FaultException("This host is not an authorized client of this Zoo server.", FCode);
			}

			// The flag is returned only after authorization, so an unauthorized caller gets a
			// fault rather than a plain true or false.
			return ZooSvcConfig.LicenseCheckOutEnabled;
		}
			
		#endregion

		#region "Utilities."

		/// <summary>
		/// Convert the fault code enum to a string.
		/// </summary>
		/// <param name="code">The fault code.</param>
		/// <returns>string</returns>
		private static string ZooServiceFaultCodeString(ZooServiceFault code)
		{
			// The enum member's underlying integer is formatted with ToString, so a member whose
			// value is 3 yields "3".
			return ((int)code).ToString();
		}

		#endregion

	}
}
