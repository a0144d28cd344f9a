/*
 * Stores and reads Event rows scoped by application in the Postgres context, with single lookups
 * cached under a key built from the application id and the event id. FindAsync serves reads
 * through the cache service, while GetAllAsync and GetPageAsync both start from BuildQuery's
 * application and site filter. SaveAsync picks insert or update by calling FindAsync, writes the
 * change, then removes the cache entry so the next FindAsync reloads from the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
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
    public class EventRepository : IEventRepository
    {
        private const string CachePrefix = "Event-";
        private readonly MussuranaPostgresDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;

        public EventRepository(MussuranaPostgresDbContext dbContext, ICacheService cacheService, IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // The zone id comes from the TimeZoneId setting; FindSystemTimeZoneById throws when
            // that id is missing or unknown, so construction fails on bad configuration instead of
            // at the first save.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZone);
        }

        #region Singular
        /// <summary>
        /// Get entity by Id.
        /// </summary>
        /// <param name="applicationId">Application unique identifier</param>
        /// <param name="id">Event unique identifier</param>
        public virtual async Task<Event> FindAsync(Guid applicationId, Guid id)
        {
            var cacheKey = BuildCacheKey(applicationId, id);
            return await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                // The factory runs an untracked lookup, so the entity it returns is detached;
                // SaveAsync uses Update to attach it again before changing it.
                return await _dbContext.Events
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
            });
        }
        #endregion

        #region Multiple

        /// <summary>
        /// Get Entities by query
        /// </summary>
        public virtual Task<IEnumerable<Event>> GetAllAsync(Guid applicationId, EventQueryModel queryModel)
        {
            // No rows are read here: the query is handed back unexecuted and runs when the caller
            // enumerates it, which needs the context to still be usable then.
            return Task.FromResult(BuildQuery(applicationId, queryModel).AsEnumerable());
        }

        /// <summary>
        /// Get Page Entities
        /// </summary>
        public virtual async Task<Pagination<Event>> GetPageAsync(Guid applicationId, EventQueryModel queryModel)
        {
            // Missing paging values are written back into the caller's model, so a model with both
            // values null leaves here asking for page 1 with 20 rows.
            queryModel.PageSize = queryModel.PageSize ?? 20;
            queryModel.CurrentPage = queryModel.CurrentPage ?? 1;
            var query = BuildQuery(applicationId, queryModel);
            var sort = string.Empty;
            // An empty sort or exactly "-LastModifiedOnDate" orders by newest modification here
            // and passes an empty sort string on; any other value goes to GetPagedAsync unchanged,
            // and no ordering is added here.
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
        /// <param name="entity">Event entity</param>
        /// <param name="actorId">Actor unique identifier</param>
        public virtual async Task<Event> SaveAsync(Guid applicationId, Event entity, Guid actorId)
        {
            if (entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }
            // The existence check is scoped to the application and goes through the cache.
            var exist = await FindAsync(applicationId, entity.Id);
            if (exist == null)
            {
                // On insert the application id and both audit pairs are set here, replacing
                // whatever values the caller supplied.
                entity.ApplicationId = applicationId;
                entity.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.CreatedByUserId = actorId;
                entity.LastModifiedByUserId = actorId;
                await _dbContext.Events.AddAsync(entity);
            }
            else
            {
                // Only these fields and the modified audit pair are copied, so ApplicationId and
                // the created date and user keep their stored values.
                exist.Code = entity.Code;
                exist.Name = entity.Name;
                exist.SiteId = entity.SiteId;
                exist.SiteName = entity.SiteName;
                exist.DeviceId = entity.DeviceId;
                exist.DeviceName = entity.DeviceName;
                exist.ThresholdEvent = entity.ThresholdEvent;
                exist.MeasurementValue = entity.MeasurementValue;
                exist.Unit = entity.Unit;
                exist.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                exist.LastModifiedByUserId = actorId;
                _dbContext.Events.Update(exist);
            }
            await _dbContext.SaveChangesAsync();
            // The entry is removed only after the save succeeds; if SaveChangesAsync throws, the
            // cached copy stays as it was.
            InvalidCache(applicationId, entity.Id);
            return exist ?? entity;
        }
        
        #endregion

        private IQueryable<Event> BuildQuery(Guid applicationId, EventQueryModel queryModel)
        {
            var query = _dbContext.Events.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            if (queryModel.SiteId.HasValue)
            {
                query = query.Where(w => w.SiteId == queryModel.SiteId.Value);
            }
            return query;
        }

        #region Helper Methods

        private void InvalidCache(Guid applicationId, Guid id)
        {
            string cacheKey = BuildCacheKey(applicationId, id);
            _cacheService.Remove(cacheKey);
        }

        private string BuildCacheKey(Guid applicationId, Guid id)
        {
            // Example: application a and event b give "Event-" + a + "-" + b, with both Guids in
            // their default hyphenated form.
            return CachePrefix + applicationId.ToString() + "-" + id.ToString();
        }

        #endregion
    }
}
