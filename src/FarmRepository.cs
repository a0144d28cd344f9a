/*
 * Stores, queries and deletes Farm rows in the Postgres context. FindAsync caches single farms
 * under a key of the farm id alone, so SaveAsync compares the found farm's application with its
 * argument and rejects a farm owned by another application. List, page and organization lookups
 * all build on BuildQuery, whose filters are combined with AND and whose application scope comes
 * from AppIds when that list is given. After each write the cache entry of every affected farm is
 * removed once the save has succeeded, so later FindAsync calls reload.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Musurana.DB;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Mussurana.Business
{
    public class FarmRepository : IFarmRepository
    {
        private const string CachePrefix = "Farm-";
        private readonly MussuranaPostgresDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;

        public FarmRepository(MussuranaPostgresDbContext dbContext, ICacheService cacheService, IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // FindSystemTimeZoneById throws when the TimeZoneId setting is missing or unknown, so
            // a bad setting makes construction fail.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZone);
        }

        #region Singular
        /// <summary>
        /// Get entity by Id.
        /// </summary>
        /// <param name="id">Farm unique identifier</param>
        public virtual async Task<Farm> FindAsync(Guid id)
        {
            // The key holds no application id, so one cached farm is returned for any application
            // that asks for that id.
            var cacheKey = BuildCacheKey(id);
            return await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                return await _dbContext.Farms
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);
            });
        }

        /// <summary>
        /// Get entity by Code.
        /// </summary>
        /// <param name="applicationId">Application unique identifier</param>
        /// <param name="code">Farm code</param>
        public virtual async Task<Farm> FindByCodeAsync(Guid applicationId, string code)
        {
            // Unlike FindAsync this lookup skips the cache and needs an exact code match within
            // one application; null comes back when nothing matches.
            return await _dbContext.Farms
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Code == code);
        }
        #endregion

        #region Multiple
        /// <summary>
        /// Get all Farm entities by organization id
        /// </summary>
        /// <param name="applicationId">Application unique identifier</param>
        /// <param name="orgId">Organization unique identifier</param>
        public virtual async Task<IEnumerable<Farm>> GetAllByOrganizationAsync(Guid applicationId, Guid orgId)
        {
            // The organization id is wrapped in a list of nullable Guids to fit OrganizationIds,
            // and ToList runs the query here so the result is already read.
            return (await GetAllAsync(applicationId, new FarmQueryModel { OrganizationIds = new List<Guid?>() { orgId } })).ToList();
        }
        /// <summary>
        /// Get Entities by query
        /// </summary>
        public virtual Task<IEnumerable<Farm>> GetAllAsync(Guid applicationId, FarmQueryModel queryModel)
        {
            // The query is returned unexecuted and runs only when the caller enumerates it.
            return Task.FromResult(BuildQuery(applicationId, queryModel).AsEnumerable());
        }

        /// <summary>
        /// Get Page Entities
        /// </summary>
        public virtual async Task<Pagination<Farm>> GetPageAsync(Guid applicationId, FarmQueryModel queryModel)
        {
            // Defaults are written back into the caller's model: both values null become page 1
            // with 20 rows.
            queryModel.PageSize = queryModel.PageSize ?? 20;
            queryModel.CurrentPage = queryModel.CurrentPage ?? 1;
            var query = BuildQuery(applicationId, queryModel);
            var sort = string.Empty;
            // An empty sort or exactly "-LastModifiedOnDate" orders by newest modification and
            // passes an empty sort on; any other value goes to GetPagedAsync as given, with no
            // ordering added here.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                sort = queryModel.Sort;
            }

            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);
        }
        #endregion

        #region Command
        /// <summary>
        /// Save entity
        /// </summary>
        /// <param name="applicationId">Application unique identifier</param>
        /// <param name="entity">Farm entity</param>
        /// <param name="actorId">Actor unique identifier</param>
        public virtual async Task<Farm> SaveAsync(Guid applicationId, Farm entity, Guid actorId)
        {
            if (entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }
            // The lookup is not scoped to the application, so a farm with this id in another
            // application is found here and then rejected below.
            var exist = await FindAsync(entity.Id);
            // Such a farm is reported as not found through ArgumentException, and the stored farm
            // is left unchanged.
            if (exist != null && exist.ApplicationId != applicationId)
            {
                throw new ArgumentException(IFarmService.MessageFarmNotFound);
            }
            if (exist == null)
            {
                // On insert the application id and both audit pairs are set here, replacing the
                // caller's values.
                entity.ApplicationId = applicationId;
                entity.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.CreatedByUserId = actorId;
                entity.LastModifiedByUserId = actorId;
                await _dbContext.Farms.AddAsync(entity);
            }
            else
            {
                // ApplicationId and the created date and user are not copied. Update attaches the
                // untracked instance from FindAsync and marks it as modified.
                exist.Code = entity.Code;
                exist.Name = entity.Name;
                exist.OrganizationId = entity.OrganizationId;
                exist.OrganizationName = entity.OrganizationName;
                exist.ProvinceId = entity.ProvinceId;
                exist.ProvinceName = entity.ProvinceName;
                exist.DistrictId = entity.DistrictId;
                exist.DistrictName = entity.DistrictName;
                exist.WardId = entity.WardId;
                exist.WardName = entity.WardName;
                exist.Description = entity.Description;
                exist.Order = entity.Order;
                exist.IsActive = entity.IsActive;
                exist.Address = entity.Address;
                exist.OwnerId = entity.OwnerId;
                exist.OwnerName = entity.OwnerName;
                exist.OwnerPhoneNumber = entity.OwnerPhoneNumber;
                exist.OwnerEmail = entity.OwnerEmail;
                exist.MetadataObj = entity.MetadataObj;
                exist.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                exist.LastModifiedByUserId = actorId;
                _dbContext.Farms.Update(exist);
            }
            await _dbContext.SaveChangesAsync();
            // The cache is cleared only after the save succeeds.
            InvalidCache(entity.Id);
            // Returns the updated stored instance, or, for a new farm, the caller's instance with
            // its id and audit fields filled in.
            return exist ?? entity;
        }
        /// <summary>
        /// Delete entity
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public virtual async Task<Farm> DeleteAsync(Guid applicationId, Guid id)
        {
            // This read is tracked, unlike FindAsync, so Remove deletes this same instance; the
            // application filter makes another application's farm count as not found.
            var exist =
                await _dbContext.Farms.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);

            if (exist == null)
            {
                throw new ArgumentException(IFarmService.MessageFarmNotFound);
            }
            _dbContext.Farms.Remove(exist);
            await _dbContext.SaveChangesAsync();
            InvalidCache(id);
            return exist;
        }

        /// <summary>
        /// Delete-many entities
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public virtual async Task<IEnumerable<Farm>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Ids that are absent or belong to another application are skipped; if none match,
            // nothing is removed and an empty list is returned.
            var exists = await _dbContext.Farms.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id))
                .ToListAsync();
            if (exists == null)
            {
                throw new ArgumentException(IFarmService.MessageFarmNotFound);
            }

            _dbContext.Farms.RemoveRange(exists);
            await _dbContext.SaveChangesAsync();
            // Each deleted farm's key is cleared with the same id-only key that FindAsync uses.
            foreach (var item in exists)
            {
                InvalidCache(item.Id);
            }
            return exists;
        }
        #endregion

        #region Helper Methods
        private IQueryable<Farm> BuildQuery(Guid applicationId, FarmQueryModel queryModel)
        {
            var query = _dbContext.Farms.AsNoTracking();
            // A null or empty list adds no filter, here and in the other list filters below, so it
            // does not match zero rows.
            if (queryModel.Ids != null && queryModel.Ids.Any())
            {
                query = query.Where(w => queryModel.Ids.Contains(w.Id));
            }
            // A non-empty AppIds replaces the applicationId argument, and rows from any listed
            // application are returned; otherwise the argument alone sets the scope.
            if (queryModel.AppIds != null && queryModel.AppIds.Any())
            {
                query = query.Where(w => queryModel.AppIds.Contains(w.ApplicationId));
            }
            else
            {
                query = query.Where(x => x.ApplicationId == applicationId);
            }
            if (!string.IsNullOrEmpty(queryModel.Code))
            {
                // Both sides are lowered, giving a case-insensitive substring match: the code "ab"
                // matches a stored "FARM-AB1".
                query = query.Where(w => w.Code.ToLower().Contains(queryModel.Code.ToLower()));
            }
            if (queryModel.Id.HasValue)
            {
                query = query.Where(w => w.Id == queryModel.Id.Value);
            }

            if (queryModel.IsActive.HasValue)
            {
                query = query.Where(w => w.IsActive == queryModel.IsActive.Value);
            }

            if (queryModel.OrganizationIds != null && queryModel.OrganizationIds.Any())
            {
                query = query.Where(w => queryModel.OrganizationIds.Contains(w.OrganizationId));
            }
            if (queryModel.ProvinceIds != null && queryModel.ProvinceIds.Any())
            {
                query = query.Where(w => queryModel.ProvinceIds.Contains(w.ProvinceId));
            }

            if (queryModel.DistrictIds != null && queryModel.DistrictIds.Any())
            {
                query = query.Where(w => queryModel.DistrictIds.Contains(w.DistrictId));
            }
            if (queryModel.WardIds != null && queryModel.WardIds.Any())
            {
                query = query.Where(w => queryModel.WardIds.Contains(w.WardId));
            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // Starting from False and adding one OR clause per term gives a match when any
                // term appears in Name, Description or Code; with the terms "rice" and "north", a
                // farm named "North Field" matches through the second term.
                var predWhere = PredicateBuilder.False<Farm>();
                foreach (var item in queryModel.ListTextSearch)
                {
                    predWhere = predWhere.Or(x =>
                        x.Name.ToLower().Contains(item.ToLower())
                        || x.Description.ToLower().Contains(item.ToLower())
                        || x.Code.ToLower().Contains(item.ToLower())
                    );
                }
                query = query.Where(predWhere);
            }

            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                var freeTextSearch = queryModel.FullTextSearch;
                // This condition is added with AND to the term list above, so when both are given
                // a row must meet both.
                query = query.Where(x =>
                    x.Name.ToLower().Contains(freeTextSearch.ToLower())
                    || x.Description.ToLower().Contains(freeTextSearch.ToLower())
                    || x.Code.ToLower().Contains(freeTextSearch.ToLower())
                );
            }

            return query;
        }

        private void InvalidCache(Guid id)
        {
            string cacheKey = BuildCacheKey(id);
            _cacheService.Remove(cacheKey);
        }

        private string BuildCacheKey(Guid id)
        {
            // Example: "Farm-" followed by the id in its default hyphenated form, with no
            // application id in the key.
            return CachePrefix + id.ToString();
        }

        #endregion
    }
}
