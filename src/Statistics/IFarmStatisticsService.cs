/*
 * Declares farm statistics queries: an overall count model and per-district results filtered by a
 * FarmQueryModel.
 */
using GALREVAN.Mussurana.Models;
using GALREVAN.Musurana.Models.Statistics;

namespace GALREVAN.Mussurana.Business.Statistics
{
    public interface IFarmStatisticsService
    {
        Task<StatisticsCountAllModel> GetCountAllByOrganizationAsync(Guid applicationId, StatisticsCountAllQueryModel queryModel);
        Task<List<StatisticsCountByDistrictModel>> StatisticsByDistrictsAsync(Guid applicationId, FarmQueryModel queryModel);
    }
}
