using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Mussurana.Business
{
    /// <summary>
    /// Storage contract for events. It has no delete or find-by-id members; events are only read
    /// and saved.
    /// </summary>
    public interface IEventRepository
    {
        /// <summary>
        /// Get page
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<Pagination<Event>> GetPageAsync(Guid applicationId, EventQueryModel queryModel);


        /// <summary>
        /// Get all
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<IEnumerable<Event>> GetAllAsync(Guid applicationId, EventQueryModel queryModel);

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<Event> SaveAsync(Guid applicationId, Event entity, Guid actorId);
    }

    /// <summary>
    /// Business contract for events, returning response models for reads and the stored entity for
    /// saves.
    /// </summary>
    public interface IEventService
    {
        /// <summary>
        /// Get all
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="queryModel"></param>
        /// <returns></returns>
        Task<IEnumerable<EventResponseModel>> GetAllAsync(Guid applicationId, EventQueryModel queryModel);

        /// <summary>
        /// Get page
        /// </summary>
        /// <param name="queryModel"></param>
        /// <returns></returns>        
        Task<Pagination<EventResponseModel>> GetPageAsync(Guid applicationId, EventQueryModel queryModel);

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="actorId"></param>
        /// <returns></returns>
        Task<Event> SaveAsync(Guid applicationId, Event entity, Guid actorId);
    }
}
