/*
 * Maps the six entity sets to PostgreSQL through EF Core. OnModelCreating sends three list
 * properties through AsJson, which pairs a System.Text.Json converter with a comparer built on the
 * serialised text. ConfigureConventions applies one UTC converter to DateTime properties across
 * all entities, audit stamps included, with no per-property setup. The file also declares
 * SmartConnectDbSettings, which holds a connection string.
 */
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
            // Equality and hashing work on the JSON text, and the snapshot is a deep copy made by
            // a JSON round trip. This lets EF Core see an item added to or changed inside a
            // tracked list as a modification, not only a replaced list.
            property.HasColumnType("jsonb").HasConversion(
                new ValueConverter<T, string>(v => ToJson(v), v => FromJson<T>(v)),
                new ValueComparer<T>((a, b) => ToJson(a) == ToJson(b), v => ToJson(v).GetHashCode(), v => FromJson<T>(ToJson(v))));
        }

        private static string ToJson<T>(T value)
        {
            return JsonSerializer.Serialize(value);
        }

        private static T FromJson<T>(string json)
        {
            // A stored JSON null deserialises to null for these list types; the ! only silences
            // the compiler's warning.
            return JsonSerializer.Deserialize<T>(json)!;
        }

        private class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
        {
            /// <summary>
            /// On write, a Local time is shifted to UTC, but an Unspecified time keeps its clock
            /// value and is only relabelled. For example, 08:00 Unspecified is stored as 08:00Z. On
            /// read, every value is labelled UTC.
            /// </summary>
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
