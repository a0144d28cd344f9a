/*
 * Checks that the host built by SmartConnectHost registers the repositories and services and that
 * each service can query the database. It also checks that the DB context takes its connection
 * string from a DbSettings section when SmartConnectDbSettings is absent.
 */
using GALREVAN.Mussurana.Business.Statistics;
using GALREVAN.Mussurana.Example;
using GALREVAN.Musurana.DB;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Mussurana.Business.Tests
{
    [Collection("Postgres")]
    public class RegistrationTests : ServiceTest
    {
        /// <summary>
        /// ServiceTest keeps its fixture private, so this class holds its own reference to reach
        /// the host's services directly.
        /// </summary>
        private readonly PostgresFixture _fixture;

        public RegistrationTests(PostgresFixture fixture) : base(fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task RegisterSmartConnectServices_ResolvesEveryServiceAndReachesTheDatabase()
        {
            using var scope = _fixture.App.Services.CreateScope();
            var services = scope.ServiceProvider;
            // Each repository interface must resolve from the scope, or GetRequiredService throws.
            foreach (var type in new[] { typeof(IFarmRepository), typeof(ISiteRepository), typeof(IDeviceRepository), typeof(IDeviceTemplateRepository), typeof(IDeviceParameterRepository), typeof(IEventRepository) })
            {
                Assert.NotNull(services.GetRequiredService(type));
            }

            // Each page is expected empty because App is new. A successful query is what shows the
            // database is reached.
            Assert.Empty((await services.GetRequiredService<IFarmService>().GetPageAsync(App, new FarmQueryModel())).Content);
            Assert.Empty((await services.GetRequiredService<ISiteService>().GetPageAsync(App, new SiteQueryModel())).Content);
            Assert.Empty((await services.GetRequiredService<IDeviceService>().GetPageAsync(App, new DeviceQueryModel())).Content);
            Assert.Empty((await services.GetRequiredService<IDeviceTemplateService>().GetPageAsync(App, new DeviceTemplateQueryModel())).Content);
            Assert.Empty((await services.GetRequiredService<IDeviceParameterService>().GetPageAsync(App, new DeviceParameterQueryModel())).Content);
            Assert.Empty((await services.GetRequiredService<IEventService>().GetPageAsync(App, new EventQueryModel())).Content);
            // A random province id matches no farm, so the district statistics are expected empty.
            Assert.Empty((await services.GetRequiredService<IFarmStatisticsService>().StatisticsByDistrictsAsync(App, new FarmQueryModel { ProvinceIds = new Guid?[] { Guid.NewGuid() } }))!);
        }

        [Fact]
        public void RegisterSmartConnectPostgresDbComponents_FallsBackToDbSettings()
        {
            // A second host is built with the connection under DbSettings and disposed when the
            // test ends.
            using var host = SmartConnectHost.Build(PostgresFixture.Settings("DbSettings"));
            using var scope = host.Services.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<MussuranaPostgresDbContext>().Database;

            Assert.Equal(PostgresFixture.ConnectionString, database.GetConnectionString());
            // CanConnect shows the fallback string actually opens a connection, not just that it
            // was read.
            Assert.True(database.CanConnect());
        }
    }
}
