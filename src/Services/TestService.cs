/*
 * Makes GET calls to the Test endpoints. Start and End return a bool read from the body, and three
 * methods fetch TestResult arrays for user, account and product tests. Any error status throws
 * HttpRequestException.
 */
namespace AccountPortal.WebApp.Services {
    using System;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Threading.Tasks;
    using AccountPortal.Shared;

    public class TestService {
        private readonly HttpClient _httpClient;

        public TestService(HttpClient httpClient) {
            _httpClient = httpClient;
        }

        /// <summary>
        /// The service keeps no state between calls. Nothing here makes callers call Start before
        /// the result reads or before End.
        /// </summary>
        public async Task<bool> Start() {
            return await _httpClient.GetFromJsonAsync<bool>("Test/Start");
        }

        public async Task<bool> End() {
            return await _httpClient.GetFromJsonAsync<bool>("Test/End");
        }

        public async Task<TestResult[]> UserTests() {
            return await _httpClient.GetFromJsonAsync<TestResult[]>("Test/UserTests");
        }

        public async Task<TestResult[]> AccountTests() {
            return await _httpClient.GetFromJsonAsync<TestResult[]>("Test/AccountTests");
        }

        public async Task<TestResult[]> ProductTests() {
            return await _httpClient.GetFromJsonAsync<TestResult[]>("Test/ProductTests");
        }
    }
}
