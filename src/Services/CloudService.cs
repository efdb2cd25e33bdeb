/*
 * Exposes asynchronous profile search, upload and download calls that each complete at once
 * without any network request. Search yields an empty list, upload yields false and download
 * yields null, while IsConfigured always reports false.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using GSPROController.Models;

namespace GSPROController.Services
{
    public class CloudService
    {
        private readonly string _apiBaseUrl = "https://api.example.com/profiles"; 

        /// <summary>
        /// Fixed at false; no shown member changes it.
        /// </summary>
        public bool IsConfigured => false;

        // Mock implementation for search
        public Task<List<Profile>> SearchProfilesAsync(string query)
        {
            return Task.FromResult(new List<Profile>());
        }

        // Mock implementation for upload
        public Task<bool> UploadProfileAsync(Profile profile)
        {
            return Task.FromResult(false);
        }
        
        // Mock implementation for download
        public Task<Profile?> DownloadProfileAsync(string profileId)
        {
            return Task.FromResult<Profile?>(null);
        }
    }
}
