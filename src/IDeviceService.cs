using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Mussurana.Business
{
    /// <summary>
    /// Storage contract for devices. FindAsync takes only an id, while the other members are scoped
    /// by application id.
    /// </summary>
    public interface IDeviceRepository
    {
        /// <summary>
        /// Find
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<Device> FindAsync(Guid id);

        /// <summary>
        /// Get all
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<IEnumerable<Device>> GetAllAsync(Guid applicationId, DeviceQueryModel queryModel);

        /// <summary>
        /// Get page
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<Device>> GetPageAsync(Guid applicationId, DeviceQueryModel queryModel);

        /// <summary>
        /// Get all device ids
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<Guid>> GetAllDeviceIdsAsync(Guid applicationId, DeviceQueryModel queryModel);

        /// <summary>
        /// Get all by list template ids
        /// </summary>
        /// <param name="tempIds"></param>
        /// <returns></returns>
        Task<IEnumerable<Device>> GetAllByListTemplateIdsAsync(Guid applicationId, IEnumerable<Guid> tempIds);

        /// <summary>
        /// Get all by list site ids
        /// </summary>
        /// <param name="siteIds"></param>
        /// <returns></returns>
        Task<IEnumerable<Device>> GetAllByListSiteIdsAsync(Guid applicationId, IEnumerable<Guid> siteIds);

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<Device> SaveAsync(Guid applicationId, Device entity, Guid actorId);

        /// <summary>
        /// Delete one entity
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<Device> DeleteAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Delete multiple entity
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }

    /// <summary>
    /// Business contract for devices. Reads return response models, while writes return the stored
    /// entity.
    /// </summary>
    public interface IDeviceService
    {
        /// <summary>
        /// These are message keys returned as codes. MessageCodeExists holds the same value as the
        /// keys in the other services.
        /// </summary>
        public const string MessageDeviceNotFound = "DeviceNotFound";
        public const string MessageCodeExists = "CodeExists";
        public const string MessageSerialExists = "SerialExists";

        /// <summary>
        /// Get by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<DeviceResponseModel> GetByIdAsync(Guid id);

        /// <summary>
        /// Get page
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<DeviceResponseModel>> GetPageAsync(Guid applicationId, DeviceQueryModel queryModel);

        /// <summary>
        /// Get all by template id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="tempId"></param>
        /// <returns></returns>
        Task<IEnumerable<DeviceResponseModel>> GetAllByTemplateAsync(Guid applicationId, Guid tempId);

        /// <summary>
        /// Get by serial
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="serial"></param>
        /// <returns></returns>
        Task<DeviceResponseModel> GetBySerialAsync(Guid applicationId, string serial);

        /// <summary>
        /// Get all by site id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="siteId"></param>
        /// <returns></returns>
        Task<IEnumerable<DeviceResponseModel>> GetAllBySiteAsync(Guid applicationId, Guid siteId);

        /// <summary>
        /// Get all by farm id
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="farmId"></param>
        /// <returns></returns>
        Task<IEnumerable<DeviceResponseModel>> GetAllByFarmAsync(Guid applicationId, Guid farmId);

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<Device> SaveAsync(Guid applicationId, Device entity, Guid actorId);

        /// <summary>
        /// Patch device config
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="configModel"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<Device> PatchDeviceConfigAsync(Guid applicationId, DeviceConfigBaseModel configModel, Guid actorId);

        /// <summary>
        /// Delete one entity
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<Device> DeleteAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Delete multiple entity
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
