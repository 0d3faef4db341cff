/*
 * Wraps one HttpClient that fetches folder listings as JSON and starts file downloads from a base
 * address. Relative link paths are appended to that address as they are. Disposing the service
 * disposes the client.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SOLRETOR.SLC.Client.UI.Models;

namespace SOLRETOR.SLC.Client.UI.Services
{
    public class DosyaServisi : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public DosyaServisi(string? baseUrl = null)
        {
            // A trailing slash is trimmed, so link paths are expected to start with '/', and a
            // built-in default address is used when none is given. The 30-minute timeout covers
            // long downloads.
            _baseUrl = baseUrl?.TrimEnd('/') ?? "https://indir.example";
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
        }

        public async Task<DosyaSunucuCevabi> KlasorIceriginiGetirAsync(string linkUrl, CancellationToken ct = default)
        {
            var url = $"{_baseUrl}{linkUrl}?format=json";
            var resp = await _httpClient.GetAsync(url, ct);
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync(ct);
            // A non-success status throws before the body is read, and a JSON null body yields an
            // empty response object.
            return JsonSerializer.Deserialize<DosyaSunucuCevabi>(json, JsonOpts)
                ?? new DosyaSunucuCevabi();
        }

        /// <summary>
        /// Returns as soon as the headers arrive, so the body can be streamed. The status is not
        /// checked here, and the caller owns and disposes the response.
        /// </summary>
        public Task<HttpResponseMessage> IndirmeBaslatAsync(string linkUrl, CancellationToken ct = default)
        {
            var url = $"{_baseUrl}{linkUrl}";
            return _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        }

        public string GetFullUrl(string linkUrl) => $"{_baseUrl}{linkUrl}";

        public string GetBaseUrl() => _baseUrl;

        public void Dispose() => _httpClient.Dispose();
    }
}
