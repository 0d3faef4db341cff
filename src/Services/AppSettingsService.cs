/*
 * Reads and writes the HTTP port kept in the Kestrel:EndPoints:Http:Url entry of appsettings.json
 * in the application's base directory. PortuOku falls back to AppConstants.DefaultPort on any
 * failure. PortuKaydet creates the file when it is absent; otherwise it rewrites only the port
 * part of the existing Url, and errors from a malformed file propagate to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SOLRETOR.SLC.Client.UI.Services
{
    public class AppSettingsService
    {
        private readonly string _dosyaYolu =
            Path.Combine(AppContext.BaseDirectory, DosyaAdi);

        private const string DosyaAdi = "appsettings.json";

        public int PortuOku()
        {
            try
            {
                if (!File.Exists(_dosyaYolu))
                    return AppConstants.DefaultPort;

                var json = File.ReadAllText(_dosyaYolu);
                using var doc = JsonDocument.Parse(json);

                var url = doc.RootElement
                             .GetProperty("Kestrel")
                             .GetProperty("EndPoints")
                             .GetProperty("Http")
                             .GetProperty("Url")
                             .GetString();

                return int.Parse(url!.Split(':').Last());
            }
            catch
            {
                return AppConstants.DefaultPort;
            }
        }

        public void PortuKaydet(int yeniPort)
        {
            if (!File.Exists(_dosyaYolu))
            {
                var yarat = $$"""
                {
                  "Kestrel": {
                    "EndPoints": {
                        "Http": {
                        "Url": "http://0.0.0.0:{{yeniPort}}"
                      }
                    }
                  }
                }
                """;
                File.WriteAllText(_dosyaYolu, yarat);
                return;
            }

            var json = File.ReadAllText(_dosyaYolu);

            using var doc = JsonDocument.Parse(json);
            var urlElement = doc.RootElement
                .GetProperty("Kestrel")
                .GetProperty("EndPoints")
                .GetProperty("Http")
                .GetProperty("Url");

            var mevcutUrl = urlElement.GetString()!;
            var mevcutPort = mevcutUrl.Split(':').Last();

            // When the port is unchanged, the method returns before writing, so the file is left
            // exactly as it was, formatting included.
            if (mevcutPort == yeniPort.ToString())
                return;

            var yeniUrl = mevcutUrl.Replace(":" + mevcutPort, ":" + yeniPort.ToString());

            // The text is parsed again as a mutable JsonNode because JsonDocument is read-only.
            // Writing it back indented reformats the whole file but keeps its other settings.
            var jsonNode = JsonNode.Parse(json)!;
            jsonNode["Kestrel"]!["EndPoints"]!["Http"]!["Url"] = yeniUrl;


            var opts = new JsonSerializerOptions { WriteIndented = true };

            File.WriteAllText(_dosyaYolu, jsonNode.ToJsonString(opts));
        }
    }
}
