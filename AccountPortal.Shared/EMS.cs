/*
 * Product-key data: an entitlement with its limits, expiry and single-user release counters, the
 * products it grants, and the features and user sessions tied to a key.
 */
namespace AccountPortal.Shared;

/// <summary>
/// A product key. An empty serial, DateTime.MaxValue expiry and a negative ConcurrencyLimit mean
/// "none".
/// </summary>
public class EMSEntitlement
{
    public string Key { get; set; }
    public string ProductName { get; set; }
    public string SerialNumber { get; set; }
    public string ContractType { get; set; }
    public string LicenseType { get; set; }
    public string Tenant { get; set; }
    public int ConcurrencyLimit { get; set; } = -1;
    public DateTime ExpiryDate { get; set; } = DateTime.MaxValue;
    public DateTime KeyCreated { get; set; }
    public DateTime? LatestActivationDate { get; set; }
    public string FingerprintName { get; set; }
    public string SingleUserName { get; set; }
    public bool CanReleaseSingleUser { get; set; }
    /// <summary>
    /// Both release counts are nullable, so a key may carry neither a limit nor a tally of
    /// releases.
    /// </summary>
    public int? MaxReleaseSingleUserCount { get; set; }
    public int? ReleaseSingleUserCount { get; set; }
    public DateTime? LastReleaseSingleUserTime { get; set; }
    public bool ShowKeyInfoProducts { get; set; }
    public EMSProduct[] Products { get; set; }
}

public class EMSProduct
{
    public string Name { get; set; }
    public string ExternalID { get; set; }
    /// <summary>
    /// Same MaxValue default as the entitlement, so a product with no date of its own compares as
    /// later than any real date.
    /// </summary>
    public DateTime ExpiryDate { get; set; } = DateTime.MaxValue;
}

public class EMSFeature
{
    public string Name { get; set; }
}

public class EMSSession
{
    public string EntitlementKey { get; set; }
    public string User { get; set; }
    public DateTime StartTime { get; set; }
}
