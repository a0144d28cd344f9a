using GALREVAN.Mussurana.Entities;

namespace GALREVAN.Mussurana.Models
{
    /// <summary>
    /// What the services return for a record: its stored fields, copied by AutoMap.
    /// </summary>
    public class FarmResponseModel : Farm
    {
    }

    public class SiteResponseModel : Site
    {
    }

    public class DeviceResponseModel : Device
    {
        public DeviceTemplateResponseModel? TemplateObj { get; set; }
    }

    public class DeviceTemplateResponseModel : DeviceTemplate
    {
    }

    public class EventResponseModel : Event
    {
    }

    /// <summary>
    /// The new threshold configs of one device.
    /// </summary>
    public class DeviceConfigBaseModel
    {
        public Guid Id { get; set; }
        public List<ThresholdConfigObj>? ThresholdConfigObjs { get; set; }
    }

    public class ParameterBySiteModel
    {
        public string? ParameterId { get; set; }
        public string? ParameterName { get; set; }
        public string? ParameterSymbol { get; set; }
        public string? ParameterUnit { get; set; }
        public string? ParameterIconSrc { get; set; }
    }
}

namespace GALREVAN.Musurana.Models.Common
{
    /// <summary>
    /// The outcome for one id of a delete-many: ErrorCode "Success" or "Failed", with the reason
    /// in ErrorMessage.
    /// </summary>
    public class CustomResponseDeleteModel
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }
}

namespace GALREVAN.Musurana.Models.ImportExportModel
{
    public class ImportExcelModel
    {
        public Microsoft.AspNetCore.Http.IFormFile? File { get; set; }
    }
}

namespace GALREVAN.Musurana.Models.Statistics
{
    public class StatisticsCountAllModel
    {
        public int FarmCount { get; set; }
        public int SiteCount { get; set; }
        public int DeviceCount { get; set; }
        public int ParamCount { get; set; }
    }

    public class StatisticsCountByDistrictModel
    {
        public string? DistrictId { get; set; }
        public int Count { get; set; }
    }
}
