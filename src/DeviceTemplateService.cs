/*
 * Puts business rules on top of the device template repository and returns response models for
 * reads. SaveAsync checks that the code is unique within the application before delegating the
 * write. DeleteManyAsync refuses templates still referenced by devices and reports a per-id
 * success or failure entry. Code lookups reuse GetPageAsync with an unbounded page size and then
 * narrow to an exact match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using GALREVAN.Musurana.Models.Common;

namespace GALREVAN.Mussurana.Business
{
    public class DeviceTemplateService : IDeviceTemplateService
    {
        private readonly IDeviceTemplateRepository _iDeviceTemplateRepository;
        private readonly IDeviceRepository _iDeviceRepository;

        public DeviceTemplateService(IDeviceTemplateRepository iDeviceTemplateRepository, IDeviceRepository iDeviceRepository)
        {
            _iDeviceTemplateRepository = iDeviceTemplateRepository;
            _iDeviceRepository = iDeviceRepository;
        }

        /// <summary>
        /// The repository filters Code by substring, so the exact case-insensitive comparison below
        /// picks the true match; for "AB", a page holding "XAB1" and "ab" yields "ab".
        /// </summary>
        public virtual async Task<DeviceTemplateResponseModel> FindByAliasAsync(Guid applicationId, string code)
        {
            var page = await GetPageAsync(applicationId, new DeviceTemplateQueryModel { PageSize = int.MaxValue, Code = code });
            return !page.Content.Any()
                ? null
                : page.Content.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        public virtual async Task<DeviceTemplateResponseModel> GetByIdAsync(Guid id)
        {
            var item = await _iDeviceTemplateRepository.FindAsync(id);
            return item != null ? item.AutoMap<DeviceTemplate, DeviceTemplateResponseModel>() : null;
        }
        
        /// <summary>
        /// Uses an unbounded page so every matching id in the application comes back, minus
        /// soft-deleted ones.
        /// </summary>
        public virtual async Task<IEnumerable<DeviceTemplateResponseModel>> GetAllByListIds(Guid applicationId, IEnumerable<Guid> ids)
        {
            var page = await GetPageAsync(applicationId,
                new DeviceTemplateQueryModel { PageSize = int.MaxValue, Ids = ids});
            return page.Content;
        }

        public virtual async Task<Pagination<DeviceTemplateResponseModel>> GetPageAsync(Guid applicationId,
            DeviceTemplateQueryModel queryModel)
        {
            var page = await _iDeviceTemplateRepository.GetPageAsync(applicationId, queryModel);
            return page.AutoMap<DeviceTemplate, DeviceTemplateResponseModel>();
        }

        public virtual async Task<DeviceTemplate> SaveAsync(Guid applicationId, DeviceTemplate entity, Guid actorId)
        {
            // Rejects a code already used by a different live template of the same application.
            if (!await IsCodeAvailable(applicationId, entity.Code, entity.Id))
                throw new ArgumentException(IDeviceTemplateService.MessageCodeExists);
            
            return await _iDeviceTemplateRepository.SaveAsync(applicationId, entity, actorId);
        }
        
        public virtual async Task<DeviceTemplate> DeleteAsync(Guid applicationId, Guid id)
        {
            // Returns null rather than throwing when the template is in use by a device or is not
            // found, unlike the repository's DeleteAsync.
            var deleted = await DeleteManyAsync(applicationId, new[] { id });
            return deleted == null || !deleted.Any() ? null : deleted?.FirstOrDefault(x => x.ErrorCode == "Success")?.AutoMap<CustomResponseDeleteModel,DeviceTemplate>();
        }

        public virtual async Task<IEnumerable<CustomResponseDeleteModel>> DeleteManyAsync(Guid applicationId,
    IEnumerable<Guid> ids)
        {
            var result = new List<CustomResponseDeleteModel>();
            // Duplicate ids are dropped before deletion; ids still used by devices are removed
            // from that set and reported as failed instead.
            var arrayIds = ids as Guid[] ?? ids.ToArray();
            var listDeletedIds = arrayIds.Distinct();
            var beingUsedByDevices = await ListBeingUsedByDevice(applicationId, arrayIds);
            if(beingUsedByDevices != null && beingUsedByDevices.Any())
            {
                listDeletedIds =  listDeletedIds.Except(beingUsedByDevices.Select(s => s.Id).ToList());
                foreach (var item in beingUsedByDevices)
                {
                    result.Add(new CustomResponseDeleteModel
                    {
                        Id = item.Id,
                        Name = item.Name,
                        ErrorCode = "Failed",
                        ErrorMessage = IDeviceTemplateService.MessageDeviceTemplateIsBeingUsed
                    });
                }
            }

            // The remaining id sequence is lazy and is enumerated inside the repository query. Ids
            // that match nothing get no result entry at all: for ids A, B and C, where A is used
            // by a device and C does not exist, the result is A Failed and B Success.
            var resultDeleteTemps = await _iDeviceTemplateRepository.DeleteManyAsync(applicationId, listDeletedIds);
            if (resultDeleteTemps.Any())
            {
                foreach(var item in resultDeleteTemps)
                {
                    result.Add(new CustomResponseDeleteModel
                    {
                        Id = item.Id,
                        Name = item.Name,
                        ErrorCode = "Success"
                    });
                }
            }
            return result;
        }

        #region protected methods

        /// <summary>
        /// True when no template has the code. A code that is taken is never available to a new
        /// entity with a null or empty id. For an existing entity it is available only if the match
        /// is the same template, so re-saving a template with its own code passes.
        /// </summary>
        protected virtual async Task<bool> IsCodeAvailable(Guid applicationId, string alias, Guid? id)
        {
            var entity = await FindByAliasAsync(applicationId, alias);
            if (entity == null) return true;
            if (id == null || id == Guid.Empty) return false;
            return entity.Id == id;
        }

        /// <summary>
        /// Returns null, not an empty list, when no device references any of the ids. Templates
        /// that are soft-deleted or belong to another application are not returned even if a device
        /// points at them.
        /// </summary>
        protected virtual async Task<IEnumerable<DeviceTemplateResponseModel>> ListBeingUsedByDevice(Guid applicationId, IEnumerable<Guid> tempIds)
        {
            var listDevices = await _iDeviceRepository.GetAllByListTemplateIdsAsync(applicationId, tempIds);
            if (listDevices.Any())
            {
                // Uses .Value, so it relies on every returned device having a TemplateId.
                var tempIdsBeingUsed = listDevices.Select(s => s.TemplateId.Value).ToArray();
                return await GetAllByListIds(applicationId,tempIdsBeingUsed);
            }
            return null;
        }

        #endregion
    }
}
