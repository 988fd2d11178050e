/*
 * Declares a disposable client contract for checking a license, which returns the HTTP status with
 * an optional parsed license, fetching JSON, and downloading and extracting zip files.
 */
using System.Net;
using Data.DTOs;

namespace Data.Abstractions;

public interface IExternalServiceClient : IDisposable
{
    public Task<(HttpStatusCode StatusCode, LicenseResponse? License)> TryCheckLicense(string requestUrl, LicenseRequest licenseRequest);
    public Task<T?> GetJson<T>(string requestUrl, string saveDumpPath = "");
    public Task<bool> TryGetZipFile(string requestUrl, string zipFileName, string destinationDirectoryName, string extractionDirectoryName = "");
}
