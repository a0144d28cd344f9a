using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Mussurana.Business
{
    /// <summary>
    /// Storage contract for device parameters. Every call except the id-only ones is scoped by
    /// application id.
    /// </summary>
    public interface IDeviceParameterRepository
    {
        /// <summary>
        /// Find
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<DeviceParameter> FindAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Get all
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<IEnumerable<DeviceParameter>> GetAllAsync(Guid applicationId, DeviceParameterQueryModel queryModel);

        /// <summary>
        /// Get page
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<DeviceParameter>> GetPageAsync(Guid applicationId, DeviceParameterQueryModel queryModel);

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<DeviceParameter> SaveAsync(Guid applicationId, DeviceParameter entity, Guid actorId);

        /// <summary>
        /// Delete one entity
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<DeviceParameter> DeleteAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Delete multiple entity
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }

    /// <summary>
    /// Business contract for device parameters, placed above the repository.
    /// </summary>
    public interface IDeviceParameterService
    {
        /// <summary>
        /// These are message keys returned as codes, not display text, so callers may match on the
        /// exact strings.
        /// </summary>
        public const string MessageDeviceParameterNotFound = "DeviceParameterNotFound";
        public const string MessageCodeExists = "CodeExists";

        /// <summary>
        /// Get by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<DeviceParameter> GetByIdAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Get page
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<DeviceParameter>> GetPageAsync(Guid applicationId, DeviceParameterQueryModel queryModel);

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<DeviceParameter> SaveAsync(Guid applicationId, DeviceParameter entity, Guid actorId);

        /// <summary>
        /// Delete one entity
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<DeviceParameter> DeleteAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Delete multiple entity
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
