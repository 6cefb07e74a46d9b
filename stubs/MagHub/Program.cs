// Stand-in for the MagHub hub: serves the magnetos of magnetos.json, e.g.
// dotnet run --project stubs/MagHub -- --urls http://127.0.0.1:5080
using MagHub;
using System;
using System.IO;

new Hub(Path.Combine(AppContext.BaseDirectory, "magnetos.json")).Build(args).Run();
