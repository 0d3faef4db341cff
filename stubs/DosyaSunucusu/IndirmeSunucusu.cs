// Stand-in for the download server that the client's file tab browses, so that the client can run
// here: one local folder (the KokKlasor setting), listed as JSON and served file by file.
namespace DosyaSunucusu;

public static class IndirmeSunucusu
{
    private const string KokAdi = "Ana Klasör";

    /// <summary>
    /// Builds the server from command-line arguments: Program runs it, tests host it in-process.
    /// GET {path}?format=json lists a folder; GET {path} sends a file; anything outside the folder,
    /// or missing, is 404.
    /// </summary>
    public static WebApplication Olustur(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var kok = Path.GetFullPath(builder.Configuration["KokKlasor"]
            ?? throw new InvalidOperationException("KokKlasor ayarı gerekli: --KokKlasor <klasör>"));

        var app = builder.Build();
        app.Run(context =>
        {
            // Request.Path is already unescaped; each segment is a name under the root folder.
            var parcalar = (context.Request.Path.Value ?? "/").Split('/', StringSplitOptions.RemoveEmptyEntries);
            var yol = Path.GetFullPath(Path.Combine([kok, .. parcalar]));
            var kokIcinde = yol == kok || yol.StartsWith(kok.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);

            if (kokIcinde && Directory.Exists(yol))
                return Results.Json(Listele(yol, parcalar)).ExecuteAsync(context);
            if (kokIcinde && File.Exists(yol))
                return Results.File(yol, "application/octet-stream", Path.GetFileName(yol)).ExecuteAsync(context);
            return Results.NotFound().ExecuteAsync(context);
        });
        return app;
    }

    private static object Listele(string klasor, string[] parcalar)
    {
        var kirintilar = new List<object> { new { name = KokAdi, linkUrl = "/" } };
        for (var i = 0; i < parcalar.Length; i++)
            kirintilar.Add(new { name = parcalar[i], linkUrl = Baglanti(parcalar[..(i + 1)]) });

        var bilgi = new DirectoryInfo(klasor);
        var ogeler = bilgi.GetDirectories().OrderBy(d => d.Name).Cast<FileSystemInfo>()
            .Concat(bilgi.GetFiles().OrderBy(f => f.Name))
            .Select(oge => new
            {
                name = oge.Name,
                isDirectory = oge is DirectoryInfo,
                size = oge is FileInfo dosya ? dosya.Length : 0,
                lastWriteTime = oge.LastWriteTime,
                linkUrl = Baglanti([.. parcalar, oge.Name]),
                iconUrl = string.Empty
            });

        return new { breadcrumbs = kirintilar, items = ogeler };
    }

    /// <summary>"/" and each segment escaped, so names with spaces or Turkish letters survive.</summary>
    private static string Baglanti(string[] parcalar) => "/" + string.Join("/", parcalar.Select(Uri.EscapeDataString));
}
