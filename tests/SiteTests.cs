/*
 * Integration tests that run the site service against the shared Postgres fixture, using the
 * ServiceTest helpers NewFarm, NewSite, NewDevice, Sites and Refused. Each test builds its own
 * farms, sites and devices under App and Actor. It then checks what the service stores, lists,
 * filters and refuses, and which error codes it reports.
 */
namespace GALREVAN.Mussurana.Business.Tests
{
    [Collection("Postgres")]
    public class SiteTests : ServiceTest
    {
        public SiteTests(PostgresFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public async Task ManageSites_SaveReadListAndDelete()
        {
            var farm = await NewFarm("SF-1");
            var site = await NewSite("S-1", farm.Id, x => x.ActiveTime = new DateTime(2026, 1, 1, 8, 0, 0));

            var read = await Sites(s => s.GetByIdAsync(App, site.Id));
            Assert.Equal(("S-1", farm.Id, App, Actor), (read!.Code, read.FarmId, read.ApplicationId, read.CreatedByUserId));
            // ActiveTime was saved as 08:00 with no kind and comes back as 01:00 UTC, so the
            // service is expected to move it seven hours earlier.
            Assert.Equal(new DateTime(2026, 1, 1, 1, 0, 0, DateTimeKind.Utc), read.ActiveTime);

            var deviceId = Guid.NewGuid();
            // Saving with an existing Id updates that site in place, and the read-back holds
            // exactly the one device id given here.
            await Sites(s => s.SaveAsync(App, new Site { Id = site.Id, Code = "S-1", Name = "Renamed", FarmId = farm.Id, ActiveTime = new DateTime(2026, 2, 1), DeviceObjIds = new List<Guid> { deviceId } }, Actor));
            read = await Sites(s => s.GetByIdAsync(App, site.Id));
            Assert.Equal(("Renamed", deviceId), (read!.Name, Assert.Single(read.DeviceObjIds!)));
            // The same seven-hour shift applies: 1 February 00:00 comes back as 31 January 17:00
            // UTC.
            Assert.Equal(new DateTime(2026, 1, 31, 17, 0, 0, DateTimeKind.Utc), read.ActiveTime);
            // Assert.Single on the unfiltered page expects this to be the only site the
            // application holds.
            Assert.Equal(site.Id, Assert.Single((await Sites(s => s.GetPageAsync(App, new SiteQueryModel()))).Content).Id);
            Assert.Equal(site.Id, Assert.Single(await Sites(s => s.GetAllByFarmAsync(App, farm.Id))).Id);

            var otherApp = Guid.NewGuid();
            // Another application can neither read the site nor overwrite it. The save is refused
            // as SiteNotFound, and the name stays Renamed.
            Assert.Null(await Sites(s => s.GetByIdAsync(otherApp, site.Id)));
            await Refused(() => Sites(s => s.SaveAsync(otherApp, new Site { Id = site.Id, Code = "S-1", Name = "Taken" }, Actor)), "SiteNotFound");
            Assert.Equal("Renamed", (await Sites(s => s.GetByIdAsync(App, site.Id)))!.Name);

            await Sites(s => s.DeleteAsync(App, site.Id));
            Assert.Null(await Sites(s => s.GetByIdAsync(App, site.Id)));
            Assert.Empty(await Sites(s => s.GetAllByFarmAsync(App, farm.Id)));
            // Deleting a site that is already gone is refused with SiteNotFound rather than
            // ignored.
            await Refused(() => Sites(s => s.DeleteAsync(App, site.Id)), "SiteNotFound");
        }

        [Fact]
        public async Task SaveAsync_RefusesACodeThatAnotherSiteOfTheApplicationHolds()
        {
            var site = await NewSite("Dup-S");
            // Twenty sites whose codes only begin with Dup-S are created without conflict, so a
            // shared prefix does not count as a clash.
            for (var i = 10; i < 30; i++)
            {
                await NewSite("Dup-S-" + i);
            }

            // A code that differs only in letter case is refused as CodeExists, so the check
            // ignores case.
            await Refused(() => NewSite("DUP-s"), "CodeExists");
            // Saving a site with the code it already holds is not treated as a clash with itself.
            await Sites(s => s.SaveAsync(App, new Site { Id = site.Id, Code = "Dup-S", Name = "Kept its code" }, Actor));
            Assert.Equal("Kept its code", (await Sites(s => s.GetByIdAsync(App, site.Id)))!.Name);
        }

        [Fact]
        public async Task GetPageAsync_FiltersSearchesAndSorts()
        {
            var farm1 = await NewFarm("SQ-F1");
            var farm2 = await NewFarm("SQ-F2");
            var a = await NewSite("SQ-A", farm1.Id, x => x.Name = "North Pond");
            await NewSite("SQ-B", farm2.Id, x => { x.Name = "South Field"; x.IsActive = false; });
            await NewSite("SQ-C", null, x => { x.Name = "East Barn"; x.Address = "Riverside ROAD"; });

            async Task<string> Codes(SiteQueryModel query) =>
                string.Join(",", (await Sites(s => s.GetPageAsync(App, query))).Content.Select(x => x.Code));

            // With no sort the page comes newest first, the reverse of creation. Sorting by Name
            // gives East Barn, North Pond, South Field.
            Assert.Equal("SQ-C,SQ-B,SQ-A", await Codes(new SiteQueryModel()));
            Assert.Equal("SQ-C,SQ-A,SQ-B", await Codes(new SiteQueryModel { Sort = "Name" }));
            Assert.Equal("SQ-A", await Codes(new SiteQueryModel { FarmId = farm1.Id }));
            // FarmIds matches any listed farm and keeps the default order. SQ-C has no farm, so it
            // is left out.
            Assert.Equal("SQ-B,SQ-A", await Codes(new SiteQueryModel { FarmIds = new[] { farm1.Id, farm2.Id } }));
            Assert.Equal("SQ-A", await Codes(new SiteQueryModel { Ids = new[] { a.Id } }));
            // IsActive = false keeps only SQ-B, the one site saved inactive.
            Assert.Equal("SQ-B", await Codes(new SiteQueryModel { IsActive = false }));
            // Code and FullTextSearch match regardless of letter case.
            Assert.Equal("SQ-B", await Codes(new SiteQueryModel { Code = "sq-b" }));
            Assert.Equal("SQ-A", await Codes(new SiteQueryModel { FullTextSearch = "north pond" }));
            // ListTextSearch keeps a site if any term matches: NORTH hits SQ-A's name and road
            // hits SQ-C's address.
            Assert.Equal("SQ-C,SQ-A", await Codes(new SiteQueryModel { ListTextSearch = new[] { "NORTH", "road" } }));
        }

        [Fact]
        public async Task DeleteManyAsync_KeepsTheSitesThatADeviceUses()
        {
            var used = await NewSite("SD-1");
            var free = await NewSite("SD-2");
            await NewDevice("SD-D", used.Id);

            // DeleteManyAsync reports one result per id instead of failing the whole batch. The
            // site a device points at is kept, with Failed and SiteIsBeingUsed, while the other is
            // deleted with Success.
            var result = (await Sites(s => s.DeleteManyAsync(App, new[] { used.Id, free.Id }))).ToList();

            Assert.Equal(2, result.Count);
            Assert.Contains(result, x => x.Id == used.Id && x.ErrorCode == "Failed" && x.ErrorMessage == "SiteIsBeingUsed");
            Assert.Contains(result, x => x.Id == free.Id && x.ErrorCode == "Success");
            Assert.NotNull(await Sites(s => s.GetByIdAsync(App, used.Id)));
            Assert.Null(await Sites(s => s.GetByIdAsync(App, free.Id)));
        }
    }
}
