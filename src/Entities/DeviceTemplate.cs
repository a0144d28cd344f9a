/*
 * A device template record with model and maker details. Its threshold list, like a device's, is
 * serialised into one jsonb column, so changes inside the list are compared as JSON.
 */
namespace GALREVAN.Mussurana.Entities
{
    public class DeviceTemplate : BaseEntity
    {
        public string? ImageUrl { get; set; }
        public string? Model { get; set; }
        public string? Manufacturer { get; set; }
        public int? YearOfManufacture { get; set; }
        public string? OperationUnit { get; set; }
        public List<ThresholdConfigObj>? ThresholdConfigObjs { get; set; }
        public string? TechnicalSpecifications { get; set; }
        public string? Description { get; set; }
        public int? Order { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
    }
}
