/*
 * Declares the site service contract. Reads return SiteResponseModel views, while saving and
 * single deletion return the Site entity, and bulk deletion returns delete summaries. It also
 * offers parameter listings grouped by site, driven by a device query.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using GALREVAN.Musurana.Models.Common;

namespace GALREVAN.Mussurana.Business
{
    public interface ISiteService
    {
        public const string MessageSiteNotFound = "SiteNotFound";
        public const string MessageSiteIsBeingUsed = "SiteIsBeingUsed";
        /// <summary>
        /// Holds the same string as IFarmService.MessageCodeExists, so both services report this
        /// case with an equal value.
        /// </summary>
        public const string MessageCodeExists = "CodeExists";

        /// <summary>
        /// Unlike IFarmService.GetByIdAsync, this lookup also takes an application id.
        /// </summary>
        Task<SiteResponseModel?> GetByIdAsync(Guid applicationId, Guid id);
        Task<Pagination<SiteResponseModel>> GetPageAsync(Guid applicationId, SiteQueryModel queryModel);
        /// <summary>
        /// Filters with a DeviceQueryModel, not a SiteQueryModel.
        /// </summary>
        Task<IEnumerable<ParameterBySiteModel>> GetAllParameterAsync(Guid applicationId, DeviceQueryModel queryModel);
        Task<IEnumerable<SiteResponseModel>> GetAllByFarmAsync(Guid applicationId, Guid farmId);
        Task<Site?> SaveAsync(Guid applicationId, Site entity, Guid actorId);
        Task<Site?> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<CustomResponseDeleteModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
