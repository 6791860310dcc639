/*
 * Runs an authorized form for editing the contacts of one region. On initialization it loads the
 * regions for the current UI culture, selects the first one and fetches that region's contacts.
 * Choosing another region fetches that region's contacts, and a valid submit sends the bound
 * contacts back through RegionService. Each time RegionContactInfo is replaced, the contacts
 * EditContext is rebuilt around the new object, so the form always edits the instance that gets
 * submitted.
 */
#pragma warning disable 1591

namespace AccountPortal.WebApp.Shared
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.Extensions.Localization;
    using AccountPortal.Shared;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components.Routing;
    using AccountPortal.WebApp.Services;

    [Authorize]
    public partial class SetupContactsForm
    {
        // region validation
        private EditContext regionEditContext;

        // contact info information
        private EditContext contactsEditContext;

        // regions
        private Region[] regions;

        // Inject services
        [Inject] public RegionService RegionService { get; set; }

        // Local properties
        private RegionContact RegionContactInfo { get; set; }
        private Region SelectedRegion { get; set; }

        // initialize
        protected override async Task OnInitializedAsync() 
        { 
            // init our edit context
            RegionContactInfo = new RegionContact();
            // The blank contact and its context give the form a model to bind to if it renders
            // before the service calls finish.
            contactsEditContext = new EditContext(RegionContactInfo);

            // init region edit context
            SelectedRegion = new Region();
            // Only the ID of this object changes later, so regionEditContext never needs to be
            // rebuilt.
            regionEditContext = new EditContext(SelectedRegion);

            // get our regions
            regions = await RegionService.GetRegions(System.Globalization.CultureInfo.CurrentUICulture.Name, true);

            // select first one
            if (regions.Any())
            {
                // If no regions are returned, the blank contact created above stays in place.
                RegionContactInfo = await RegionService.GetRegionContacts(regions[0].ISOCode);
                // An EditContext is tied to the model it was built with, so the replaced contact
                // object needs a new one.
                contactsEditContext = new EditContext(RegionContactInfo);
                // ID holds the ISO code, the same value that OnRegionChanged receives and passes
                // to GetRegionContacts.
                SelectedRegion.ID = regions[0].ISOCode;
            }

        }


        // region change
        private async Task OnRegionChanged(string region)
        {
            // update form selected state
            SelectedRegion.ID = region;

            // fetch contact details
            RegionContactInfo = await RegionService.GetRegionContacts(region);
            // The context is rebuilt for the same reason as during initialization.
            contactsEditContext = new EditContext(RegionContactInfo);
        }

        // Submit
        protected async Task ValidFormSubmitted(EditContext editContext) 
        { 
            // The result of the update is not checked here.
            await RegionService.UpdateRegionContacts(RegionContactInfo);
        }
    }
}
