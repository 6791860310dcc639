/*
 * Regions and the data kept per region: sales and support contacts, and named links with icons and
 * an Order value, each tied to a region by its Region string.
 */
namespace AccountPortal.Shared;

/// <summary>
/// A country (ISOCode) or one of its sub-regions (SubRegion set).
/// </summary>
public class Region
{
    public string ID { get; set; }
    /// <summary>
    /// A country and all its sub-regions share this code, so it alone cannot tell them apart.
    /// </summary>
    public string ISOCode { get; set; }
    public string SubRegion { get; set; }
    public string DisplayName { get; set; }
}

public class RegionContact
{
    public string Region { get; set; }
    public string SalesEmail { get; set; }
    public string SalesPhone { get; set; }
    public string SupportEmail { get; set; }
    public string SupportPhone { get; set; }
}

public class RegionLink
{
    public string ID { get; set; }
    public string Region { get; set; }
    public string Name { get; set; }
    public string URL { get; set; }
    public string Icon { get; set; }
    public int Order { get; set; }
}
