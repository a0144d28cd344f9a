namespace GALREVAN.Mussurana.Models
{
    /// <summary>
    /// Paging of a query: PageSize and CurrentPage default in the repositories; Sort names the
    /// fields, comma-separated, '-' before a field for descending ("Name,-Code").
    /// </summary>
    public class PageQueryModel
    {
        public int? PageSize { get; set; }
        public int? CurrentPage { get; set; }
        public string? Sort { get; set; }
    }

    /// <summary>
    /// The filters that every catalogue repository reads. Without AppIds the query stays in the
    /// caller's application.
    /// </summary>
    public class BaseQueryModel : PageQueryModel
    {
        public Guid? Id { get; set; }
        public IEnumerable<Guid>? Ids { get; set; }
        public IEnumerable<Guid>? AppIds { get; set; }
        public string? Code { get; set; }
        public bool? IsActive { get; set; }
        public IEnumerable<string>? ListTextSearch { get; set; }
        public string? FullTextSearch { get; set; }
    }

    public class FarmQueryModel : BaseQueryModel
    {
        public IEnumerable<Guid?>? OrganizationIds { get; set; }
        public IEnumerable<Guid?>? ProvinceIds { get; set; }
        public IEnumerable<Guid?>? DistrictIds { get; set; }
        public IEnumerable<Guid?>? WardIds { get; set; }
    }

    public class SiteQueryModel : BaseQueryModel
    {
        public Guid? FarmId { get; set; }
        public IEnumerable<Guid>? FarmIds { get; set; }
    }

    public class DeviceQueryModel : BaseQueryModel
    {
        public Guid? TemplateId { get; set; }
        public IEnumerable<Guid>? TemplateIds { get; set; }
        public Guid? SiteId { get; set; }
        public IEnumerable<Guid>? SiteIds { get; set; }
        public string? Serial { get; set; }
    }

    public class DeviceTemplateQueryModel : BaseQueryModel
    {
    }

    public class DeviceParameterQueryModel : BaseQueryModel
    {
    }

    public class EventQueryModel : PageQueryModel
    {
        public Guid? SiteId { get; set; }
    }

    public class StatisticsCountAllQueryModel
    {
        public IEnumerable<Guid?>? OrgIds { get; set; }
        public IEnumerable<Guid>? AppIds { get; set; }
    }
}
