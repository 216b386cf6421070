using System;

namespace ZooCommon
{
    /// <summary>
    /// Each member is one bit, so values combine with bitwise OR; HasFlag(NoCapabilities) is always
    /// true.
    /// </summary>
    [Flags]
    public enum LicenseCapabilities
    {
        NoCapabilities = 0,
        CanBePurchased = 1,             // This license can be purchased
        CanBeSpecified = 2,             // This license has been encoded.
        CanBeEvaluated = 4,             // This license can be Evaluated
        EvaluationIsExpired = 8,        // This license's evaluation date has expired
        SupportsCloudZoo = 16,          // Chopper Accounts
        SupportsStandalone = 32,        // Non-network options
        SupportsZooPerUser = 64,        // $ Per User
        SupportsZooPerCore = 128,       // $ Per Processor Core
    };
}
