using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Musurana.Models.Common;

namespace GALREVAN.Mussurana.Business
{
    /// <summary>
    /// Storage contract for device templates. Unlike the other repositories, DeleteManyAsync
    /// returns the deleted entities rather than their ids.
    /// </summary>
    public interface IDeviceTemplateRepository
    {
        /// <summary>
        /// Find
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<DeviceTemplate> FindAsync(Guid id);

        /// <summary>
        /// Get page
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<DeviceTemplate>> GetPageAsync(Guid applicationId, DeviceTemplateQueryModel queryModel);

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<DeviceTemplate> SaveAsync(Guid applicationId, DeviceTemplate entity, Guid actorId);

        /// <summary>
        /// Delete one entity
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<DeviceTemplate> DeleteAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Delete multiple entity
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        Task<IEnumerable<DeviceTemplate>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }

    /// <summary>
    /// Business contract for device templates.
    /// </summary>
    public interface IDeviceTemplateService
    {
        /// <summary>
        /// MessageDeviceTemplateIsBeingUsed is the key for a template that devices still refer to.
        /// </summary>
        public const string MessageDeviceTemplateNotFound = "DeviceTemplateNotFound";
        public const string MessageDeviceTemplateIsBeingUsed = "DeviceTemplateIsBeingUsed";
        public const string MessageCodeExists = "CodeExists";

        /// <summary>
        /// Get by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<DeviceTemplateResponseModel> GetByIdAsync(Guid id);

        /// <summary>
        /// Get page
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<DeviceTemplateResponseModel>> GetPageAsync(Guid applicationId, DeviceTemplateQueryModel queryModel);

        /// <summary>
        /// Returns the templates for the given ids, scoped by application id.
        /// </summary>
        Task<IEnumerable<DeviceTemplateResponseModel>> GetAllByListIds(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<DeviceTemplate> SaveAsync(Guid applicationId, DeviceTemplate entity, Guid actorId);

        /// <summary>
        /// Delete one entity
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<DeviceTemplate> DeleteAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Delete multiple entity
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        Task<IEnumerable<CustomResponseDeleteModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
