/*
 * A site record: position, image and symbol, its farm's id and name, and its devices' ids as a
 * list. Unlike the threshold lists, that list has no JSON mapping in the DB context.
 */
namespace GALREVAN.Mussurana.Entities
{
    public class Site : BaseEntity
    {
        public string? ImageUrl { get; set; }
        public string? Symbol { get; set; }
        public DateTime? ActiveTime { get; set; }
        public string? Address { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string? Description { get; set; }
        public int? Order { get; set; }
        public bool IsActive { get; set; }
        public Guid? FarmId { get; set; }
        public string? FarmName { get; set; }
        public List<Guid>? DeviceObjIds { get; set; }
        public bool IsDeleted { get; set; }
    }
}
