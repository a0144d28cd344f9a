/*
 * Stores and queries device records through an EF Core context, caching single-device reads per
 * id. Every list method goes through BuildQuery, which applies the filters of a DeviceQueryModel
 * to non-deleted devices; the paged methods then add a default ordering before calling the paging
 * extensions. SaveAsync, DeleteAsync and DeleteManyAsync each save changes first and then drop the
 * affected ids from the cache, so the next FindAsync reloads from the database. Timestamps come
 * from a converter built from the configured time zone.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Musurana.DB;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Common.Extensions;

namespace GALREVAN.Mussurana.Business
{
    public class DeviceRepository : IDeviceRepository
    {
        /// <summary>
        /// BuildCacheKey appends the id to this prefix, giving each device its own entry, which
        /// FindAsync and InvalidCache share.
        /// </summary>
        private const string CachePrefix = "Device-";
        private readonly MussuranaPostgresDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;

        public DeviceRepository(
            MussuranaPostgresDbContext dbContext,
            ICacheService cacheService,
            IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // FindSystemTimeZoneById throws when the TimeZoneId setting is missing or names no
            // known zone, so the repository cannot be constructed without a valid value.
            var appTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(appTimeZoneInfo);
        }

        /// <summary>
        /// Returns the non-deleted device with this id, or null, with the database query passed as
        /// the factory for the cache entry. The result is untracked, which is why SaveAsync
        /// attaches it with Update.
        /// </summary>
        public virtual async Task<Device> FindAsync(Guid id)
        {
            var cacheKey = BuildCacheKey(id);

            return await _cacheService.GetOrCreate(cacheKey, async () =>
             {
                 return await _dbContext.Devices
                     .AsNoTracking()
                     .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
             });
        }

        public virtual async Task<IEnumerable<Device>> GetAllAsync(Guid applicationId, DeviceQueryModel queryModel)
        {
            return BuildQuery(applicationId, queryModel).ToList();
        }

        public virtual async Task<Pagination<Device>> GetPageAsync(Guid applicationId, DeviceQueryModel queryModel)
        {
            // The defaults are written back into the caller's model, so an unset model leaves this
            // call with page size 20 and page 1.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);

            var sort = "";
            // An empty sort or "-LastModifiedOnDate" gets a newest-first ordering here and an
            // empty sort string for the paging extension; any other value is passed through
            // unchanged.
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

        public virtual async Task<Pagination<Guid>> GetAllDeviceIdsAsync(Guid applicationId, DeviceQueryModel queryModel)
        {
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);

            var sort = string.Empty;
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                // Unlike GetPageAsync, this method runs a custom sort through
                // QueryUtils.FormatSortInput before the id paging extension uses it.
                sort = QueryUtils.FormatSortInput(queryModel.Sort);
            }

            return await query.GetIdsPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);
        }

        public virtual async Task<IEnumerable<Device>> GetAllByListTemplateIdsAsync(Guid applicationId, IEnumerable<Guid> tempIds)
        {
            // A PageSize of int.MaxValue puts every match on page 1. If tempIds is null or empty,
            // BuildQuery skips the template filter and every device of the application is
            // returned.
            var queryModel = new DeviceQueryModel
            {
                PageSize = int.MaxValue,
                TemplateIds = tempIds
            };
            return (await GetPageAsync(applicationId, queryModel)).Content;
        }

        public virtual async Task<IEnumerable<Device>> GetAllByListSiteIdsAsync(Guid applicationId, IEnumerable<Guid> siteIds)
        {
            // Uses the same single-page pattern with site ids; a null or empty list returns every
            // device of the application.
            var queryModel = new DeviceQueryModel
            {
                PageSize = int.MaxValue,
                SiteIds = siteIds
            };
            return (await GetPageAsync(applicationId, queryModel)).Content;
        }

        public virtual async Task<Device> SaveAsync(Guid applicationId, Device entity, Guid actorId)
        {
            // An empty id is replaced here, so the lookup below misses and the record takes the
            // insert path.
            if (entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }

            var exist = await FindAsync(entity.Id);

            // A device owned by another application is reported as not found and is not
            // overwritten.
            if (exist != null && exist.ApplicationId != applicationId)
            {
                throw new ArgumentException(IDeviceService.MessageDeviceNotFound);
            }

            // An insert stamps the application, the creation and modification times and the actor.
            // An update copies only the listed fields onto the loaded record and leaves
            // ApplicationId, the creation stamps and IsDeleted as stored.
            if (exist == null)
            {
                entity.ApplicationId = applicationId;
                entity.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();

                entity.CreatedByUserId = actorId;
                entity.LastModifiedByUserId = actorId;

                await _dbContext.Devices.AddAsync(entity);
            }
            else
            {
                exist.Code = entity.Code;
                exist.Name = entity.Name;
                exist.ImageUrl = entity.ImageUrl;
                exist.Serial = entity.Serial;

                exist.TemplateId = entity.TemplateId;
                exist.TemplateName = entity.TemplateName;
                exist.SiteId = entity.SiteId;
                exist.SiteName = entity.SiteName;
                exist.DateOfUse = entity.DateOfUse;

                exist.ThresholdConfigObjs = entity.ThresholdConfigObjs;

                exist.Description = entity.Description;
                exist.Order = entity.Order;
                exist.IsActive = entity.IsActive;

                exist.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                exist.LastModifiedByUserId = actorId;

                _dbContext.Devices.Update(exist);
            }

            await _dbContext.SaveChangesAsync();
            InvalidCache(entity.Id);
            // Returns the loaded record after an update, or the caller's entity, now carrying its
            // id and audit fields, after an insert.
            return exist ?? entity;
        }

        public virtual async Task<Device> DeleteAsync(Guid applicationId, Guid id)
        {
            // This lookup is tracked and ignores IsDeleted, so deleting a device that is already
            // deleted succeeds again, while an id from another application throws.
            var exist = await _dbContext.Devices.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
            if (exist == null)
            {
                throw new ArgumentException(IDeviceService.MessageDeviceNotFound);
            }

            // The delete is soft: the row remains, but FindAsync and BuildQuery exclude it from
            // then on.
            exist.IsDeleted = true;
            _dbContext.Devices.Update(exist);

            await _dbContext.SaveChangesAsync();
            InvalidCache(id);
            return exist;
        }

        public virtual async Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Ids not found in this application are skipped, and only the ids actually marked are
            // returned. For example, a request for three ids of which two exist returns those two.
            var exists = await _dbContext.Devices.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
            if (exists == null)
            {
                throw new ArgumentException(IDeviceService.MessageDeviceNotFound);
            }

            foreach (var item in exists)
            {
                item.IsDeleted = true;
            }

            _dbContext.Devices.UpdateRange(exists);

            await _dbContext.SaveChangesAsync();

            foreach (var item in exists)
            {
                InvalidCache(item.Id);
            }

            return exists.Select(x => x.Id);
        }

        #region Private

        /// <summary>
        /// Each filter that is supplied narrows the query with AND, so the single and list forms of
        /// template and site can both apply. Text filters compare lower-cased values, so "ab"
        /// matches a Code of "XABY".
        /// </summary>
        private IQueryable<Device> BuildQuery(Guid applicationId, DeviceQueryModel queryModel)
        {
            IQueryable<Device> query = _dbContext.Devices.AsNoTracking().Where(x => !x.IsDeleted);

            if (queryModel.TemplateId.HasValue)
            {
                query = query.Where(w => w.TemplateId == queryModel.TemplateId.Value);
            }

            if (queryModel.TemplateIds != null && queryModel.TemplateIds.Any())
            {
                query = query.Where(w => w.TemplateId != null && queryModel.TemplateIds.Contains(w.TemplateId.Value));
            }

            if (queryModel.SiteId.HasValue)
            {
                query = query.Where(w => w.SiteId == queryModel.SiteId.Value);
            }

            if (queryModel.SiteIds != null && queryModel.SiteIds.Any())
            {
                query = query.Where(w => w.SiteId != null && queryModel.SiteIds.Contains(w.SiteId.Value));
            }

            // Xử lý AppId
            if (queryModel.AppIds != null && queryModel.AppIds.Any())
            {
                // A non-empty AppIds list replaces the applicationId argument as the ownership
                // filter.
                query = query.Where(w => queryModel.AppIds.Contains(w.ApplicationId));
            }
            else
            {
                query = query.Where(x => x.ApplicationId == applicationId);
            }

            if (!string.IsNullOrEmpty(queryModel.Code))
            {
                query = query.Where(w => w.Code.ToLower().Contains(queryModel.Code.ToLower()));
            }

            if (!string.IsNullOrEmpty(queryModel.Serial))
            {
                query = query.Where(w => w.Serial.ToLower().Contains(queryModel.Serial.ToLower()));
            }

            if (queryModel.Id != null)
            {
                query = query.Where(w => w.Id == queryModel.Id.Value);
            }

            if (queryModel.IsActive.HasValue)
            {
                query = query.Where(w => w.IsActive == queryModel.IsActive.Value);
            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // The predicate starts as always-false, and each term is ORed in, so a device
                // matches when any term occurs in its Name, Description, Code or Serial. With the
                // terms "ab" and "cd", a device named "Abc" matches.
                Expression<Func<Device, bool>> predicate = PredicateBuilder.False<Device>();
                foreach (var searchTerm in queryModel.ListTextSearch)
                {
                    predicate = predicate.Or(x => x.Name.ToLower().Contains(searchTerm.ToLower())
                                                || x.Description.ToLower().Contains(searchTerm.ToLower())
                                                || x.Code.ToLower().Contains(searchTerm.ToLower())
                                                || x.Serial.ToLower().Contains(searchTerm.ToLower())
                                            );
                }
                query = query.Where(predicate);
            }

            // FullTextSearch is ANDed with any ListTextSearch result, so when both are given a
            // device must satisfy both.
            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                var searchTerm = queryModel.FullTextSearch;
                query = query.Where(x => x.Name.ToLower().Contains(searchTerm.ToLower())
                                                || x.Description.ToLower().Contains(searchTerm.ToLower())
                                                || x.Code.ToLower().Contains(searchTerm.ToLower())
                                                || x.Serial.ToLower().Contains(searchTerm.ToLower()));
            }

            return query;
        }

        #endregion

        #region Cache        

        /// <summary>
        /// Runs only after a save has succeeded, so a failed SaveChangesAsync leaves the cached
        /// device in place.
        /// </summary>
        private void InvalidCache(Guid id)
        {
            var cacheKey = BuildCacheKey(id);
            _cacheService.Remove(cacheKey);
        }

        private static string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }

        #endregion
    }
}
