/*
 * Stores and reads device parameter records through an EF Core context, with every operation
 * scoped to an application id. Single-record reads go through a cache keyed by application id and
 * record id. SaveAsync, DeleteAsync and DeleteManyAsync commit with SaveChangesAsync and only then
 * remove the affected cache entries, so the next FindAsync reads fresh data. GetAllAsync and
 * GetPageAsync share BuildQuery, which stacks the optional filters from the query model. Created
 * and modified timestamps come from a converter built on the configured time zone.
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
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.Mussurana.Business
{
    public class DeviceParameterRepository : IDeviceParameterRepository
    {
        private const string CachePrefix = "DeviceParameter-";
        private readonly MussuranaPostgresDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;
        public DeviceParameterRepository(MussuranaPostgresDbContext dbContext, ICacheService cacheService, IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // FindSystemTimeZoneById throws when the "TimeZoneId" setting is missing or names an
            // unknown zone, so the repository cannot be constructed without a valid zone.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
        }
        public virtual async Task<DeviceParameter> FindAsync(Guid applicationId, Guid id)
        {
            // Because the key includes the application id, the same record id under two
            // applications is cached as two separate entries.
            var key = BuildCacheKey(applicationId, id);
            return await _cacheService.GetOrCreate(key, async () =>
            {
                // This database lookup runs only when the cache service has to create the value,
                // and it matches both application id and id.
                return await _dbContext.DeviceParameters.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
            });
        }
        public virtual async Task<IEnumerable<DeviceParameter>> GetAllAsync(Guid applicationId, DeviceParameterQueryModel queryModel)
        {
            return BuildQuery(applicationId, queryModel).ToList();
        }
        public virtual async Task<Pagination<DeviceParameter>> GetPageAsync(Guid applicationId, DeviceParameterQueryModel queryModel)
        {
            // These defaults are written back onto the caller's query model, so after the call it
            // shows page 1 and size 20 when those were not supplied.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;
            var query = BuildQuery(applicationId, queryModel);
            var sort = string.Empty;
            // An empty sort or "-LastModifiedOnDate" orders by most recent change here and passes
            // an empty sort on. Any other value, for example "Name", is left for GetPagedAsync to
            // apply.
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

        public virtual async Task<DeviceParameter> SaveAsync(Guid applicationId, DeviceParameter entity, Guid actorId)
        {
            // A new record with an empty id gets a fresh GUID before the lookup, so it normally
            // takes the insert branch below.
            if (entity.Id == Guid.Empty)
            {
                entity.Id = Guid.NewGuid();
            }
            // The existence check goes through FindAsync, so it may be answered from the cache
            // rather than the database.
            var exist = await FindAsync(applicationId, entity.Id);
            if (exist == null)
            {
                // An insert stamps the application, both timestamps and both user ids from the
                // current actor.
                entity.ApplicationId = applicationId;
                entity.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.CreatedByUserId = actorId;
                entity.LastModifiedByUserId = actorId;
                await _dbContext.DeviceParameters.AddAsync(entity);
            }
            else
            {
                // An update copies only the editable fields. ApplicationId, CreatedOnDate and
                // CreatedByUserId keep their stored values.
                exist.Code = entity.Code;
                exist.Name = entity.Name;
                exist.Symbol = entity.Symbol;
                exist.UnitId = entity.UnitId;
                exist.Unit = entity.Unit;
                exist.IconSrc = entity.IconSrc;
                exist.Description = entity.Description;
                exist.Order = entity.Order;
                exist.IsActive = entity.IsActive;
              
                exist.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                exist.LastModifiedByUserId = actorId;
                _dbContext.DeviceParameters.Update(exist);
            }
            await _dbContext.SaveChangesAsync();
            // The cache entry is dropped only after the commit succeeds, so a failed save leaves
            // the cached copy untouched.
            InvalidCache(applicationId, entity.Id);
            // Returns the updated existing object, or the newly inserted entity when no record
            // existed.
            return exist ?? entity;
        }

        public virtual async Task<DeviceParameter> DeleteAsync(Guid applicationId, Guid id)
        {
            // This query is tracked, unlike the reads, so Remove acts on an entity the context
            // already knows. A missing record or one in another application raises
            // ArgumentException.
            var exist = await _dbContext.DeviceParameters.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
            if (exist == null)
            {
                throw new ArgumentException(IDeviceParameterService.MessageDeviceParameterNotFound);
            }
            _dbContext.DeviceParameters.Remove(exist);
            await _dbContext.SaveChangesAsync();
            InvalidCache(applicationId, id);
            return exist;
        }
        public virtual async Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Ids that do not exist or belong to another application are skipped silently. The
            // returned list holds only the ids that were actually deleted.
            var exists = await _dbContext.DeviceParameters.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
            if (exists == null)
            {
                throw new ArgumentException(IDeviceParameterService.MessageDeviceParameterNotFound);
            }
            _dbContext.DeviceParameters.RemoveRange(exists);
            await _dbContext.SaveChangesAsync();
            foreach (var item in exists)
            {
                InvalidCache(applicationId, item.Id);
            }
            return exists.Select(x => x.Id);
        }

        private void InvalidCache(Guid applicationId, Guid id)
        {
            var key = BuildCacheKey(applicationId, id);
            _cacheService.Remove(key);
        }
        private string BuildCacheKey(Guid applicationId, Guid id)
        {
            // Example key: "DeviceParameter-" followed by the application GUID, a hyphen and the
            // record GUID, each in its default hyphenated form.
            return CachePrefix + applicationId.ToString() + "-" + id.ToString();
        }

        private IQueryable<DeviceParameter> BuildQuery(Guid applicationId, DeviceParameterQueryModel queryModel)
        {
            IQueryable<DeviceParameter> query = _dbContext.DeviceParameters.AsNoTracking();

            if (!string.IsNullOrEmpty(queryModel.Code))
            {
                // Both sides are lower-cased, so the code filter is a case-insensitive substring
                // match. For example, "temp" matches "TEMP_MAX".
                query = query.Where(w => w.Code.ToLower().Contains(queryModel.Code.ToLower()));
            }
            if (queryModel.Id.HasValue)
            {
                query = query.Where(w => w.Id == queryModel.Id.Value);
            }
            if (queryModel.Ids != null && queryModel.Ids.Any())
            {
                query = query.Where(w => queryModel.Ids.Contains(w.Id));
            }
            // When AppIds is given, it replaces the applicationId argument as the scope, and
            // records from any listed application can match.
            if (queryModel.AppIds != null && queryModel.AppIds.Any())
            {
                query = query.Where(w => queryModel.AppIds.Contains(w.ApplicationId));
            }
            else
            {
                query = query.Where(x => x.ApplicationId == applicationId);
            }
            if (queryModel.IsActive.HasValue)
            {
                query = query.Where(w => w.IsActive == queryModel.IsActive.Value);
            }
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // Starting from a false predicate and OR-ing each term makes a record match when
                // any one term appears in Name, Description, Code, Symbol or Unit. For example,
                // ["temp", "hum"] matches a record named "Humidity".
                var columnWhereClause = PredicateBuilder.False<DeviceParameter>();

                foreach (var text in queryModel.ListTextSearch)
                {
                    columnWhereClause = columnWhereClause
                        .Or(x => x.Name.ToLower().Contains(text.ToLower()) || x.Description.ToLower().Contains(text.ToLower()) || x.Code.ToLower().Contains(text.ToLower()) || x.Symbol.ToLower().Contains(text.ToLower()) || x.Unit.ToLower().Contains(text.ToLower()));
                }
                query = query.Where(columnWhereClause);
            }
            // The single full-text term is ANDed with every earlier filter, including the list
            // search, over the same five columns.
            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                var text = queryModel.FullTextSearch;
                query = query.Where(x => x.Name.ToLower().Contains(text.ToLower()) || x.Description.ToLower().Contains(text.ToLower()) || x.Code.ToLower().Contains(text.ToLower()) || x.Symbol.ToLower().Contains(text.ToLower()) || x.Unit.ToLower().Contains(text.ToLower()));
            }
            return query;
        }
    }
}
