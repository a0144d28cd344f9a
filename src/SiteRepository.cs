/*
 * Reads and writes Site rows through the PostgreSQL context, scoped to an application id, and
 * caches single-site lookups. BuildQuery is the shared filter for listing and paging, and it
 * always excludes soft-deleted rows. GetAllByFarmAsync and GetAllByListFarmIdsAsync go through
 * GetPageAsync with a page size of int.MaxValue. FindAsync fills the cache under a key built from
 * the site id, and SaveAsync, DeleteAsync and DeleteManyAsync remove that key after committing, so
 * a later FindAsync reloads from the database. Dates written by SaveAsync pass through a converter
 * built from the configured TimeZoneId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using GALREVAN.Musurana.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Mussurana.Business
{
    public class SiteRepository : ISiteRepository
    {
        private readonly MussuranaPostgresDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;
        private const string CachePrefix = "Sites-";

        public SiteRepository(
            MussuranaPostgresDbContext dbContext,
            ICacheService cacheService,
            IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // FindSystemTimeZoneById throws if the TimeZoneId setting is missing or names an
            // unknown zone, so construction fails before any conversion is attempted.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZone);
        }

        public virtual async Task<IEnumerable<Site>> GetAllAsync(Guid applicationId, SiteQueryModel queryModel)
        {
            // Unordered and unpaged: all matching rows are loaded at once.
            return BuildQuery(applicationId, queryModel).ToList();
        }

        public virtual async Task<Site> FindAsync(Guid id)
        {
            string cacheKey = BuildCacheKey(id);
            // A hit returns the cached site without a query; on a miss the lambda loads it
            // untracked, so an entity from here is not tracked by the context.
            return await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                // A soft-deleted site comes back as null; no application id is checked here, so
                // SaveAsync checks it itself.
                return await _dbContext.Sites.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
            });
        }

        public virtual async Task<Pagination<Site>> GetPageAsync(Guid applicationId, SiteQueryModel queryModel)
        {
            // Defaults are written back into the caller's query model: page size 20 and page 1
            // when unset.
            queryModel.PageSize = queryModel.PageSize ?? 20;
            queryModel.CurrentPage = queryModel.CurrentPage ?? 1;
            IQueryable<Site> query = BuildQuery(applicationId, queryModel);
            string orderValue = string.Empty;
            // No sort, or the default "-LastModifiedOnDate", orders by most recent change here and
            // passes an empty sort string; any other value is handed to GetPagedAsync unapplied.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                orderValue = queryModel.Sort;
            }
            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, orderValue);
        }

        public virtual async Task<IEnumerable<Site>> GetAllByListFarmIdsAsync(Guid applicationId, IEnumerable<Guid> farmIds)
        {
            // With int.MaxValue as page size and CurrentPage defaulted to 1, the single page holds
            // every match; a null or empty farmIds adds no farm filter, so every site of the
            // application comes back.
            var queryModel = new SiteQueryModel
            {
                PageSize = int.MaxValue,
                FarmIds = farmIds
            };
            var data = await GetPageAsync(applicationId, queryModel);
            return data.Content;
        }

        public virtual async Task<IEnumerable<Site>> GetAllByFarmAsync(Guid applicationId, Guid farmId)
        {
            return await GetAllByListFarmIdsAsync(applicationId, new List<Guid> { farmId });
        }

        public virtual async Task<Site> SaveAsync(Guid applicationId, Site entity, Guid actorId)
        {
            // An empty id marks a new site: a fresh id is assigned, FindAsync then finds nothing,
            // and the insert branch runs.
            if (entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }
            var exist = await FindAsync(entity.Id);
            // A site with this id that belongs to another application is reported as not found
            // rather than overwritten.
            if (exist != null && exist.ApplicationId != applicationId)
            {
                throw new ArgumentException(ISiteService.MessageSiteNotFound);
            }
            if (exist == null)
            {
                if (entity.ActiveTime.HasValue)
                {
                    entity.ActiveTime = _dateTimeConverter.ConvertToUtc(entity.ActiveTime.Value);
                }
                // Application and creator fields are set only on insert; the update branch leaves
                // ApplicationId, CreatedOnDate and CreatedByUserId as stored.
                entity.ApplicationId = applicationId;
                entity.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.CreatedByUserId = actorId;
                entity.LastModifiedByUserId = actorId;
                await _dbContext.Sites.AddAsync(entity);
            }
            else
            {
                // Each editable field is copied from the input, so a null field in the input
                // overwrites the stored value, and ActiveTime becomes null when the input has
                // none.
                exist.Code = entity.Code;
                exist.Name = entity.Name;
                exist.ImageUrl = entity.ImageUrl;
                exist.Symbol = entity.Symbol;
                exist.ActiveTime = entity.ActiveTime.HasValue ? _dateTimeConverter.ConvertToUtc(entity.ActiveTime.Value) : null;
                exist.Address = entity.Address;
                exist.Latitude = entity.Latitude;
                exist.Longitude = entity.Longitude;
                exist.Description = entity.Description;
                exist.Order = entity.Order;
                exist.IsActive = entity.IsActive;
                exist.FarmId = entity.FarmId;
                exist.FarmName = entity.FarmName;
                exist.DeviceObjIds = entity.DeviceObjIds;
                exist.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                exist.LastModifiedByUserId = actorId;
                // exist came from FindAsync untracked or from the cache, so Update attaches it and
                // marks every column as modified.
                _dbContext.Sites.Update(exist);
            }
            await _dbContext.SaveChangesAsync();
            // The cache entry is dropped only after the commit succeeds; if SaveChangesAsync
            // throws, this line is not reached.
            InvalidCache(entity.Id);
            // Returns the updated stored instance, or the inserted input.
            return exist ?? entity;
        }

        public virtual async Task<Site> DeleteAsync(Guid applicationId, Guid id)
        {
            // Loaded with tracking so the flag change below is saved; an unknown id, a site of
            // another application or an already deleted site throws.
            var exist = await _dbContext.Sites.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id && !x.IsDeleted);
            if (exist == null)
            {
                throw new ArgumentException(ISiteService.MessageSiteNotFound);
            }
            // Soft delete: the row stays, and every query in this class filters it out by
            // IsDeleted.
            exist.IsDeleted = true;
            _dbContext.Sites.Update(exist);
            await _dbContext.SaveChangesAsync();
            InvalidCache(id);
            return exist;
        }

        public virtual async Task<IEnumerable<Site>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Ids that are unknown, already deleted or from another application are skipped
            // silently. The result holds only the sites actually flagged, and an empty id list
            // yields an empty list.
            var exists = await _dbContext.Sites.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id) && !x.IsDeleted).ToListAsync();
            if (exists == null)
            {
                throw new ArgumentException(ISiteService.MessageSiteNotFound);
            }
            foreach (var item in exists)
            {
                item.IsDeleted = true;
            }
            _dbContext.Sites.UpdateRange(exists);
            await _dbContext.SaveChangesAsync();
            foreach (var item in exists)
            {
                InvalidCache(item.Id);
            }
            return exists;
        }

        private IQueryable<Site> BuildQuery(Guid applicationId, SiteQueryModel queryModel)
        {
            // Every filter below is ANDed onto this untracked, not-deleted base.
            IQueryable<Site> query = _dbContext.Sites.AsNoTracking().Where(x => !x.IsDeleted);
            if (queryModel.Ids != null && queryModel.Ids.Any())
            {
                query = query.Where(w => queryModel.Ids.Contains(w.Id));
            }
            // A non-empty AppIds list replaces the applicationId scope, so the query can span
            // several applications.
            if (queryModel.AppIds != null && queryModel.AppIds.Any())
            {
                query = query.Where(w => queryModel.AppIds.Contains(w.ApplicationId));
            }
            else
            {
                query = query.Where(x => x.ApplicationId == applicationId);
            }
            // Code matches as a case-insensitive substring, using ToLower on both sides.
            if (!string.IsNullOrEmpty(queryModel.Code))
            {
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

            // When FarmId and FarmIds are both given, both apply, so a site must match the single
            // id and also be in the list.
            if (queryModel.FarmId.HasValue)
            {
                query = query.Where(w => w.FarmId != null && w.FarmId == queryModel.FarmId.Value);
            }
            if (queryModel.FarmIds != null && queryModel.FarmIds.Any())
            {
                query = query.Where(w => w.FarmId.HasValue && queryModel.FarmIds.Contains(w.FarmId.Value));
            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // Starting from a false predicate and ORing one clause per term keeps a site when
                // any term occurs in any of the five fields. For example, the terms "north" and
                // "pump" keep a site named "North Field" and one whose address holds "Pump Road".
                var predicate = PredicateBuilder.False<Site>();
                foreach (string text in queryModel.ListTextSearch)
                {
                    predicate = predicate.Or(x => x.Name.ToLower().Contains(text.ToLower())
                        || x.Description.ToLower().Contains(text.ToLower())
                        || x.Code.ToLower().Contains(text.ToLower())
                        || x.Symbol.ToLower().Contains(text.ToLower())
                        || x.Address.ToLower().Contains(text.ToLower()));
                }
                query = query.Where(predicate);
            }
            // FullTextSearch is ANDed with the term list above, so a site must match both when
            // both are set.
            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                var searchText = queryModel.FullTextSearch;
                query = query.Where(x => x.Name.ToLower().Contains(searchText.ToLower())
                    || x.Description.ToLower().Contains(searchText.ToLower())
                    || x.Code.ToLower().Contains(searchText.ToLower())
                    || x.Symbol.ToLower().Contains(searchText.ToLower())
                    || x.Address.ToLower().Contains(searchText.ToLower()));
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
            // Guid.ToString gives the hyphenated 36-character form, so the key is "Sites-"
            // followed by that text.
            return CachePrefix + id.ToString();
        }
    }
}
