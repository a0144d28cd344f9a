/*
 * Builds dashboard statistics for farms. For a set of organizations it counts farms, sites,
 * devices and parameters by walking down the hierarchy. It first gets farms from the farm service,
 * then sites filtered by those farm ids, then devices and parameters filtered by those site ids.
 * Separately, it counts farms per district for a set of provinces. Both methods return null, not
 * empty results, when their required ids are missing.
 */
using GALREVAN.Musurana.Models.Statistics;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Mussurana.Business.Statistics
{
    public class FarmStatisticsService : IFarmStatisticsService
    {
        private readonly IFarmService _farmService;
        private readonly ISiteRepository _siteRepository;
        private readonly ISiteService _siteService;
        private readonly IDeviceRepository _deviceRepository;

        public FarmStatisticsService(IFarmService farmService, ISiteRepository siteRepository, IDeviceRepository deviceRepository, ISiteService siteService)
        {
            _farmService = farmService;
            _siteService = siteService;
            _siteRepository = siteRepository;
            _deviceRepository = deviceRepository;
        }

        /// <summary>
        /// Tries to read one element to decide emptiness, so it is true for null or for a sequence
        /// with no first element.
        /// </summary>
        private bool ArrayIsNullOrEmpty(IEnumerable arr)
        {
            return arr == null || !arr.GetEnumerator().MoveNext();
        }

        public virtual async Task<StatisticsCountAllModel> GetCountAllByOrganizationAsync(Guid applicationId, StatisticsCountAllQueryModel queryModel)
        {
            // A null query model or no organization ids gives null rather than a model of zero
            // counts.
            if (queryModel?.OrgIds == null || !queryModel.OrgIds.Any())
            {
                return null;
            }

            var queryRequest = new FarmQueryModel()
            {
                AppIds = queryModel.AppIds,
                OrganizationIds = queryModel.OrgIds
            };

            var farmList = await _farmService.GetAllAsync(applicationId, queryRequest);
            var sites = new List<Site>();
            var devices = new List<Device>();
            var parameters = new List<ParameterBySiteModel>();

            if (!ArrayIsNullOrEmpty(farmList))
            {
                var siteRequest = new SiteQueryModel() { FarmIds = farmList.Select(x => x.Id), AppIds = queryModel.AppIds };
                // The cast only works if the repository returns an actual List<Site>; any other
                // IEnumerable type throws InvalidCastException.
                sites = (List<Site>)await _siteRepository.GetAllAsync(applicationId, siteRequest);

                if (!ArrayIsNullOrEmpty(sites))
                {
                    // The same request filters both devices and parameters, so both counts cover
                    // the same sites and applications.
                    var deviceRequest = new DeviceQueryModel() { SiteIds = sites.Select(x => x.Id) };
                    deviceRequest.AppIds = queryModel.AppIds;

                    devices = (List<Device>)await _deviceRepository.GetAllAsync(applicationId, deviceRequest);

                    var listParameter = await _siteService.GetAllParameterAsync(applicationId, deviceRequest);
                    parameters.AddRange(listParameter);
                }
            }

            // Skipped branches leave the lists empty. For example, three farms with no sites give
            // FarmCount 3 and the other counts 0.
            return new StatisticsCountAllModel
            {
                FarmCount = farmList.Count(),
                SiteCount = sites.Count(),
                DeviceCount = devices.Count(),
                ParamCount = parameters.Count(),
            };
        }

        /// <summary>
        /// Statistic by district
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        public virtual async Task<List<StatisticsCountByDistrictModel>> StatisticsByDistrictsAsync(Guid applicationId, FarmQueryModel queryModel)
        {
            // Without province ids the result is null, while provinces with no farms give an empty
            // list.
            if (queryModel?.ProvinceIds == null || !queryModel.ProvinceIds.Any())
            {
                return null;
            }

            var farms = await _farmService.GetAllAsync(applicationId, queryModel);
            var result = new List<StatisticsCountByDistrictModel>();
            if (farms != null && farms.Any())
            {
                // Farms are grouped by district and the key is turned into a string. For example,
                // districts A, A, B give two entries with counts 2 and 1.
                result = farms.GroupBy(x => x.DistrictId).Select(g => new StatisticsCountByDistrictModel
                {
                    DistrictId = g.Key.ToString(),
                    Count = g.Count()
                })
                .ToList();
            }

            return result;
        }
    }
}
