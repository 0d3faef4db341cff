// Stand-in for the download server that the client's file tab browses, so that the client can run
// here: `dotnet run --project stubs/DosyaSunucusu -- --KokKlasor <folder>` (http://localhost:5000).
using DosyaSunucusu;

IndirmeSunucusu.Olustur(args).Run();
