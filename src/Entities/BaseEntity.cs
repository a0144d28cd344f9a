namespace GALREVAN.Mussurana.Entities
{
    /// <summary>
    /// Identity, owning application, code and name, and the audit stamps that every repository
    /// sets when it saves.
    /// </summary>
    public abstract class BaseEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
        public Guid CreatedByUserId { get; set; }
        public Guid LastModifiedByUserId { get; set; }
    }

    /// <summary>
    /// The threshold set for one device parameter.
    /// </summary>
    public class ThresholdConfigObj
    {
        public Guid ParameterId { get; set; }
    }
}
