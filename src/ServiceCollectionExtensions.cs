/*
 * Wires the Site, Farm, Device, template, parameter and event layers into dependency injection,
 * along with a pooled PostgreSQL context. RegisterSmartConnectServices first registers the
 * context, then the component licence, then each repository and service as scoped. Services and
 * repositories resolved in one scope therefore share that scope's context instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Mussurana.Business.Statistics;
using GALREVAN.Mussurana.DB.Configs;
using Syncfusion.Licensing;
using GALREVAN.Musurana.DB;

namespace GALREVAN.Mussurana.Business
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Returns the same collection so calls can be chained.
        /// </summary>
        public static IServiceCollection RegisterSmartConnectServices(this IServiceCollection services, IConfiguration configuration)
        {
            RegisterSmartConnectPostgresDbComponents(services, configuration);
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

            services.AddScoped<IDeviceRepository, DeviceRepository>();
            services.AddScoped<IDeviceService, DeviceService>();

            services.AddScoped<IDeviceTemplateRepository, DeviceTemplateRepository>();
            services.AddScoped<IDeviceTemplateService, DeviceTemplateService>();

            services.AddScoped<IDeviceParameterRepository, DeviceParameterRepository>();
            services.AddScoped<IDeviceParameterService, DeviceParameterService>();

            services.AddScoped<ISiteRepository, SiteRepository>();
            services.AddScoped<ISiteService, SiteService>();

            services.AddScoped<IFarmRepository, FarmRepository>();
            services.AddScoped<IFarmService, FarmService>();
            services.AddScoped<IFarmStatisticsService, FarmStatisticsService>();

            services.AddScoped<IEventService, EventService>();
            services.AddScoped<IEventRepository, EventRepository>();
                
            return services;
        }

        public static void RegisterSmartConnectPostgresDbComponents(this IServiceCollection services, IConfiguration configuration)
        {
            // Settings come from the SmartConnectDbSettings section; when that section is absent
            // or its connection string is blank, the DbSettings section is read instead.
            var dbSettings = configuration.GetSection("SmartConnectDbSettings").Get<SmartConnectDbSettings>();
            if (dbSettings == null || string.IsNullOrWhiteSpace(dbSettings.ConnectionString))
            {
                dbSettings = configuration.GetSection("DbSettings").Get<SmartConnectDbSettings>();
            }
            // Contexts are pooled and reset between scopes, and use the Npgsql provider with the
            // chosen connection string.
            services.AddDbContextPool<MussuranaPostgresDbContext>(x => { x.UseNpgsql(dbSettings.ConnectionString); });
        }
    }
}
