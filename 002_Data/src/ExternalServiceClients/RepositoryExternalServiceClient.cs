/*
 * Talks to the repository server over one HttpClient: it posts license checks, fetches JSON
 * documents and downloads zip archives. Each method logs the request and the response, catches
 * every exception, logs it and returns a failure value instead of throwing, so callers must check
 * results. The client owns the HttpClient and releases it in Dispose.
 */
using Data;
using Data.Abstractions;
using Data.DTOs;
using Data.Extentions;
using Data.Helpers;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Data.ExternalServiceClients
{
    /// <summary>
    /// Сервис отправки запросов серверу репозитория.
    /// </summary>
    public class RepositoryExternalServiceClient : IExternalServiceClient, IDisposable
    {
        private ILoggerService _logger { get; }

        /// <summary>
        /// Created once in the constructor and reused by all calls, so a default header added in
        /// one call stays on every later request.
        /// </summary>
        private readonly HttpClient _httpClient;

        public RepositoryExternalServiceClient(ILoggerService logger)
        {
            _logger = logger;

            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Only a 202 Accepted reply is parsed into a LicenseResponse. Any other status, including
        /// 200, returns that status with null, and any exception returns RedirectMethod with null.
        /// </summary>
        public async Task<(System.Net.HttpStatusCode, LicenseResponse)> TryCheckLicense(string requestUrl, LicenseRequest licenseRequest)
        {
            try
            {
                // Null and default-valued properties are dropped, so fields never set through the
                // LicenseRequest builder are not sent.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    Formatting = Formatting.None
                };
                
                string jsonBody = JsonConvert.SerializeObject(licenseRequest, settings);

                _logger.Info($"Request [GET] '{requestUrl}' {jsonBody}");

                var requestBody = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                
                // The Contains check keeps the header from being added again on each call to the
                // shared client.
                if (!_httpClient.DefaultRequestHeaders.Contains("X-REQUEST-SIGN"))
                    _httpClient.DefaultRequestHeaders.Add("X-REQUEST-SIGN", "<REQUEST_SIGN_PLACEHOLDER>");

                var response = await _httpClient.PostAsync(requestUrl, requestBody);
                var responseBody = await response.Content.ReadAsStringAsync();

                _logger.Info($"Response [{response.StatusCode}] {responseBody}");

                if (response.StatusCode.Equals(System.Net.HttpStatusCode.Accepted))
                    return (response.StatusCode, JsonConvert.DeserializeObject<LicenseResponse>(responseBody)!);
                

                return (response.StatusCode, null);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return (System.Net.HttpStatusCode.RedirectMethod,  null);
            }
        }

        /// <summary>
        /// Returns default for a non-success status or any exception. On success the raw text is
        /// written to saveDumpPath, if one is given, before parsing, so the dump exists even if
        /// deserialization then fails.
        /// </summary>
        public async Task<T?> GetJson<T>(string requestUrl, string saveDumpPath = "")
        {
            try
            {
                _logger.Info($"Request [GET] '{requestUrl}'");

                var response = await _httpClient.GetAsync(requestUrl);

                string content = await response.Content.ReadAsStringAsync();

                _logger.Info($"Response [{response.StatusCode}] {content}");

                if (!response.IsSuccessStatusCode)
                    return default;

                if (!string.IsNullOrWhiteSpace(saveDumpPath))
                    File.WriteAllText(saveDumpPath, content);

                return JsonConvert.DeserializeObject<T>(content);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);

                return default;
            }
        }

        public async Task<bool> TryGetZipFile(string requestUrl, string zipFileName, string destinationDirectoryName, string extractionDirectoryName = "")
        {
            try
            {
                // The name is joined with a slash, so "base" and "a.zip" give "base/a.zip", while
                // "base/" would give "base//a.zip".
                requestUrl = $"{requestUrl}/{zipFileName}";

                _logger.Info($"Request to download '{zipFileName}' from '{requestUrl}'");

                var response = await _httpClient.GetAsync(requestUrl);

                _logger.Info($"Response of dowloading '{zipFileName}' [{response.StatusCode}]");

                if (!response.IsSuccessStatusCode)
                    return false;

                string zipFilePath = Path.Combine(destinationDirectoryName, zipFileName);

                // The stream is closed before extraction, because FileShare.None would stop the
                // zip reader from opening the file.
                using (FileStream fileStream = new FileStream(zipFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fileStream);
                }

                // With an extraction folder, the archive is unpacked there and then deleted by the
                // helper's default. Without one, the zip stays in destinationDirectoryName.
                if (!string.IsNullOrWhiteSpace(extractionDirectoryName))
                    ZipFileHalper.ExtractToDirectory(zipFilePath, extractionDirectoryName);

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);

                return false;
            }
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
