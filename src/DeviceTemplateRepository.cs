/*
 * Stores device templates in PostgreSQL through Entity Framework and caches single templates by
 * id. FindAsync reads through the cache, and SaveAsync, DeleteAsync and DeleteManyAsync remove the
 * affected cache keys after their database write, so the next FindAsync reloads fresh data.
 * Deletes are soft: they set IsDeleted, and every read filters those rows out. GetPageAsync builds
 * its filters in BuildQuery and scopes results to one application unless the query model names
 * other application ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using GALREVAN.Musurana.DB;

namespace GALREVAN.Mussurana.Business
{
    public class DeviceTemplateRepository : IDeviceTemplateRepository
    {
        /// <summary>
        /// Joined with the id's default Guid text to form each cache key, so "DeviceTemplate-" plus
        /// a 36-character hyphenated Guid.
        /// </summary>
        private const string CachePrefix = "DeviceTemplate-";
        private readonly MussuranaPostgresDbContext _dbContext;
        /// <summary>
        /// Supplies every created and modified timestamp that SaveAsync writes, using the zone
        /// named in configuration.
        /// </summary>
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly ICacheService _cacheService;

        public DeviceTemplateRepository(
            MussuranaPostgresDbContext dbContext,
            ICacheService cacheService,
            IConfiguration configuration)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            // FindSystemTimeZoneById throws when the configured id is missing or unknown, so the
            // repository cannot be built without a valid "TimeZoneId" setting.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
        }
        
        /// <summary>
        /// Returns the template only if it is not soft-deleted, whatever application owns it;
        /// callers that need application scoping must compare ApplicationId themselves, as
        /// SaveAsync does.
        /// </summary>
        public virtual async Task<DeviceTemplate> FindAsync(Guid id)
        {
            var key = BuildCacheKey(id);
            // The database is queried only when the cache has no entry for the key; later calls
            // reuse the cached object until InvalidCache removes it.
            return await _cacheService.GetOrCreate(key, async () =>
            {
                return await _dbContext.DeviceTemplates
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
            });
        }

        /// <summary>
        /// Writes the default page size 20 and page 1 back into the caller's query model when they
        /// are unset.
        /// </summary>
        public virtual async Task<Pagination<DeviceTemplate>> GetPageAsync(Guid applicationId, DeviceTemplateQueryModel queryModel)
        {
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQuery(applicationId, queryModel);
            var sort = string.Empty;
            // Blank sort or the default "-LastModifiedOnDate" is applied here as a descending
            // order, and GetPagedAsync then receives an empty sort string; any other value is
            // passed through untouched for GetPagedAsync to handle.
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            else
                sort = queryModel.Sort;

            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);
        }

        /// <summary>
        /// Inserts when no live template has the id and updates otherwise, then returns the tracked
        /// instance that was written.
        /// </summary>
        public virtual async Task<DeviceTemplate> SaveAsync(Guid applicationId, DeviceTemplate entity, Guid actorId)
        {
            // An empty id is replaced before the lookup, so a new entity always gets a fresh Guid
            // and the lookup below finds nothing.
            if (entity.Id == Guid.Empty)
                entity.Id = Guid.NewGuid();
            
            var exist = await FindAsync(entity.Id);

            // A template owned by another application raises the same not-found message as a
            // missing one, so its existence is not revealed.
            if (exist != null && exist.ApplicationId != applicationId)
                throw new ArgumentException(IDeviceTemplateService.MessageDeviceTemplateNotFound);

            if (exist == null)
            {

                // The application and creation fields are set only on insert; the update branch
                // never copies them, so ApplicationId, CreatedOnDate and CreatedByUserId stay as
                // first saved.
                entity.ApplicationId = applicationId;
                entity.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                entity.CreatedByUserId = actorId;
                entity.LastModifiedByUserId = actorId;
                
                await _dbContext.DeviceTemplates.AddAsync(entity);
            }
            else
            {
                // Only these fields are copied from the incoming entity; any other property on it
                // is ignored on update.
                exist.Code = entity.Code;
                exist.Name = entity.Name;
                exist.ImageUrl = entity.ImageUrl;
                exist.Model = entity.Model;
                exist.Manufacturer = entity.Manufacturer;
                exist.YearOfManufacture = entity.YearOfManufacture;
                exist.OperationUnit = entity.OperationUnit;
                exist.ThresholdConfigObjs = entity.ThresholdConfigObjs;
                exist.Description = entity.Description;
                exist.Order = entity.Order;
                exist.IsActive = entity.IsActive;
                exist.TechnicalSpecifications = entity.TechnicalSpecifications;
                exist.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                exist.LastModifiedByUserId = actorId;
                
                _dbContext.DeviceTemplates.Update(exist);
            }

            await _dbContext.SaveChangesAsync();
            // Runs after SaveChangesAsync so a failed save leaves the cached copy in place.
            InvalidCache(entity.Id);
            return exist ?? entity;
        }
        
        /// <summary>
        /// Matches only live rows of the given application, so an already deleted id or another
        /// application's id throws the not-found message.
        /// </summary>
        public virtual async Task<DeviceTemplate> DeleteAsync(Guid applicationId, Guid id)
        {
            var exist = await _dbContext.DeviceTemplates.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id && !x.IsDeleted);
            if (exist == null)
            {
                throw new ArgumentException(IDeviceTemplateService.MessageDeviceTemplateNotFound);
            }

            exist.IsDeleted = true;
            _dbContext.DeviceTemplates.Update(exist);
            await _dbContext.SaveChangesAsync();
            
            InvalidCache(id);
            
            return exist;
        }

        /// <summary>
        /// Ids that match no live row of the application are skipped without error, so the returned
        /// list holds only the templates actually marked deleted.
        /// </summary>
        public virtual async Task<IEnumerable<DeviceTemplate>> DeleteManyAsync(Guid applicationId,
            IEnumerable<Guid> ids)
        {
            var exists = await _dbContext.DeviceTemplates
                .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id) && !x.IsDeleted)
                .ToListAsync();
            if (exists == null)
            {
                throw new ArgumentException(IDeviceTemplateService.MessageDeviceTemplateNotFound);
            }

            foreach (var entity in exists)
            {
                entity.IsDeleted = true;
            }

            _dbContext.DeviceTemplates.UpdateRange(exists);
            await _dbContext.SaveChangesAsync();

            // Cache keys are removed only after the batch is saved, one per deleted template.
            foreach (var entity in exists)
            {
                InvalidCache(entity.Id);
            }
            
            return exists;
        }

        #region Private methods

        /// <summary>
        /// Filters combine with AND. The AppIds list, when non-empty, replaces the applicationId
        /// scope entirely, so applicationId is ignored in that case.
        /// </summary>
        private IQueryable<DeviceTemplate> BuildQuery(Guid applicationId, DeviceTemplateQueryModel queryModel)
        {
            var query = _dbContext.DeviceTemplates.AsNoTracking().Where(x => !x.IsDeleted);
            if (queryModel.Ids != null && queryModel.Ids.Any())
            {
                query = query.Where(w => queryModel.Ids.Contains(w.Id));
            }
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
                // Code is a case-insensitive substring match, not an exact one: "ab" also matches
                // "XAB1".
                query = query.Where(w => w.Code.ToLower().Contains(queryModel.Code.ToLower()));
            }
            if (queryModel.Id != null)
            {
                query = query.Where(w => w.Id == queryModel.Id);
            }
            if (queryModel.IsActive != null)
            {
                query = query.Where(w => w.IsActive == queryModel.IsActive);
            }
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                // Starts from false so each Or adds an alternative; a row passes if any one term
                // appears in any of the seven text fields. For example, terms "pump" and "valve"
                // accept a row whose Name holds "Pump" or whose Model holds "valve".
                Expression<Func<DeviceTemplate, bool>> predicate = PredicateBuilder.False<DeviceTemplate>();

                foreach (var textSearch in queryModel.ListTextSearch)
                {
                    predicate = predicate.Or(x => x.Name.ToLower().Contains(textSearch.ToLower()) ||
                                                  x.Description.ToLower().Contains(textSearch.ToLower()) ||
                                                  x.Code.ToLower().Contains(textSearch.ToLower()) ||
                                                  x.Model.ToLower().Contains(textSearch.ToLower()) ||
                                                  x.Manufacturer.ToLower().Contains(textSearch.ToLower()) ||
                                                  x.OperationUnit.ToLower().Contains(textSearch.ToLower()) ||
                                                  x.TechnicalSpecifications.ToLower().Contains(textSearch.ToLower()));
                }

                query = query.Where(predicate);
            }

            // Applied on top of any ListTextSearch filter, so a row must satisfy both when both
            // are given.
            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                var search = queryModel.FullTextSearch;
                query = query.Where(x => x.Name.ToLower().Contains(search.ToLower()) ||
                                         x.Description.ToLower().Contains(search.ToLower()) ||
                                         x.Code.ToLower().Contains(search.ToLower()) ||
                                         x.Model.ToLower().Contains(search.ToLower()) ||
                                         x.Manufacturer.ToLower().Contains(search.ToLower()) ||
                                         x.OperationUnit.ToLower().Contains(search.ToLower()) ||
                                         x.TechnicalSpecifications.ToLower().Contains(search.ToLower())
                );
            }

            return query;
        }

        private void InvalidCache(Guid id)
        {
            var key = BuildCacheKey(id);
            _cacheService.Remove(key);
        }

        private string BuildCacheKey(Guid id)
        {
            return CachePrefix + id.ToString();
        }

        #endregion
    }
}
