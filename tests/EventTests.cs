/*
 * Records three events under two random site ids and reads them back. It checks paging newest
 * first, listing by site with the measurement value and unit kept, and the repository's FindAsync
 * limited to the owning application.
 */
namespace GALREVAN.Mussurana.Business.Tests
{
    [Collection("Postgres")]
    public class EventTests : ServiceTest
    {
        public EventTests(PostgresFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public async Task RecordAndListEvents_ByPageAndBySite()
        {
            // No Site rows are saved; the events only carry these ids.
            Guid site1 = Guid.NewGuid(), site2 = Guid.NewGuid();
            foreach (var (code, site) in new[] { ("E-1", site1), ("E-2", site2), ("E-3", site1) })
            {
                await Call<IEventService, Event>(s => s.SaveAsync(App, new Event { Code = code, SiteId = site, MeasurementValue = 41.5, Unit = "°C" }, Actor));
            }

            var page = await Call<IEventService, GALREVAN.Framework.Common.Pagination<EventResponseModel>>(s => s.GetPageAsync(App, new EventQueryModel()));
            Assert.Equal("E-3,E-2,E-1", string.Join(",", page.Content.Select(x => x.Code)));
            var bySite = await Call<IEventService, IEnumerable<EventResponseModel>>(s => s.GetAllAsync(App, new EventQueryModel { SiteId = site1 }));
            // The site listing's order is not asserted, so the codes are sorted before comparing.
            Assert.Equal("E-1,E-3", string.Join(",", bySite.Select(x => x.Code).OrderBy(x => x)));
            Assert.All(bySite, x => Assert.Equal((41.5, "°C"), (x.MeasurementValue, x.Unit)));

            var id = page.Content.First().Id;
            // FindAsync is reached through the concrete EventRepository, so the resolved
            // IEventRepository is cast to it.
            Task<Event> Find(Guid applicationId) => Call<IEventRepository, Event>(r => ((EventRepository)r).FindAsync(applicationId, id));
            Assert.Equal("E-3", (await Find(App)).Code);
            // The same event id under a different application id is expected to give null.
            Assert.Null(await Find(Guid.NewGuid()));
        }
    }
}
