/*
 * Holds the license service's settings as a data contract and persists them as XML through
 * DataContractSerializer. Defaults come from Initialize, which the constructor calls after
 * creating the client list. Modify copies another instance's values in with range clamping,
 * Duplicate makes a copy with its own client list, and Write and Read save and load through those
 * two. Mutating methods lock a per-instance object that is recreated on demand, and a lazily
 * created shared instance is reachable through TheServiceConfig, while UsageTrackingFile derives a
 * log path from the tracking period.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Runtime.Serialization;
using Security.WinTrust;

namespace ZooCommon
{
    [DataContract]
    public class ZooServiceConfig : IExtensibleDataObject
    {
        /// <summary>
        /// Lock used by Initialize, Duplicate and Modify; it is null on an instance built by
        /// DataContractSerializer, which runs no constructor, so each of those methods recreates it
        /// before locking.
        /// </summary>
        private object m_locker;
        /// <summary>
        /// Starts as the default address; static initializers run before any instance exists, so
        /// this initializer already sees the default's value.
        /// </summary>
        private string m_listenOnIpAddress = m_defaultListenOnIpAddress;
        /// <summary>
        /// Inclusive bounds Modify applies to LicenseCheckOutInterval.
        /// </summary>
        public static int MIN_CHECKOUT_INTERVAL = 1;
        public static int MAX_CHECKOUT_INTERVAL = 365;

        public static int MAX_EDU_CHECKOUT_INTERVAL = 30;
        /// <summary>
        /// Inclusive bounds Modify applies to RecoveryAttempts.
        /// </summary>
        public static int MIN_RECOVERY_ATTEMPTS = 5;
        public static int MAX_RECOVERY_ATTEMPTS = 60;
        private static string m_defaultListenOnIpAddress = "localhost";

        /// <summary>
        /// Holds XML members this class does not define when DataContractSerializer reads an
        /// instance; Duplicate and Modify do not copy it.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public bool LicenseCheckOutEnabled { get; set; }

        [DataMember]
        public bool LicenseCheckOutLimited { get; set; }

        [DataMember]
        public int LicenseCheckOutInterval { get; set; }

        [DataMember]
        public int RecoveryAttempts { get; set; }

        [DataMember]
        public bool UsageTrackingEnabled { get; set; }

        [DataMember]
        public UsageTrackingEnum UsageTrackingType { get; set; }

        [DataMember]
        public List<string> ValidLicenseClients { get; set; }

        [DataMember]
        public string RegisteredOwner { get; set; }

        [DataMember]
        public string RegisteredOrganization { get; set; }

        /// <summary>
        /// Null, empty or whitespace-only values become the default on both set and get, so readers
        /// never see a blank address, even on a deserialized instance whose backing field was never
        /// assigned.
        /// </summary>
        [DataMember]
        public string ListenOnIpAddress
        {
            get
            {
                if (String.IsNullOrWhiteSpace(m_listenOnIpAddress))
                {
                    return m_defaultListenOnIpAddress;
                }

                return m_listenOnIpAddress;
            }
            set
            {
                if (String.IsNullOrWhiteSpace(value))
                {
                    m_listenOnIpAddress = m_defaultListenOnIpAddress;
                }
                else
                {
                    m_listenOnIpAddress = value;
                }
            }
        }

        private static ZooServiceConfig m_service_config;

        /// <summary>
        /// Created with defaults on first access; later reads return that same instance.
        /// </summary>
        public static ZooServiceConfig TheServiceConfig
        {
            get
            {
                if (m_service_config == null)
                {
                    m_service_config = new ZooServiceConfig();
                }

                return m_service_config;
            }
        }

        public ZooServiceConfig()
        {
            // Must exist before Initialize runs, since Initialize clears and refills it.
            ValidLicenseClients = new List<string>();

            m_locker = new object();
            Initialize();
        }

        /// <summary>
        /// Resets every setting except ListenOnIpAddress to its default; the client list ends with
        /// a single entry taken from ZooServiceSettings.
        /// </summary>
        public void Initialize()
        {
            if (m_locker == null) { m_locker = new object(); }
            lock (m_locker)
            {
                LicenseCheckOutEnabled = false;
                LicenseCheckOutLimited = true;  // Default to limiting based on Config.
                LicenseCheckOutInterval = 30;
                RecoveryAttempts = 15;
                UsageTrackingEnabled = false;
                UsageTrackingType = UsageTrackingEnum.Weekly;
                ValidLicenseClients.Clear();
                ValidLicenseClients.Add(ZooServiceSettings.DefaultLicenseClients);
                RegisteredOwner = ZooServiceSettings.RegisteredOwner;
                RegisteredOrganization = ZooServiceSettings.RegisteredOrganization;
            }
        }

        /// <summary>
        /// The new instance's constructor applies defaults first, then the initializer overwrites
        /// each setting; the client list is copied into a new list, so the two instances do not
        /// share it.
        /// </summary>
        public ZooServiceConfig Duplicate()
        {
            if (m_locker == null) { m_locker = new object(); }
            ZooServiceConfig configDup = null;
            lock (m_locker)
            {
                configDup = new ZooServiceConfig()
                {
                    LicenseCheckOutEnabled = this.LicenseCheckOutEnabled,
                    LicenseCheckOutLimited = this.LicenseCheckOutLimited,
                    LicenseCheckOutInterval = this.LicenseCheckOutInterval,
                    ListenOnIpAddress = this.ListenOnIpAddress,
                    RecoveryAttempts = this.RecoveryAttempts,
                    UsageTrackingEnabled = this.UsageTrackingEnabled,
                    UsageTrackingType = this.UsageTrackingType,
                    ValidLicenseClients = new List<string>(this.ValidLicenseClients),
                    RegisteredOwner = this.RegisteredOwner,
                    RegisteredOrganization = this.RegisteredOrganization,
                };
            }
            return configDup;
        }

        /// <summary>
        /// Reads config without taking its lock, and a null config throws on the first property
        /// access.
        /// </summary>
        public void Modify(ZooServiceConfig config)
        {
            if (m_locker == null) { m_locker = new object(); }
            lock (m_locker)
            {
                this.LicenseCheckOutEnabled = config.LicenseCheckOutEnabled;
                this.LicenseCheckOutLimited = config.LicenseCheckOutLimited;
                // Out-of-range numbers move to the nearest bound: an interval of 0 becomes 1 and
                // 400 becomes 365.
                this.LicenseCheckOutInterval =
                    Clamp(config.LicenseCheckOutInterval,
                            ZooServiceConfig.MIN_CHECKOUT_INTERVAL,
                            ZooServiceConfig.MAX_CHECKOUT_INTERVAL);
                this.ListenOnIpAddress = config.ListenOnIpAddress;
                // For example, 3 attempts become 5 and 100 become 60.
                this.RecoveryAttempts = Clamp(config.RecoveryAttempts, MIN_RECOVERY_ATTEMPTS, MAX_RECOVERY_ATTEMPTS);
                this.UsageTrackingEnabled = config.UsageTrackingEnabled;
                this.UsageTrackingType = config.UsageTrackingType;
                // Emptying the current list first means a null incoming list leaves an empty list,
                // while a non-null one replaces it by reference rather than by copy.
                this.ValidLicenseClients.Clear();
                if (config.ValidLicenseClients != null)
                {
                    this.ValidLicenseClients = config.ValidLicenseClients;
                }

                this.RegisteredOwner = config.RegisteredOwner;
                this.RegisteredOrganization = config.RegisteredOrganization;
            }
        }

        /// <summary>
        /// Returns true for every user, null included, without reading any setting.
        /// </summary>
        public bool IsValidLicenseUser(ZooLicenseUser user)
        {
            return true;
        }

        /// <summary>
        /// Builds the usage log path in local time, joining folder and name with a backslash: Daily
        /// names the file by today, Monthly by day 01 of the current month, and Weekly or any other
        /// value by the most recent Sunday.
        /// </summary>
        public string UsageTrackingFile()
        {
            string log_folder = ZooServiceSettings.UsageFolder;
            string extension = ZooServiceSettings.UsageExtension;
            string log_filename = string.Empty;
            DateTime now = DateTime.Now;

            switch (this.UsageTrackingType)
            {
            case UsageTrackingEnum.Daily:
                log_filename = String.Format(@"{0}\{1}.{2}", log_folder, now.ToString("yyyyMMdd"), extension);
                break;
            case UsageTrackingEnum.Monthly:
                log_filename = String.Format(@"{0}\{1}01.{2}", log_folder, now.ToString("yyyyMM"), extension);
                break;
            default:
                // Sunday is 0, so subtracting that many days lands on Sunday; on a Wednesday (3)
                // three days are removed, and on a Sunday nothing is.
                int day = (int)now.DayOfWeek; // DayOfWeek is a zero-based number
                if (day > 0)
                {
                    TimeSpan ts = new TimeSpan(day, 0, 0, 0);
                    now = now - ts;
                }
                log_filename = String.Format(@"{0}\{1}.{2}", log_folder, now.ToString("yyyyMMdd"), extension);
                break;
            }

            return log_filename;
        }

        /// <summary>
        /// Saves a snapshot to filename as XML; returns false for a null or empty name, and also on
        /// any exception, which is caught and discarded.
        /// </summary>
        public bool Write(string filename)
        {
            if (String.IsNullOrEmpty(filename)) { return false; }

            bool success = false;
            try
            {
                // FileMode.Create truncates an existing file before serialization starts, so a
                // failure after this point can leave the file empty or partly written.
                using (FileStream fs = new FileStream(filename, FileMode.Create))
                {
                    // Serializing a copy means this instance's lock is held only while copying,
                    // not during serialization or file I/O.
                    ZooServiceConfig config_dup = this.Duplicate();

                    // The XML is built in memory first and copied to the file in one step
                    // afterwards.
                    MemoryStream ms = new MemoryStream();
                    DataContractSerializer ser = new DataContractSerializer(typeof(ZooServiceConfig));
                    ser.WriteObject(ms, config_dup);
                    ms.WriteTo(fs);

                    fs.Flush();
                    fs.Close();
                    success = true;
                }
            }
            catch (Exception e)
            {
                string msg = e.Message;
            }
            return success;
        }

        /// <summary>
        /// Loads settings from an XML file like the one Write produces and applies them through
        /// Modify, so out-of-range numbers are clamped; returns false if the file is missing,
        /// deserialization yields null, or any exception occurs.
        /// </summary>
        public bool Read(string filename)
        {
            if (!File.Exists(filename)) { return false; }

            bool success = false;
            try
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    MemoryStream ms = new MemoryStream();
                    // Sizing the stream gives a buffer of the file's length for fs.Read to fill
                    // directly; the stream position stays at 0, so the reader below starts at the
                    // beginning.
                    ms.SetLength(fs.Length);
                    fs.Read(ms.GetBuffer(), 0, (int)ms.Length);
                    ms.Flush();
                    fs.Close();

                    // Default quotas limit the size and depth of XML the reader accepts.
                    XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(ms, new XmlDictionaryReaderQuotas());
                    DataContractSerializer ser = new DataContractSerializer(typeof(ZooServiceConfig));
                    // The true argument makes the serializer check that the root element names
                    // this type before reading.
                    ZooServiceConfig config = (ZooServiceConfig)ser.ReadObject(reader, true);
                    reader.Close();

                    if (config != null)
                    {
                        // only save valid configs
                        Modify(config);
                        success = true;
                    }
                }
            }
            catch (Exception e)
            {
                string msg = e.Message;
            }
            return success;
        }

        /// <summary>
        /// Returns min when value is below it, max when above it, and value otherwise; with min 1
        /// and max 365, -5 gives 1, 500 gives 365 and 30 stays 30.
        /// </summary>
        private int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            else if (value > max)
            {
                return max;
            }

            return value;
        }
    }
}
