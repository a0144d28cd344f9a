/*
 * A device record that keeps its template's and site's ids next to copies of their names. Its
 * threshold list is stored as one jsonb value by the DB context.
 */
namespace GALREVAN.Mussurana.Entities
{
    public class Device : BaseEntity
    {
        public string? ImageUrl { get; set; }
        public string? Serial { get; set; }
        public Guid? TemplateId { get; set; }
        public string? TemplateName { get; set; }
        public Guid? SiteId { get; set; }
        public string? SiteName { get; set; }
        public DateTime? DateOfUse { get; set; }
        public List<ThresholdConfigObj>? ThresholdConfigObjs { get; set; }
        public string? Description { get; set; }
        public int? Order { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
    }
}
