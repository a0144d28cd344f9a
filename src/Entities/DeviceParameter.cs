/*
 * A device parameter record: symbol, unit id beside its unit text, icon and display order, on top
 * of the shared base fields.
 */
namespace GALREVAN.Mussurana.Entities
{
    public class DeviceParameter : BaseEntity
    {
        public string? Symbol { get; set; }
        public Guid? UnitId { get; set; }
        public string? Unit { get; set; }
        public string? IconSrc { get; set; }
        public string? Description { get; set; }
        public int? Order { get; set; }
        public bool IsActive { get; set; }
    }
}
