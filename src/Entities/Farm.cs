/*
 * A farm record that keeps each organisation, province, district, ward and owner reference as an
 * id beside a copy of its name. The metadata list starts empty on a new object and is stored as
 * one jsonb column, so a stored JSON null reads back as null rather than an empty list.
 */
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.Mussurana.Entities
{
    public class Farm : BaseEntity
    {
        public Guid? OrganizationId { get; set; }
        public string? OrganizationName { get; set; }
        public Guid? ProvinceId { get; set; }
        public string? ProvinceName { get; set; }
        public Guid? DistrictId { get; set; }
        public string? DistrictName { get; set; }
        public Guid? WardId { get; set; }
        public string? WardName { get; set; }
        public string? Address { get; set; }
        public string? Description { get; set; }
        public int? Order { get; set; }
        public bool IsActive { get; set; }
        public Guid? OwnerId { get; set; }
        public string? OwnerName { get; set; }
        public string? OwnerPhoneNumber { get; set; }
        public string? OwnerEmail { get; set; }
        public List<MetaField> MetadataObj { get; set; } = new List<MetaField>();
    }
}
