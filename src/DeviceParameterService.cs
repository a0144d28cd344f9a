/*
 * Enforces a per-application uniqueness rule on device parameter codes before handing records to
 * the repository. On save, it looks up the code through a paged, substring-filtered search and
 * then keeps only an exact case-insensitive match. Reads and deletes pass straight through to the
 * repository.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Mussurana.Business
{
    public class DeviceParameterService : IDeviceParameterService
    {
        private readonly IDeviceParameterRepository _iDeviceParameterRepository;
        public DeviceParameterService(IDeviceParameterRepository iDeviceParameterRepository)
        {
            _iDeviceParameterRepository = iDeviceParameterRepository;
        }

        /// <summary>
        /// The Code filter matches substrings, so searching "temp" can also return "temp_max". The
        /// final FirstOrDefault keeps only a code equal to the argument, ignoring case, or returns
        /// null.
        /// </summary>
        public virtual async Task<DeviceParameter> FindByAliasAsync(Guid applicationId, string code)
        {
            var parameterSearch = await GetPageAsync(applicationId, new DeviceParameterQueryModel()
            {
                PageSize = int.MaxValue,
                Code = code
            });
            if (!parameterSearch.Content.Any())
            {
                return null;
            }
            return parameterSearch.Content.FirstOrDefault(x=>x.Code.Equals(code,StringComparison.OrdinalIgnoreCase));  
        }
        public virtual async Task<DeviceParameter> GetByIdAsync(Guid applicationId, Guid id)
        {
            return await _iDeviceParameterRepository.FindAsync(applicationId, id);
        }

        public virtual async Task<Pagination<DeviceParameter>> GetPageAsync(Guid applicationId, DeviceParameterQueryModel queryModel)
        {
           return await _iDeviceParameterRepository.GetPageAsync(applicationId, queryModel);
        }

        public virtual async Task<DeviceParameter> SaveAsync(Guid applicationId, DeviceParameter entity, Guid actorId)
        {
            // A code held by another record in the same application makes the save fail with
            // ArgumentException before anything is written.
            if(!await IsCodeAvailable(applicationId,entity.Code,entity.Id))
            {
                throw new ArgumentException(IDeviceParameterService.MessageCodeExists);
            }
            return await _iDeviceParameterRepository.SaveAsync(applicationId, entity, actorId);
        }
        public virtual async Task<DeviceParameter> DeleteAsync(Guid applicationId, Guid id)
        {
            return await _iDeviceParameterRepository.DeleteAsync(applicationId, id);
        }
        public virtual async Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return await _iDeviceParameterRepository.DeleteManyAsync(applicationId, ids);
        }
        /// <summary>
        /// Returns true when no record uses the code. Otherwise it returns true only when the
        /// holder of the code is the record being saved.
        /// </summary>
        private async Task<bool> IsCodeAvailable(Guid applicationId, string alias, Guid? id)
        {
            var exist = await FindByAliasAsync(applicationId, alias);
            // A new record with an empty id whose code already exists gets false. An update
            // keeping its own code gets true, because the found id equals its id.
            if (exist == null)
            {
                return true;
            }
            //Trường hợp mà update
            return (!id.HasValue || id ==Guid.Empty) ? false:  exist.Id == id.Value;
        }
    }
}
