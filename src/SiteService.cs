using Microsoft.Extensions.Configuration;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Musurana.Models.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;

namespace GALREVAN.Mussurana.Business
{
    /// <summary>
    /// Site lookups, code-unique saving, usage-guarded deletion and per-site parameter listing, all
    /// scoped by applicationId.
    /// </summary>
    public class SiteService : ISiteService
    {
        private readonly ISiteRepository _iSiteRepository;
        private readonly IDeviceRepository _iDeviceRepository;
        private readonly IDeviceParameterRepository _deviceParameterRepository;
        public SiteService(ISiteRepository iSiteRepository, IDeviceRepository iDeviceRepository, IDeviceParameterRepository deviceParameterRepository)
        {
            _iSiteRepository = iSiteRepository;
            _iDeviceRepository = iDeviceRepository;
            _deviceParameterRepository = deviceParameterRepository;
        }

        public virtual async Task<SiteResponseModel> FindByAliasAsync(Guid applicationId, string code)
        {
            Pagination<SiteResponseModel> result = await GetPageAsync(applicationId, new SiteQueryModel { PageSize = int.MaxValue, Code = code });
            if (!result.Content.Any())
            {
                return null;
            }

            // The page query holds every site whose code contains this one; the full match is
            // rechecked here ignoring case, and sites that differ by more than case yield null.
            return result.Content.FirstOrDefault(x =>
                x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        public virtual async Task<SiteResponseModel> GetByIdAsync(Guid applicationId, Guid id)
        {
            var site = await _iSiteRepository.FindAsync(id);
            return site?.ApplicationId == applicationId ? site.AutoMap<Site, SiteResponseModel>() : null;
        }

        public virtual async Task<Pagination<SiteResponseModel>> GetPageAsync(Guid applicationId, SiteQueryModel queryModel)
        {
            var sites = await _iSiteRepository.GetPageAsync(applicationId, queryModel);
            return sites.AutoMap<Site, SiteResponseModel>();
        }

        public virtual async Task<IEnumerable<SiteResponseModel>> GetAllByListIds(Guid applicationId, IEnumerable<Guid> ids)
        {
            // PageSize of int.MaxValue asks for every matching site in one page.
            return (await GetPageAsync(applicationId, new SiteQueryModel
            {
                PageSize = int.MaxValue,
                Ids = ids
            })).Content;
        }

        public virtual async Task<IEnumerable<SiteResponseModel>> GetAllByFarmAsync(Guid applicationId, Guid farmId)
        {
            var result = await _iSiteRepository.GetAllByFarmAsync(applicationId, farmId);
            return result.AutoMap<Site, SiteResponseModel>();
        }

        public virtual async Task<IEnumerable<ParameterBySiteModel>> GetAllParameterAsync(Guid applicationId, DeviceQueryModel queryModel)
        {
            var result = new List<ParameterBySiteModel>();

            // Lấy danh các thiết bị của site
            var dbDevices = await _iDeviceRepository.GetAllAsync(applicationId, queryModel);

            if (dbDevices.Any())
            {
                // Devices without threshold configs contribute no ids instead of failing; the same
                // parameter id may appear several times.
                List<Guid> ids = dbDevices?.SelectMany(x => x.ThresholdConfigObjs?.Select(param => param.ParameterId) ?? Enumerable.Empty<Guid>())?.ToList();
                if (!ids.Any())
                {
                    return result;
                }

                // Lấy danh sách parameter của các thiết bị
                var parameters = await _deviceParameterRepository.GetAllAsync(applicationId, new DeviceParameterQueryModel
                {
                    PageSize = int.MaxValue,
                    Ids = ids,
                    AppIds = queryModel.AppIds
                });

                // Returns an empty list, never null, when no configured parameter is found.
                if (parameters == null || !parameters.Any())
                {
                    return result;
                }

                foreach (var parameter in parameters)
                {
                    var item = new ParameterBySiteModel()
                    {
                        ParameterId = parameter.Id.ToString(),
                        ParameterName = parameter.Name,
                        ParameterSymbol = parameter.Symbol,
                        ParameterUnit = parameter.Unit,
                        ParameterIconSrc = parameter.IconSrc
                    };
                    result.Add(item);
                }
            }

            return result;
        }

        public virtual async Task<Site> SaveAsync(Guid applicationId, Site entity, Guid actorId)
        {
            // Checked before saving so two sites in an application never share a code, ignoring
            // case; throws ArgumentException with "CodeExists" otherwise.
            if (!await IsCodeAvailable(applicationId, entity.Code, entity.Id))
            {
                throw new ArgumentException(ISiteService.MessageCodeExists);
            }

            return await _iSiteRepository.SaveAsync(applicationId, entity, actorId);
        }

        public virtual async Task<Site> DeleteAsync(Guid applicationId, Guid id)
        {
            return await _iSiteRepository.DeleteAsync(applicationId, id);
        }
        public virtual async Task<IEnumerable<CustomResponseDeleteModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var result = new List<CustomResponseDeleteModel>();

            // Materialised once so the device lookup and the delete set both read the same ids
            // without enumerating the input twice.
            var arrIds = ids as Guid[] ?? ids.ToArray();

            // Duplicate ids are dropped so each site is deleted and reported at most once.
            IEnumerable<Guid> listDeletedIds = arrIds.Distinct();

            // Returns null, not an empty list, when no device uses any of the sites, so both cases
            // are checked.
            var resultBeingUsed = await ListBeingUsedByDevice(applicationId, arrIds);
            if (resultBeingUsed != null && resultBeingUsed.Any())
            {
                // Sites that any device still references are removed from the delete set and
                // reported as "Failed" with "SiteIsBeingUsed"; the rest go to the repository.
                listDeletedIds = listDeletedIds.Except(resultBeingUsed.Select(s => s.Id).ToList());

                foreach (var item in resultBeingUsed)
                {
                    result.Add(new CustomResponseDeleteModel
                    {
                        Id = item.Id,
                        Name = item.Name,
                        ErrorCode = "Failed",
                        ErrorMessage = ISiteService.MessageSiteIsBeingUsed,
                    });
                }
            }

            // Only sites the repository reports as deleted are added as "Success".
            var deleted = await _iSiteRepository.DeleteManyAsync(applicationId, listDeletedIds);
            if (deleted.Any())
            {
                foreach (var item in deleted)
                {
                    result.Add(new CustomResponseDeleteModel
                    {
                        Id = item.Id,
                        Name = item.Name,
                        ErrorCode = "Success",
                    });
                }
            }
            return result;
        }

        private async Task<bool> IsCodeAvailable(Guid applicationId, string alias, Guid? id)
        {
            var exist = await FindByAliasAsync(applicationId, alias);

            if (exist is null)
            {
                return true;
            }

            // With no id (null or empty) any existing site with this code makes the code
            // unavailable; with an id, the code is available only when the matching site is that
            // same site, so an edit may keep its own code.
            return id is null || id == Guid.Empty ? false : exist.Id == id;
        }

        protected virtual async Task<IEnumerable<SiteResponseModel>> ListBeingUsedByDevice(Guid applicationId, IEnumerable<Guid> siteIds)
        {
            var dbDevices = await _iDeviceRepository.GetAllByListSiteIdsAsync(applicationId, siteIds);
            if (dbDevices.Any())
            {
                // Assumes every returned device has a SiteId; Value throws on a device whose
                // SiteId is null. A site used by several devices appears once because the lookup
                // goes by id list.
                return await GetAllByListIds(applicationId, dbDevices.Select(x => x.SiteId.Value).ToArray());
            }

            return null;
        }
    }
}
