/*
 * Checks once whether the user has test access and, on request, runs the backend's test groups in
 * turn, gathering every result into one list for the page.
 */
using AccountPortal.Shared;
using AccountPortal.WebApp.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace AccountPortal.WebApp.Pages
{
    /// <summary>
    /// Runs the backend's own tests for a user with test access and lists each result.
    /// </summary>
    [Authorize]
    public partial class Test
    {
        [Inject]
        public UserService UserService { get; set; }

        [Inject]
        public TestService TestService { get; set; }

        [Inject]
        private IStringLocalizer<Shared.SuperAdminLayout> LocLay { get; set; }

        [Inject]
        private IStringLocalizer<Test> Loc { get; set; }

        private bool hasTestAccess;
        private bool running;
        private List<TestResult> results = new();

        protected override async Task OnInitializedAsync()
        {
            hasTestAccess = await UserService.HasTestAccess();
        }

        /// <summary>
        /// Start makes the backend's test data, each group runs on it, and End removes it.
        /// </summary>
        private async Task RunTests()
        {
            // Set before the first await, so the page can show the run as busy with an empty list
            // while requests are out.
            running = true;
            results.Clear();
            try
            {
                await TestService.Start();
                // A null group answer adds nothing; AddRange would throw on null.
                results.AddRange(await TestService.UserTests() ?? Array.Empty<TestResult>());
                results.AddRange(await TestService.AccountTests() ?? Array.Empty<TestResult>());
                results.AddRange(await TestService.ProductTests() ?? Array.Empty<TestResult>());
            }
            catch (HttpRequestException e)
            {
                // Only HttpRequestException is caught: its message becomes one failed result named
                // by the RunTests text, after any results already gathered, and later groups are
                // skipped.
                results.Add(new TestResult { Name = Loc["RunTests"], Passed = false, Message = e.Message });
            }
            finally
            {
                // End runs after a failure too, so the data Start made is removed.
                await TestService.End();
                running = false;
            }
        }
    }
}
