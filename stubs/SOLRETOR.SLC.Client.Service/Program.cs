// Stand-in for the local Windows service SOLRETOR.SLC.Client and the licence server behind it, so
// that the client can run here: `dotnet run --project stubs/SOLRETOR.SLC.Client.Service`.
using SOLRETOR.SLC.Client.Service;

YerelServis.Olustur(args).Run();
