/*
 * A Blazor form, for signed-in users only, that picks a region, then one of its links, and
 * creates, edits, deletes or saves links through RegionService. Every load, delete or save
 * replaces the cached links array and then points SelectedLink at one entry of it. The NewItem
 * sentinel marks an unsaved link.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using System.Globalization;

namespace AccountPortal.WebApp.Shared;

[Authorize]
public partial class SetupUsefulLinksForm
{
    /// <summary>
    /// ID of a link not yet stored; OnDeleteLink skips links carrying it.
    /// </summary>
    private const string NewItem = "NewItem";
    [Inject] public RegionService RegionService { get; set; }

    /// <summary>
    /// Bound to linkEditContext and cleared on every validation request, so old messages never pile
    /// up.
    /// </summary>
    ValidationMessageStore messageStore;
    EditContext regionEditContext;
    EditContext linkEditContext;
    private RegionLink SelectedLink { get; set; }
    private Region SelectedRegion { get; set; }
    private Region[] regions;
    private RegionLink[] links;
       
    protected override async Task OnInitializedAsync()
    {
        SelectedLink = new RegionLink { ID = NewItem };
        linkEditContext = new(SelectedLink);
        linkEditContext.OnValidationRequested += HandleValidationRequested;
        messageStore = new(linkEditContext);
        SelectedRegion = new Region();
        regionEditContext = new EditContext(SelectedRegion);
        regions = await RegionService.GetRegions(CultureInfo.CurrentUICulture.Name, true);
        if (regions.Any())
        {
            // Chained assignment: with a first region of ISO code "DE", both the new link's Region
            // and SelectedRegion.ID become "DE".
            SelectedLink.Region = SelectedRegion.ID = regions[0].ISOCode;
            links = await RegionService.GetRegionLinks(regions[0].ISOCode);
            if (links.Any())
            {
                // A stored link replaces the blank NewItem link only when the region already has
                // links.
                SelectedLink = links[0];
            }
        }
    }

    void HandleValidationRequested(object? sender, ValidationRequestedEventArgs args)
    {
        messageStore?.Clear();
        // Name is checked first and returns early, so at most one message shows at a time.
        if (string.IsNullOrEmpty(SelectedLink.Name))
        {
            messageStore?.Add(() => SelectedLink.Name, Loc["NameRequired"]);
            return;
        }
        if (string.IsNullOrEmpty(SelectedLink.URL))
        {
            messageStore?.Add(() => SelectedLink.URL, Loc["URLRequired"]);
        }
    }

    async Task OnRegionChanged(string region)
    {
        SelectedRegion.ID = region;
        links = await RegionService.GetRegionLinks(region);
        if (links.Any())
        {
            SelectedLink = links[0];
        }
        else
        {
            // An empty region gets a blank link tied to it, ready to be saved as its first link.
            SelectedLink = new RegionLink { ID = NewItem, Region = region };
        }
    }

    async Task OnLinkChanged(string linkID)
    {
        // An ID not in links yields null, which the next line turns into a blank NewItem link.
        SelectedLink = links.FirstOrDefault(l => l.ID == linkID);
        SelectedLink ??= new RegionLink { ID = NewItem, Region = SelectedRegion.ID };
    }

    async Task OnDeleteLink()
    {
        if(SelectedLink != null && SelectedLink.ID != NewItem)
        {
            await RegionService.DeleteRegionLink(SelectedLink);
            // The list is reloaded with the deleted link's own region.
            links = await RegionService.GetRegionLinks(SelectedLink.Region);
            if (links.Any())
            {
                SelectedLink = links[0];
            }
            else
            {
                SelectedLink = new RegionLink { ID = NewItem, Region = SelectedLink.Region };
            }
        }
    }

    protected async Task ValidFormSubmitted(EditContext editContext)
    {
        await RegionService.UpsertRegionLink(SelectedLink);
        links = await RegionService.GetRegionLinks(SelectedLink.Region);
        // The reloaded copy is found by Name, not ID; with duplicate names the first match wins.
        SelectedLink = links.FirstOrDefault(l => l.Name == SelectedLink.Name);
        SelectedLink ??= new RegionLink { ID = NewItem, Region = SelectedRegion.ID };
    }

}
