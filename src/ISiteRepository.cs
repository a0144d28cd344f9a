/*
 * Declares the asynchronous data-access contract for Site entities, covering lookup by id, queried
 * and paged lists, lists by one farm or many, saving and deleting. Every method except FindAsync
 * takes an application id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;

namespace GALREVAN.Mussurana.Business
{
    public interface ISiteRepository
    {
        Task<Site?> FindAsync(Guid id);
        Task<IEnumerable<Site>> GetAllAsync(Guid applicationId, SiteQueryModel queryModel);
        Task<Pagination<Site>> GetPageAsync(Guid applicationId, SiteQueryModel queryModel);
        Task<IEnumerable<Site>> GetAllByFarmAsync(Guid applicationId, Guid farmId);
        /// <summary>
        /// Batch form of GetAllByFarmAsync that takes a collection of farm ids in one call.
        /// </summary>
        Task<IEnumerable<Site>> GetAllByListFarmIdsAsync(Guid applicationId, IEnumerable<Guid> farmIds);
        Task<Site?> SaveAsync(Guid applicationId, Site entity, Guid actorId);
        Task<Site?> DeleteAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Returns the deleted entities.
        /// </summary>
        Task<IEnumerable<Site>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
