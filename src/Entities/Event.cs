namespace GALREVAN.Mussurana.Entities
{
    /// <summary>
    /// A reading of a site's device that crossed a threshold.
    /// </summary>
    public class Event : BaseEntity
    {
        public Guid? SiteId { get; set; }
        public string? SiteName { get; set; }
        public Guid? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public string? ThresholdEvent { get; set; }
        public double? MeasurementValue { get; set; }
        public string? Unit { get; set; }
    }
}
