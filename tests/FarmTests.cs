/*
 * Tests the farm service: save, read, list and delete, and code clashes limited to one
 * application. It also covers each query filter, case-insensitive text search, default and
 * explicit sort with paging, and bulk delete that keeps farms a site uses. Farms are saved through
 * NewFarm, which makes them active and names them after their code unless told otherwise.
 */
namespace GALREVAN.Mussurana.Business.Tests
{
    [Collection("Postgres")]
    public class FarmTests : ServiceTest
    {
        public FarmTests(PostgresFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public async Task ManageFarms_SaveReadListAndDelete()
        {
            var org = Guid.NewGuid();
            var farm = await NewFarm("F-1", "Green Farm", x => x.OrganizationId = org);
            // The service is expected to assign a new id on save.
            Assert.NotEqual(Guid.Empty, farm.Id);

            var read = await Farms(s => s.GetByIdAsync(farm.Id));
            // CreatedByUserId is expected to come from the actor passed to SaveAsync.
            Assert.Equal(("F-1", "Green Farm", App, Actor), (read!.Code, read.Name, read.ApplicationId, read.CreatedByUserId));
            // The creation time is expected to be read back with DateTimeKind.Utc.
            Assert.Equal(DateTimeKind.Utc, read.CreatedOnDate.Kind);

            await Farms(s => s.SaveAsync(App, new Farm { Id = farm.Id, Code = "F-1", Name = "Renamed", OrganizationId = org }, Actor));
            Assert.Equal("Renamed", (await Farms(s => s.GetByIdAsync(farm.Id)))!.Name);
            Assert.Equal(farm.Id, Assert.Single((await Farms(s => s.GetPageAsync(App, new FarmQueryModel()))).Content).Id);
            Assert.Single(await Farms(s => s.GetAllAsync(App, new FarmQueryModel())));
            Assert.Single(await Farms(s => s.GetAllByOrganizationAsync(App, org)));

            await Farms(s => s.DeleteAsync(App, farm.Id));
            Assert.Null(await Farms(s => s.GetByIdAsync(farm.Id)));
        }

        [Fact]
        public async Task SaveAsync_RefusesACodeThatAnotherFarmOfTheApplicationHolds()
        {
            var farm = await NewFarm("Dup-1");
            for (var i = 10; i < 30; i++)
            {
                await NewFarm("Dup-1-" + i);
            }

            // Twenty codes with the same prefix sit beside Dup-1. "dup-1" differs only in case and
            // is still expected to be refused.
            await Refused(() => NewFarm("dup-1"), "CodeExists");
            // Re-saving the farm with its own code is accepted, so the clash check leaves out the
            // farm being saved.
            await Farms(s => s.SaveAsync(App, new Farm { Id = farm.Id, Code = "Dup-1", Name = "Kept its code" }, Actor));
            // The existing id under another application id is refused as FarmNotFound. The next
            // line confirms the stored name did not change.
            await Refused(() => Farms(s => s.SaveAsync(Guid.NewGuid(), new Farm { Id = farm.Id, Code = "Dup-1", Name = "Taken" }, Actor)), "FarmNotFound");
            Assert.Equal("Kept its code", (await Farms(s => s.GetByIdAsync(farm.Id)))!.Name);
            // The same code is accepted as a new farm in another application, so codes are
            // expected to be unique only per application.
            await Farms(s => s.SaveAsync(Guid.NewGuid(), new Farm { Code = "Dup-1" }, Actor));
        }

        [Fact]
        public async Task GetAllAsync_EachFilterNarrowsTheFarms()
        {
            Guid org = Guid.NewGuid(), province = Guid.NewGuid(), district = Guid.NewGuid(), ward = Guid.NewGuid();
            var a = await NewFarm("A-10", "Alpha", x => { x.OrganizationId = org; x.ProvinceId = province; });
            var b = await NewFarm("B-20", "Beta", x => { x.DistrictId = district; x.WardId = ward; x.IsActive = false; });
            await NewFarm("C-30", "Gamma");
            // This farm belongs to a random application; its application id is read back below to
            // query it.
            var otherApp = await Farms(s => s.SaveAsync(Guid.NewGuid(), new Farm { Code = "D-40" }, Actor));

            async Task<string> Codes(FarmQueryModel query) =>
                string.Join(",", (await Farms(s => s.GetAllAsync(App, query))).Select(x => x.Code).OrderBy(x => x));

            Assert.Equal("A-10,B-20,C-30", await Codes(new FarmQueryModel()));
            // "b-2" is part of B-20 in a different case, so the code filter is expected to match
            // partially and ignore case.
            Assert.Equal("B-20", await Codes(new FarmQueryModel { Code = "b-2" }));
            Assert.Equal("A-10,B-20", await Codes(new FarmQueryModel { Ids = new[] { a.Id, b.Id } }));
            Assert.Equal("A-10", await Codes(new FarmQueryModel { Id = a.Id }));
            // The call still passes App, yet only D-40 is expected. So AppIds is expected to take
            // the place of the application id when set.
            Assert.Equal("D-40", await Codes(new FarmQueryModel { AppIds = new[] { otherApp!.ApplicationId } }));
            // B-20 was saved inactive, so only the other two remain.
            Assert.Equal("A-10,C-30", await Codes(new FarmQueryModel { IsActive = true }));
            Assert.Equal("A-10", await Codes(new FarmQueryModel { OrganizationIds = new Guid?[] { org } }));
            Assert.Equal("A-10", await Codes(new FarmQueryModel { ProvinceIds = new Guid?[] { province } }));
            Assert.Equal("B-20", await Codes(new FarmQueryModel { DistrictIds = new Guid?[] { district } }));
            Assert.Equal("B-20", await Codes(new FarmQueryModel { WardIds = new Guid?[] { ward } }));
        }

        [Fact]
        public async Task TextSearch_MatchesWhateverTheCase()
        {
            await NewFarm("TS-1", "Green Farm");
            await NewFarm("TS-2", "Blue Farm", x => x.Description = "Near the RIVER");

            Assert.Equal("TS-1", Assert.Single(await Farms(s => s.GetAllAsync(App, new FarmQueryModel { FullTextSearch = "green" }))).Code);
            Assert.Equal("TS-1", Assert.Single(await Farms(s => s.GetAllAsync(App, new FarmQueryModel { FullTextSearch = "GREEN" }))).Code);
            // "Green" hits TS-1's name and "river" hits TS-2's description. Both farms are
            // expected back, so the terms are expected to combine as alternatives.
            Assert.Equal(2, (await Farms(s => s.GetAllAsync(App, new FarmQueryModel { ListTextSearch = new[] { "Green", "river" } }))).Count());
            // "ts-" matches both codes, so the list search covers codes as well.
            Assert.Equal(2, (await Farms(s => s.GetAllAsync(App, new FarmQueryModel { ListTextSearch = new[] { "ts-" } }))).Count());
        }

        [Fact]
        public async Task GetPageAsync_OrdersNewestFirstOrBySortAndPages()
        {
            await NewFarm("P-2", "Bravo");
            await NewFarm("P-1", "Charlie");
            await NewFarm("P-3", "Alpha");

            async Task<string> Codes(FarmQueryModel query) =>
                string.Join(",", (await Farms(s => s.GetPageAsync(App, query))).Content.Select(x => x.Code));

            // Saved P-2, P-1, P-3; newest first gives P-3, P-1, P-2.
            Assert.Equal("P-3,P-1,P-2", await Codes(new FarmQueryModel()));
            // By name Alpha, Bravo, Charlie is P-3, P-2, P-1.
            Assert.Equal("P-3,P-2,P-1", await Codes(new FarmQueryModel { Sort = "Name" }));
            Assert.Equal("P-3,P-2,P-1", await Codes(new FarmQueryModel { Sort = "-Code" }));
            var page = await Farms(s => s.GetPageAsync(App, new FarmQueryModel { Sort = "Code", PageSize = 2, CurrentPage = 2 }));
            // Ascending by code with two per page leaves only P-3 on page 2. TotalRecords still
            // counts all three farms.
            Assert.Equal(("P-3", 3, 2, 2), (Assert.Single(page.Content).Code, page.TotalRecords, page.CurrentPage, page.PageSize));
        }

        [Fact]
        public async Task DeleteAsync_AnUnknownFarmIsNotFound()
        {
            await Refused(() => Farms(s => s.DeleteAsync(App, Guid.NewGuid())), "FarmNotFound");
        }

        [Fact]
        public async Task DeleteManyAsync_KeepsTheFarmsThatASiteUses()
        {
            var used = await NewFarm("DM-1");
            var free = await NewFarm("DM-2");
            await NewSite("DM-S", used.Id);

            // free.Id is passed twice but two results are expected, so repeated ids are expected
            // to be reported once.
            var result = (await Farms(s => s.DeleteManyAsync(App, new[] { used.Id, free.Id, free.Id }))).ToList();

            Assert.Equal(2, result.Count);
            Assert.Contains(result, x => x.Id == used.Id && x.ErrorCode == "Failed" && x.ErrorMessage == "FarmIsBeingUsed");
            Assert.Contains(result, x => x.Id == free.Id && x.ErrorCode == "Success");
            Assert.NotNull(await Farms(s => s.GetByIdAsync(used.Id)));
            Assert.Null(await Farms(s => s.GetByIdAsync(free.Id)));
        }
    }
}
