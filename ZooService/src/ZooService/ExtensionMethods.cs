/*
 * Implements the license state machine and its persistence as extension methods on ZooLicense and
 * ZooLicenseCluster. A license moves between Available, LoanedOut and CheckedOut: LoanOut and
 * Update claim an available license, LoanIn drops one session and frees the license when none
 * remain, CheckOut turns a used license into a checked-out one with no sessions, and CheckIn
 * returns it to LoanedOut for the same user. Status.Sessions maps a process id to a recovery
 * counter; loaning, updating and checking in reset a counter to zero, and Recover increments it,
 * so a loaned-out license whose processes stop refreshing is freed after enough passes. The
 * cluster overloads locate one license by header and delegate to the per-license method. Write,
 * Read and Delete move licenses and clusters to and from encrypted files under the configured
 * license folder.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using ZooCommon;
using ZooPlugin;
using LicenseBuildType = ZooCommon.LicenseBuildType;
using System.Security.Cryptography;
using Mindscape.Raygun4Net;

namespace ZooService
{
    static class ExtensionMethods
    {
        #region Methods, ZooLicense

        public static bool IsAvailable(this ZooCommon.ZooLicense license)
        {
            return license.Status.StateType == LicenseStateType.Available;
        }

        public static bool IsLoanedOut(this ZooCommon.ZooLicense license)
        {
            return LicenseStateType.LoanedOut == license.Status.StateType;
        }

        /// <summary>
        /// The state test runs first, so Status.User is compared only when the license is actually
        /// loaned out; the same short-circuit guards IsCheckedOutTo and IsUsedBy.
        /// </summary>
        public static bool IsLoanedOutTo(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseUser user)
        {
            return license.IsLoanedOut() && license.Status.User.Equals(user);
        }

        public static bool IsCheckedOut(this ZooCommon.ZooLicense license)
        {
            return LicenseStateType.CheckedOut == license.Status.StateType;
        }

        public static bool IsCheckedOutTo(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseUser user)
        {
            return license.IsCheckedOut() && license.Status.User.Equals(user);
        }

        public static bool IsUsed(this ZooCommon.ZooLicense license)
        {
            return license.IsLoanedOut() || license.IsCheckedOut();
        }

        public static bool IsUsedBy(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseUser user)
        {
            return license.IsUsed() && license.Status.User.Equals(user);
        }

        /// <summary>
        /// Returns true in two cases: an available license is newly assigned to the user, or the
        /// user already holds it, loaned or checked out, in which case only this process's session
        /// is added or reset. A different product id, a mismatched build type, or a license held by
        /// another user returns false and leaves the license unchanged.
        /// </summary>
        public static bool LoanOut(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseUser user, Guid productId, LicenseBuildType productBuildType)
        {
            var bLoanedOut = false;
            if ((null == user) || (!user.IsValid()))
                return bLoanedOut;

            // check product id
            if (license.Header.ProductId.Equals(productId))
            {
                // check product build type (allow the product to request any build type by specifying a build type of zero)
                if ((LicenseBuildType.Unspecified == productBuildType) || license.Header.BuildType.Equals(productBuildType))
                {
                    if (license.IsAvailable())
                    {
                        license.Status.StateType = LicenseStateType.LoanedOut;
                        license.Status.User = user;
                        // Sessions is keyed by process id and the value is the recovery counter,
                        // so several processes of one user can share this license; zero means the
                        // process has just refreshed.
                        license.Status.Sessions[user.ProcessId] = 0;
                        license.Status.DateAssigned = DateTime.UtcNow;
                        license.Status.DateUpdated = license.Status.DateAssigned;
                        // A fresh loan carries no check-out expiry from an earlier holder.
                        license.Status.DateToExpireCheckOut = null;
                        bLoanedOut = true;
                    }
                    else if (license.IsLoanedOutTo(user) || license.IsCheckedOutTo(user))
                    {
                        license.Status.Sessions[user.ProcessId] = 0;
                        license.Status.DateUpdated = DateTime.UtcNow;
                        bLoanedOut = true;
                    }
                }
            }

            return bLoanedOut;
        }

        /// <summary>
        /// The second argument to Header.Equals is user.IsServer(), the same slot that FindLicense
        /// fills with its ignoreLicenseInstance flag. Only a license loaned out to this user is
        /// affected; a checked-out license returns false.
        /// </summary>
        public static bool LoanIn(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseUser user, ZooCommon.ZooLicenseHeader header)
        {
            var bLoanedIn = false;
            if ((null == user) || (!user.IsValid()))
                return bLoanedIn;
            if ((null == header) || (!header.IsValid()))
                return bLoanedIn;

            if (license.Header.Equals(header, user.IsServer()) && license.IsLoanedOutTo(user))
            {
                // Only the caller's process is removed. For example, with sessions {100, 200}, a
                // loan-in from process 100 leaves {200} and the license stays loaned; a later
                // loan-in from 200 empties the map and resets the status.
                license.Status.Sessions.Remove(user.ProcessId);
                license.Status.DateUpdated = DateTime.UtcNow;
                // are we done with this license?
                if (0 == license.Status.Sessions.Count)
                {
                    license.Status.Initialize();
                }
                bLoanedIn = true;
            }

            return bLoanedIn;
        }

        /// <summary>
        /// This administrative form takes no user and does an exact header comparison. It frees a
        /// matching loaned-out license whatever sessions it still has, but never touches a
        /// checked-out one.
        /// </summary>
        public static bool LoanIn(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseHeader header)
        {
            var bLoanedIn = false;

            if ((null == header) || (!header.IsValid()))
                return bLoanedIn;

            if (license.Header.Equals(header) && license.IsLoanedOut())
            {
                license.Status.Initialize();
                bLoanedIn = true;
            }

            return bLoanedIn;
        }

        /// <summary>
        /// A user on a machine with 2 or more processors counts as a server and a single-processor
        /// user does not. The result is passed to the header comparisons in LoanIn, CheckOut,
        /// CheckIn and Update.
        /// </summary>
        public static bool IsServer(this ZooCommon.ZooLicenseUser user)
        {
            return user.ProcessorCount > 1;
        }

        public static bool CheckOut(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseUser user, ZooCommon.ZooLicenseHeader header)
        {
            return license.CheckOut(user, header, null);
        }

        /// <summary>
        /// The license must already be used by this user, either loaned or checked out. Clearing
        /// Sessions and setting CheckedOut takes the license out of Recover's reach, because
        /// Recover only processes loaned-out licenses. DateToExpireCheckOut takes recovery_date,
        /// and null means no expiry date is stored.
        /// </summary>
        public static bool CheckOut(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseUser user, ZooCommon.ZooLicenseHeader header, DateTime? recovery_date)
        {
            var bCheckedOut = false;
            if ((null == user) || (!user.IsValid()))
                return bCheckedOut;
            if ((null == header) || (!header.IsValid()))
                return bCheckedOut;

            if (license.Header.Equals(header, user.IsServer()) && license.IsUsedBy(user))
            {
                license.Status.StateType = LicenseStateType.CheckedOut;
                license.Status.Sessions.Clear();
                license.Status.DateUpdated = DateTime.UtcNow;
                if (recovery_date.HasValue)
                {
                    license.Status.DateToExpireCheckOut = recovery_date;
                }
                else
                {
                    license.Status.DateToExpireCheckOut = null;
                }
                bCheckedOut = true;
            }

            return bCheckedOut;
        }

        /// <summary>
        /// Reverses CheckOut for the same user. The license goes back to LoanedOut with the
        /// caller's process as its only session, at counter zero, so it is again subject to
        /// Recover.
        /// </summary>
        public static bool CheckIn(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseUser user, ZooCommon.ZooLicenseHeader header)
        {
            var bCheckedIn = false;
            if ((null == user) || (!user.IsValid()))
                return bCheckedIn;
            if ((null == header) || (!header.IsValid()))
                return bCheckedIn;

            if (license.Header.Equals(header, user.IsServer()) && license.IsCheckedOutTo(user))
            {
                license.Status.StateType = LicenseStateType.LoanedOut;
                license.Status.Sessions[user.ProcessId] = 0;
                license.Status.DateUpdated = DateTime.UtcNow;
                license.Status.DateToExpireCheckOut = null;
                bCheckedIn = true;
            }

            return bCheckedIn;
        }

        /// <summary>
        /// Administrative check-in with no user: a checked-out license with an exactly matching
        /// header is reset to its initial status rather than returned to LoanedOut.
        /// </summary>
        public static bool CheckIn(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseHeader header)
        {
            var bCheckedIn = false;

            if ((null == header) || (!header.IsValid()))
                return bCheckedIn;

            if (license.Header.Equals(header) && license.IsCheckedOut())
            {
                license.Status.Initialize();
                bCheckedIn = true;
            }

            return bCheckedIn;
        }

        /// <summary>
        /// Acts as a heartbeat. It resets this process's recovery counter, and if the license is
        /// available it claims it for the user as LoanedOut. A license that the user holds as a
        /// check-out keeps that state and only gains a session entry. A license held by another
        /// user returns false.
        /// </summary>
        public static bool Update(this ZooCommon.ZooLicense license, ZooCommon.ZooLicenseUser user, ZooCommon.ZooLicenseHeader header)
        {
            var bUpdated = false;
            if ((null == user) || (!user.IsValid()))
                return bUpdated;
            if ((null == header) || (!header.IsValid()))
                return bUpdated;

            if (license.Header.Equals(header, user.IsServer()))
            {
                if (license.IsUsedBy(user) || license.IsAvailable())
                {
                    if (license.IsAvailable())
                    {
                        license.Status.User = user;
                        license.Status.StateType = LicenseStateType.LoanedOut;
                    }
                    license.Status.Sessions[user.ProcessId] = 0;
                    license.Status.DateUpdated = DateTime.UtcNow;
                    bUpdated = true;
                }
            }

            return bUpdated;
        }

        /// <summary>
        /// Meant to be called repeatedly. Each pass increments every session counter below
        /// RecoveryAttempts and drops any session that has already reached it. For example, with
        /// RecoveryAttempts 2 and no refreshes, a counter goes 0 to 1 to 2 and is removed on the
        /// third pass. When the last session is gone, the status is reset and true is returned.
        /// </summary>
        public static bool Recover(this ZooCommon.ZooLicense license)
        {
            bool bRecovered = false;
            if (license.IsLoanedOut())
            {
                // make list of session process ids
                List<int> nothreads = new List<int>(license.Status.Sessions.Keys);

                foreach (int nothread in nothreads)
                {
                    // recovery is incremental
                    if (license.Status.Sessions[nothread] < ZooServiceConfig.TheServiceConfig.RecoveryAttempts)
                    {
                        license.Status.Sessions[nothread]++;
                    }
                    else // session exhausted recovery
                    {
                        license.Status.Sessions.Remove(nothread);
                    }
                }

                if (0 == license.Status.Sessions.Count)
                {
                    license.Status.Initialize();
                    bRecovered = true;
                }
            }

            return bRecovered;
        }

        /// <summary>
        /// Returns false without touching disk for an invalid license. A missing target file is
        /// only logged, and the write is still attempted. On failure the helper's LastError is
        /// logged in preference to the generic message.
        /// </summary>
        public static bool Write(this ZooCommon.ZooLicense license)
        {
            if (!license.IsValid())
                return false;

            string filename = ZooServiceSettings.LicensePath(license.Header);
            if (!System.IO.File.Exists(filename))
            {
                string s = string.Format("Error writing license, file not found: {0}.", filename);
                ZooService.WriteEventLogError(s);
            }
            bool rc = ZooLicenseHelper.WriteEncryptedFile(license, filename, false);
            if (!rc)
            {
                var s = ZooLicenseHelper.LastError;
                if (string.IsNullOrEmpty(s))
                {
                    s = string.Format("Error writing license: {0}.", filename);
                }
                ZooService.WriteEventLogError(s);
            }
            return rc;
        }

        /// <summary>
        /// Read a license into the license parameter
        /// </summary>
        /// <param name="license">License object</param>
        /// <returns>True, if license read properly, otherwise false</returns>
        public static bool Read(this ZooCommon.ZooLicense license)
        {
            if (!license.IsValid())
                return false;

            string filename = ZooServiceSettings.LicensePath(license.Header);
            return license.Read(filename);
        }

        /// <summary>
        /// The decrypted copy is merged into the existing object through Create, and Create's
        /// result is returned. On a read failure the license object is left unchanged, the error is
        /// logged, and the method returns false.
        /// </summary>
        public static bool Read(this ZooCommon.ZooLicense license, string filename)
        {
            ZooCommon.ZooLicense read = ZooLicenseHelper.ReadEncryptedFile(filename, false);
            if (null != read)
            {
                return license.Create(read);
            }
            else
            {
                var s = ZooLicenseHelper.LastError;
                if (string.IsNullOrEmpty(s))
                {
                    s = string.Format("Error reading license: {0}.", filename);
                }
                ZooService.WriteEventLogError(s);
                return false;
            }
        }

        /// <summary>
        /// The file path is built as folder, backslash, the header's string form, a dot and the
        /// license extension. The method returns false when the license is invalid or the folder is
        /// absent; otherwise it returns ZooLicense.Delete's result.
        /// </summary>
        public static bool Delete(this ZooCommon.ZooLicense license)
        {
            var bDeleted = false;

            if (!license.IsValid())
                return bDeleted;

            string licenseFolder = ZooServiceSettings.LicenseFolder;
            string licenseExtension = ZooServiceSettings.LicenseExtension;

            if (Directory.Exists(licenseFolder))
            {
                StringBuilder filename = new StringBuilder(licenseFolder);
                filename.AppendFormat("\\{0}.{1}", license.Header, licenseExtension);

                bDeleted = ZooCommon.ZooLicense.Delete(filename.ToString());
            }

            return bDeleted;
        }

        #endregion

        #region Methods, More

        /// <summary>
        /// Copies the product identity, including LicenseId, and the license data of a seat into a
        /// new network license for the given instance. Owner and registration fields come from
        /// local settings, and DateAdded is set to now. Valid instances are below LicenseCount: a
        /// count of 5 accepts 0 to 4, and 5 throws. A null source returns null.
        /// </summary>
        public static ZooCommon.ZooLicense CreateNewInstance(this ZooCommon.ZooLicense source, int licenseInstance)
        {
            if (source != null)
            {
                if (licenseInstance >= source.Data.LicenseCount)
                    throw new ArgumentOutOfRangeException("licenseInstance");

                var dest = new ZooCommon.ZooLicense();
                dest.Owner = ZooServiceSettings.HostName;
                dest.NodeType = LicenseNodeType.Network;

                dest.Header.PluginId = source.Header.PluginId;
                dest.Header.LicenseId = source.Header.LicenseId;
                dest.Header.ProductId = source.Header.ProductId;
                dest.Header.ProductTitle = source.Header.ProductTitle;
                dest.Header.BuildType = source.Header.BuildType;
                dest.Header.LicenseInstance = licenseInstance;

                dest.Data.ProductLicense = source.Data.ProductLicense;
                dest.Data.SerialNumber = source.Data.SerialNumber;
                dest.Data.LicenseTitle = source.Data.LicenseTitle;
                dest.Data.LicenseCount = source.Data.LicenseCount;
                dest.Data.DateToExpire = source.Data.DateToExpire;
                dest.Data.RegisteredOwner = ZooServiceSettings.RegisteredOwner;
                dest.Data.RegisteredOrganization = ZooServiceSettings.RegisteredOrganization;
                dest.Data.DateAdded = DateTime.UtcNow;

                return dest;
            }

            return null;
        }

        /// <summary>
        /// Each call gets a new random LicenseId. Callers that group seats, such as
        /// ZooAdminService.AddLicense, overwrite it with a shared cluster id. BuildType is cast
        /// directly from the plugin's numeric value.
        /// </summary>
        public static ZooCommon.ZooLicense CreateZooLicense(IZooPlugin plugin, ZooPluginLicenseData pluginData, int licenseInstance)
        {
            if (plugin!=null)
            {
                var source = new ZooCommon.ZooLicense();
                source.Owner = ZooServiceSettings.HostName;
                source.NodeType = LicenseNodeType.Network;

                source.Header.PluginId = plugin.ZooPluginId();
                source.Header.LicenseId = System.Guid.NewGuid();
                source.Header.ProductId = plugin.RhinoPluginId();
                source.Header.ProductTitle = plugin.ProductTitle();
                source.Header.BuildType = (LicenseBuildType)pluginData.BuildType;
                source.Header.LicenseInstance = licenseInstance;

                source.Data.ProductLicense = pluginData.ProductLicense;
                source.Data.SerialNumber = pluginData.SerialNumber;
                source.Data.LicenseTitle = pluginData.LicenseTitle;
                source.Data.LicenseCount = pluginData.LicenseCount;
                source.Data.DateToExpire = pluginData.DateToExpire;
                source.Data.RegisteredOwner = ZooServiceSettings.RegisteredOwner;
                source.Data.RegisteredOrganization = ZooServiceSettings.RegisteredOrganization;
                source.Data.DateAdded = DateTime.UtcNow;

                return source;
            }

            return null;
        }

        #endregion

        #region Methods, ZooLicenseCluster

        public static bool IsAvailable(this ZooCommon.ZooLicenseCluster cluster)
        {
            // All is true for an empty sequence, so a cluster with no licenses counts as
            // available; the Any-based checks below are false for it.
            return cluster.Licenses.All(l => l.IsAvailable());
        }

        public static bool IsLoanedOut(this ZooCommon.ZooLicenseCluster cluster)
        {
            return cluster.Licenses.Any(l => l.IsLoanedOut());
        }

        /// <summary>
        /// Returns the first matching license; an empty productId or an Unspecified build type acts
        /// as a wildcard.
        /// </summary>
        public static ZooCommon.ZooLicense FindLicense(this ZooCommon.ZooLicenseCluster cluster, Guid productId, LicenseBuildType licenseBuildType)
        {
            if (null == cluster)
                return null;

            // The first match in the cluster's list order wins, so with two matching seats the
            // lower-positioned one is always returned.
            foreach (var license in cluster.Licenses)
            {
                if (!productId.Equals(System.Guid.Empty))
                {
                    if (!license.Header.ProductId.Equals(productId))
                        continue;
                }

                if (LicenseBuildType.Unspecified != licenseBuildType)
                {
                    if (!license.Header.BuildType.Equals(licenseBuildType))
                        continue;
                }

                return license;
            }

            return null;
        }

        /// <summary>
        /// Passes false to the overload below, so the cluster-level LoanIn, CheckOut, CheckIn and
        /// Update also require the license instance to match the header.
        /// </summary>
        public static ZooCommon.ZooLicense FindLicense(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseHeader header)
        {
            return cluster.FindLicense(header, false);
        }

        public static ZooCommon.ZooLicense FindLicense(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseHeader header, bool ignoreLicenseInstance)
        {
            if (null == cluster)
                return null;

            foreach (var license in cluster.Licenses)
            {
                if (license.Header.Equals(header, ignoreLicenseInstance))
                {
                    return license;
                }
            }

            return null;
        }

        public static bool IsLoanedOutTo(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseUser user)
        {
            return cluster.Licenses.Any(l => l.IsLoanedOutTo(user));
        }

        public static bool IsCheckedOut(this ZooCommon.ZooLicenseCluster cluster)
        {
            return cluster.Licenses.Any(l => l.IsCheckedOut());
        }

        public static bool IsCheckedOutTo(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseUser user)
        {
            return cluster.Licenses.Any(l => l.IsCheckedOutTo(user));
        }

        public static bool IsUsed(this ZooCommon.ZooLicenseCluster cluster)
        {
            return cluster.Licenses.Any(l => l.IsUsed());
        }

        public static bool IsUsedBy(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseUser user)
        {
            return cluster.Licenses.Any(l => l.IsUsedBy(user));
        }

        /// <summary>
        /// Tries the licenses in list order and stops at the first that LoanOut accepts, whether it
        /// is newly assigned or one this user already holds.
        /// </summary>
        public static bool LoanOut(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseUser user, Guid productId, LicenseBuildType productBuildType)
        {
            if ((null == user) || (!user.IsValid()))
                return false;

            // check product id
            foreach (var license in cluster.Licenses)
            {
                if (license.LoanOut(user, productId, productBuildType))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each cluster operation below finds its license with an exact header match and then
        /// applies the per-license rule. A header that matches no license returns false.
        /// </summary>
        public static bool LoanIn(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseUser user, ZooCommon.ZooLicenseHeader header)
        {
            var first = cluster.FindLicense(header);
            if (null == first)
                return false;
            return first.LoanIn(user, header);
        }

        public static bool LoanIn(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseHeader header)
        {
            var first = cluster.FindLicense(header);
            if (null == first)
                return false;
            return first.LoanIn(header);
        }

        public static bool CheckOut(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseUser user, ZooCommon.ZooLicenseHeader header)
        {
            var first = cluster.FindLicense(header);
            if (null == first)
                return false;
            return first.CheckOut(user, header);
        }


        public static bool CheckOut(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseUser user, ZooCommon.ZooLicenseHeader header, DateTime? recovery_date)
        {
            var first = cluster.FindLicense(header);
            if (null == first)
                return false;
            return first.CheckOut(user, header, recovery_date);
        }

        public static bool CheckIn(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseUser user, ZooCommon.ZooLicenseHeader header)
        {
            var first = cluster.FindLicense(header);
            if (null == first)
                return false;
            return first.CheckIn(user, header);
        }

        public static bool CheckIn(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseHeader header)
        {
            var first = cluster.FindLicense(header);
            if (null == first)
                return false;
            return first.CheckIn(header);
        }

        public static bool Update(this ZooCommon.ZooLicenseCluster cluster, ZooCommon.ZooLicenseUser user, ZooCommon.ZooLicenseHeader header)
        {
            var first = cluster.FindLicense(header);
            if (null == first)
                return false;
            return first.Update(user, header);
        }

        #endregion

        #region Methods, Static

        public static string ClusterFilename(this ZooCommon.ZooLicenseCluster cluster)
        {
            // The result has the form LicenseFolder, then ClusterId, a dot and ClusterExtension.
            string filename = string.Format("{0}.{1}", cluster.ClusterId, ZooServiceSettings.ClusterExtension);
            filename = System.IO.Path.Combine(ZooServiceSettings.LicenseFolder, filename);

            return filename;
        }

        public static bool Write(this ZooCommon.ZooLicenseCluster cluster)
        {
            string filename = cluster.ClusterFilename();

            // check for empty clusters
            if (0 == cluster.Licenses.Count)
            {
                ZooService.WriteEventLogInformation("Deleting empty license cluster file: " + filename);
                System.IO.File.Delete(filename);
                return true;
            }

            bool rc = ZooLicenseHelper.WriteObjectToEncryptedFile(cluster, filename, false);
            if (!rc)
            {
                var s = ZooLicenseHelper.LastError;
                if (string.IsNullOrEmpty(s))
                {
                    s = "Error writing license cluster: " + filename + ".";
                }
                ZooService.WriteEventLogError(s);
            }
            
            return rc;
        }

        public static ZooCommon.ZooLicenseCluster ReadLicenseCluster(string filename)
        {
            // decrypt so we can read the raw json encryped file
            SymmetricAlgorithm encryptionAlgorithm = ZooLicenseHelper.GetAlgorithm(false);
            // The `as` cast yields null if the file decrypts to a different type, and the method
            // returns null. Unlike the license Read, it logs nothing on failure.
            ZooLicenseCluster cluster = ZooLicenseHelper.ReadObjectFromEncryptedFile(typeof(ZooLicenseCluster), filename, encryptionAlgorithm) as ZooLicenseCluster;
            if (null != cluster)
            {
                return cluster;
            }

            return null;
        }

        public static bool Delete(this ZooCommon.ZooLicenseCluster cluster)
        {
            // A missing folder counts as success. File.Delete does not throw for an absent file,
            // so that case also returns true. Any exception during deletion is swallowed and
            // turned into false.
            string clusterFolder = System.IO.Path.GetDirectoryName(ClusterFilename(cluster));
            if (System.IO.Directory.Exists(clusterFolder))
            {
                try
                {
                    System.IO.File.Delete(cluster.ClusterFilename());
                    return true;
                }
                catch
                { }
                return false;
            }
            return true;
        }

        #endregion

    }
}
