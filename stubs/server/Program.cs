// Stands in for the servers the app talks to, all on one loopback port: the web API
// (https://diagnostics.example/), the API gateway (https://api.vendor.example) and the identity
// providers (https://identity.vendor.example, https://identity.example). The app keeps each path
// and swaps scheme, host and port for DORVEFEN_SERVER_URL.
// Start: dotnet run --project stubs/server/dorvefen.server.csproj -- --urls http://127.0.0.1:5080
// Settings: --urls (or ASPNETCORE_URLS), --data <folder> (default: the data folder beside the
// program).
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace dorvefen.server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Builds the server without starting it, so a test can start it on a free port
        /// (--urls http://127.0.0.1:0) and read the address from app.Urls.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

            string dataFolder = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
            var data = new ServerData(dataFolder);
            var store = new Store(data);

            var app = builder.Build();
            WebApi.Map(app, data, store);
            Identity.Map(app, data, store);
            Admin.Map(app, store);
            return app;
        }
    }
}
