/*
 * Passes Event requests through to the repository, turning list and page results into
 * EventResponseModel objects with AutoMap, while SaveAsync returns the repository's entity
 * unmapped.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Mussurana.Business
{
    public class EventService : IEventService
    {
        private readonly IEventRepository _eventRepository;

        public EventService(IEventRepository eventRepository)
        {
            _eventRepository = eventRepository;
        }

        public virtual async Task<IEnumerable<EventResponseModel>> GetAllAsync(Guid applicationId, EventQueryModel queryModel)
        {
            // ToList runs the repository's deferred query before mapping, so the database is read
            // at this point.
            return (await _eventRepository.GetAllAsync(applicationId, queryModel)).ToList().AutoMap<Event, EventResponseModel>();
        }

        public virtual async Task<Pagination<EventResponseModel>> GetPageAsync(Guid applicationId, EventQueryModel queryModel)
        {
            // Page size and page number defaults are filled in by the repository, not here.
            return (await _eventRepository.GetPageAsync(applicationId, queryModel)).AutoMap<Event, EventResponseModel>();
        }

        public virtual async Task<Event> SaveAsync(Guid applicationId, Event entity, Guid actorId)
        {

            return await _eventRepository.SaveAsync(applicationId, entity, actorId);
        }
    }
}
