/*
 * Declares the asynchronous data-access contract for Farm entities: single lookups by id or code,
 * paged and unpaged queries, saving and deleting; every method except FindAsync also takes an
 * application id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;

namespace GALREVAN.Mussurana.Business
{
    public interface IFarmRepository
    {
        Task<Farm?> FindAsync(Guid id);
        /// <summary>
        /// The code argument is nullable, and a miss yields null.
        /// </summary>
        Task<Farm?> FindByCodeAsync(Guid applicationId, string? code);
        Task<Pagination<Farm>> GetPageAsync(Guid applicationId, FarmQueryModel queryModel);
        Task<IEnumerable<Farm>> GetAllAsync(Guid applicationId, FarmQueryModel queryModel);
        Task<IEnumerable<Farm>> GetAllByOrganizationAsync(Guid applicationId, Guid orgId);
        Task<Farm?> SaveAsync(Guid applicationId, Farm entity, Guid actorId);
        Task<Farm?> DeleteAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Returns the Farm entities themselves, unlike the service layer's delete summaries.
        /// </summary>
        Task<IEnumerable<Farm>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
