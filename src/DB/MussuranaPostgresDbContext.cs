using System.Linq.Expressions;
using System.Text.Json;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Mussurana.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace GALREVAN.Musurana.DB
{
    /// <summary>
    /// The schema: the host creates its tables with Database.EnsureCreated(). List-valued fields
    /// are stored as jsonb (Site.DeviceObjIds as uuid[]); every DateTime is stored as timestamptz,
    /// a time that is not marked UTC being taken as UTC.
    /// </summary>
    public class MussuranaPostgresDbContext : DbContext
    {
        public MussuranaPostgresDbContext(DbContextOptions<MussuranaPostgresDbContext> options) : base(options)
        {
        }

        public DbSet<Farm> Farms { get; set; }
        public DbSet<Site> Sites { get; set; }
        public DbSet<Device> Devices { get; set; }
        public DbSet<DeviceTemplate> DeviceTemplates { get; set; }
        public DbSet<DeviceParameter> DeviceParameters { get; set; }
        public DbSet<Event> Events { get; set; }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            AsJson(modelBuilder.Entity<Farm>().Property(x => x.MetadataObj));
            AsJson(modelBuilder.Entity<Device>().Property(x => x.ThresholdConfigObjs));
            AsJson(modelBuilder.Entity<DeviceTemplate>().Property(x => x.ThresholdConfigObjs));
        }

        private static void AsJson<T>(PropertyBuilder<T> property)
        {
            Expression<Func<T, string>> toJson = v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null);
            Expression<Func<string, T>> fromJson = v => JsonSerializer.Deserialize<T>(v, (JsonSerializerOptions?)null)!;
            property.HasColumnType("jsonb").HasConversion(new ValueConverter<T, string>(toJson, fromJson), new ValueComparer<T>(
                (a, b) => JsonSerializer.Serialize(a, (JsonSerializerOptions?)null) == JsonSerializer.Serialize(b, (JsonSerializerOptions?)null),
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null).GetHashCode(),
                v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, (JsonSerializerOptions?)null), (JsonSerializerOptions?)null)!));
        }

        private class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
        {
            public UtcDateTimeConverter() : base(
                v => v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : DateTime.SpecifyKind(v, DateTimeKind.Utc),
                v => DateTime.SpecifyKind(v, DateTimeKind.Utc))
            {
            }
        }
    }
}

namespace GALREVAN.Mussurana.DB.Configs
{
    public class SmartConnectDbSettings
    {
        public string? ConnectionString { get; set; }
    }
}
