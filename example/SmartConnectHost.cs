using GALREVAN.Framework.Cache;
using GALREVAN.Mussurana.Business;
using GALREVAN.Musurana.DB;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Mussurana.Example
{
    /// <summary>
    /// The host's part: configuration and IWebHostEnvironment from a web host builder whose
    /// wwwroot (with TemplateFile/) is the build output's, the memory cache behind ICacheService,
    /// the library's services, and the schema.
    /// </summary>
    public static class SmartConnectHost
    {
        public static WebApplication Build(IDictionary<string, string?>? settings = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory,
                WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot")
            });
            if (settings != null)
            {
                builder.Configuration.AddInMemoryCollection(settings);
            }
            builder.Services.AddMemoryCache();
            builder.Services.AddSingleton<ICacheService, MemoryCacheService>();
            builder.Services.RegisterSmartConnectServices(builder.Configuration);

            var app = builder.Build();
            using (var scope = app.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<MussuranaPostgresDbContext>().Database.EnsureCreated();
            }
            return app;
        }
    }
}
