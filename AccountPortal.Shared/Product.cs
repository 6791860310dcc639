/*
 * A catalog product and one region's version of it, which adds the launch, buy and trial links and
 * a description for that region.
 */
namespace AccountPortal.Shared;

public class Product
{
    public string Key { get; set; }
    public string Name { get; set; }
    public string Icon { get; set; }
    public bool AllowCancelSessions { get; set; }
    public RegionProduct RegionProduct { get; set; }
}

public class RegionProduct
{
    public string Region { get; set; }
    public string ProductKey { get; set; }
    public string ProductName { get; set; }
    public string LaunchURL { get; set; }
    public string BuyURL { get; set; }
    public string TrialURL { get; set; }
    public string Description { get; set; }
}
