/*
 * Builds one web host through SmartConnectHost from in-memory settings and drops and recreates the
 * test database once. That fixture is shared by every test class in the "Postgres" collection.
 * ServiceTest gives each test instance random application and actor ids and resolves services in a
 * fresh scope per call. Tests therefore share one database while their data stays apart by
 * application id.
 */
using GALREVAN.Mussurana.Example;
using GALREVAN.Musurana.DB;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Mussurana.Business.Tests
{
    /// <summary>
    /// One host, built as the example builds it, over a test database made afresh for the run.
    /// </summary>
    public class PostgresFixture : IDisposable
    {
        /// <summary>
        /// Shared with RegistrationTests, which checks that the DB context reads this exact string.
        /// </summary>
        public const string ConnectionString = "Host=localhost;Port=5432;Database=mussurana_test;Username=mussurana;Password=mussurana";

        public PostgresFixture()
        {
            // The connection string goes under SmartConnectDbSettings. RegistrationTests builds a
            // second host that uses DbSettings instead.
            App = SmartConnectHost.Build(Settings("SmartConnectDbSettings"));
            using var scope = App.Services.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<MussuranaPostgresDbContext>().Database;
            // Deleting before creating clears data left by earlier runs, and EnsureCreated builds
            // the schema from the model. Run the other way round, the second call would drop what
            // the first made.
            database.EnsureDeleted();
            database.EnsureCreated();
        }

        public WebApplication App { get; }

        /// <summary>
        /// The section name is a parameter so the same settings can feed either configuration
        /// section the host accepts.
        /// </summary>
        public static Dictionary<string, string?> Settings(string connectionSection) => new()
        {
            ["TimeZoneId"] = "Asia/Ho_Chi_Minh",
            [connectionSection + ":ConnectionString"] = ConnectionString,
            ["Logging:LogLevel:Default"] = "Warning"
        };

        public void Dispose() => ((IDisposable)App).Dispose();
    }

    /// <summary>
    /// Classes marked [Collection("Postgres")] receive this one fixture instance, and xUnit does
    /// not run their tests in parallel with each other.
    /// </summary>
    [CollectionDefinition("Postgres")]
    public class PostgresCollection : ICollectionFixture<PostgresFixture>
    {
    }

    /// <summary>
    /// Each test works in an application of its own; each call runs in its own DI scope, as one
    /// web request does.
    /// </summary>
    public abstract class ServiceTest
    {
        /// <summary>
        /// xUnit creates a new class instance per test method, so each test gets its own App and
        /// Actor ids.
        /// </summary>
        protected readonly Guid App = Guid.NewGuid();
        protected readonly Guid Actor = Guid.NewGuid();
        private readonly PostgresFixture _fixture;

        protected ServiceTest(PostgresFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The scope is disposed once the awaited call finishes, so scoped services are not carried
        /// from one call to the next.
        /// </summary>
        protected async Task<T> Call<TService, T>(Func<TService, Task<T>> call) where TService : notnull
        {
            using var scope = _fixture.App.Services.CreateScope();
            return await call(scope.ServiceProvider.GetRequiredService<TService>());
        }

        protected Task<T> Farms<T>(Func<IFarmService, Task<T>> call) => Call(call);
        protected Task<T> Sites<T>(Func<ISiteService, Task<T>> call) => Call(call);
        protected Task<T> Devices<T>(Func<IDeviceService, Task<T>> call) => Call(call);
        protected Task<T> Templates<T>(Func<IDeviceTemplateService, Task<T>> call) => Call(call);
        protected Task<T> Parameters<T>(Func<IDeviceParameterService, Task<T>> call) => Call(call);

        /// <summary>
        /// The farm is active and named after its code by default. The set callback adjusts it
        /// before it is saved.
        /// </summary>
        protected async Task<Farm> NewFarm(string code, string? name = null, Action<Farm>? set = null)
        {
            var farm = new Farm { Code = code, Name = name ?? code, IsActive = true };
            set?.Invoke(farm);
            return (await Farms(s => s.SaveAsync(App, farm, Actor)))!;
        }

        protected async Task<Site> NewSite(string code, Guid? farmId = null, Action<Site>? set = null)
        {
            var site = new Site { Code = code, Name = code, FarmId = farmId, IsActive = true };
            set?.Invoke(site);
            return (await Sites(s => s.SaveAsync(App, site, Actor)))!;
        }

        /// <summary>
        /// The serial is "SN-" plus the code, which the serial tests rely on. Each parameter id
        /// becomes one threshold config.
        /// </summary>
        protected async Task<Device> NewDevice(string code, Guid? siteId = null, Guid? templateId = null, params Guid[] parameterIds)
        {
            var device = new Device
            {
                Code = code, Name = code, Serial = "SN-" + code, SiteId = siteId, TemplateId = templateId, IsActive = true,
                ThresholdConfigObjs = parameterIds.Select(x => new ThresholdConfigObj { ParameterId = x }).ToList()
            };
            return await Devices(s => s.SaveAsync(App, device, Actor));
        }

        /// <summary>
        /// Assert.ThrowsAsync only accepts exactly ArgumentException, not a derived type, and the
        /// message must match exactly.
        /// </summary>
        protected static async Task<ArgumentException> Refused(Func<Task> call, string message)
        {
            var ex = await Assert.ThrowsAsync<ArgumentException>(call);
            Assert.Equal(message, ex.Message);
            return ex;
        }
    }
}
