/*
 * Integration tests on the shared Postgres fixture for the aggregate queries: the parameter list
 * of a site's devices, per-organization counts and per-district farm counts. Each test builds its
 * fixtures with the ServiceTest helpers and checks the expected numbers. It also checks the empty
 * and unfiltered cases, where a null result and an empty one are told apart.
 */
using GALREVAN.Mussurana.Business.Statistics;
using GALREVAN.Musurana.Models.Statistics;

namespace GALREVAN.Mussurana.Business.Tests
{
    [Collection("Postgres")]
    public class StatisticsTests : ServiceTest
    {
        public StatisticsTests(PostgresFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Runs the given call on the farm statistics service through the base Call helper.
        /// </summary>
        private Task<T> Statistics<T>(Func<IFarmStatisticsService, Task<T>> call) => Call(call);

        /// <summary>
        /// Every text field is derived from the code, so the assertions can recognize each
        /// parameter by its name, symbol, unit and icon.
        /// </summary>
        private Task<DeviceParameter> NewParameter(string code) => Parameters(s => s.SaveAsync(App,
            new DeviceParameter { Code = code, Name = code + " name", Symbol = code + "s", Unit = code + "u", IconSrc = code + ".svg" }, Actor));

        [Fact]
        public async Task GetAllParameterAsync_ListsTheParametersOfTheDevicesThresholdConfigs()
        {
            var temperature = await NewParameter("TEMP");
            var humidity = await NewParameter("HUM");
            await NewParameter("UNUSED");
            var site = await NewSite("PS-1");
            await NewDevice("PD-1", site.Id, null, temperature.Id);
            // TEMP is attached to two devices at the site, yet the expected list holds it once, so
            // parameters come back without duplicates. UNUSED and the siteless PD-3 add nothing.
            await NewDevice("PD-2", site.Id, null, humidity.Id, temperature.Id);
            await NewDevice("PD-3");

            var parameters = await Sites(s => s.GetAllParameterAsync(App, new DeviceQueryModel { SiteId = site.Id }));

            // Both sides are sorted by name before comparing, because the test does not rely on
            // the service's order.
            Assert.Equal(new[] { ("HUM name", "HUMs", "HUMu", "HUM.svg"), ("TEMP name", "TEMPs", "TEMPu", "TEMP.svg") },
                parameters.Select(x => (x.ParameterName, x.ParameterSymbol, x.ParameterUnit, x.ParameterIconSrc)).OrderBy(x => x.ParameterName));
            // ParameterId carries the parameter's Guid as a string.
            Assert.Contains(parameters, x => x.ParameterId == temperature.Id.ToString());
            Assert.Empty(await Sites(s => s.GetAllParameterAsync(App, new DeviceQueryModel { SiteId = Guid.NewGuid() })));
            var bareSite = await NewSite("PS-2");
            await NewDevice("PD-4", bareSite.Id);
            // A device with no parameters adds none, so a site with only such devices lists
            // nothing.
            Assert.Empty(await Sites(s => s.GetAllParameterAsync(App, new DeviceQueryModel { SiteId = bareSite.Id })));
        }

        [Fact]
        public async Task GetCountAllByOrganizationAsync_CountsTheOrganisationsFarmsSitesDevicesAndParameters()
        {
            Guid org = Guid.NewGuid(), otherOrg = Guid.NewGuid();
            var farm = await NewFarm("CF-1", null, x => x.OrganizationId = org);
            await NewFarm("CF-2", null, x => x.OrganizationId = org);
            var otherFarm = await NewFarm("CF-3", null, x => x.OrganizationId = otherOrg);
            var site = await NewSite("CS-1", farm.Id);
            await NewSite("CS-2", farm.Id);
            var otherSite = await NewSite("CS-3", otherFarm.Id);
            var parameter = await NewParameter("CP-1");
            await NewDevice("CD-1", site.Id, null, parameter.Id);
            await NewDevice("CD-2", site.Id);
            await NewDevice("CD-3", otherSite.Id, null, (await NewParameter("CP-2")).Id);

            // For org the expected counts come from farms CF-1 and CF-2, sites CS-1 and CS-2, and
            // devices CD-1 and CD-2. Only one parameter, CP-1, counts, because CD-2 has none and
            // CP-2 sits on the other organization's device.
            var counts = await Statistics(s => s.GetCountAllByOrganizationAsync(App, new StatisticsCountAllQueryModel { OrgIds = new Guid?[] { org } }));

            Assert.Equal((2, 2, 2, 1), (counts.FarmCount, counts.SiteCount, counts.DeviceCount, counts.ParamCount));
            // Without OrgIds the result is null rather than zero counts, while an unknown
            // organization yields all zeros.
            Assert.Null(await Statistics(s => s.GetCountAllByOrganizationAsync(App, new StatisticsCountAllQueryModel())));
            var none = await Statistics(s => s.GetCountAllByOrganizationAsync(App, new StatisticsCountAllQueryModel { OrgIds = new Guid?[] { Guid.NewGuid() } }));
            Assert.Equal((0, 0, 0, 0), (none.FarmCount, none.SiteCount, none.DeviceCount, none.ParamCount));
        }

        [Fact]
        public async Task StatisticsByDistrictsAsync_CountsTheFarmsOfEachDistrict()
        {
            Guid province = Guid.NewGuid(), districtA = Guid.NewGuid(), districtB = Guid.NewGuid();
            await NewFarm("SD-1", null, x => (x.ProvinceId, x.DistrictId) = (province, districtA));
            await NewFarm("SD-2", null, x => (x.ProvinceId, x.DistrictId) = (province, districtA));
            await NewFarm("SD-3", null, x => (x.ProvinceId, x.DistrictId) = (province, districtB));
            // SD-4 shares districtB but lies in another province, so the province filter leaves
            // districtB at one farm.
            await NewFarm("SD-4", null, x => (x.ProvinceId, x.DistrictId) = (Guid.NewGuid(), districtB));

            var districts = await Statistics(s => s.StatisticsByDistrictsAsync(App, new FarmQueryModel { ProvinceIds = new Guid?[] { province } }));

            // DistrictId comes back as a string, so the expected Guids are compared in string
            // form, with both sides ordered by it.
            Assert.Equal(new[] { (districtA.ToString(), 2), (districtB.ToString(), 1) }.OrderBy(x => x.Item1),
                districts.Select(x => (x.DistrictId!, x.Count)).OrderBy(x => x.Item1));
            // Without ProvinceIds the result is null, while an unknown province gives an empty
            // list.
            Assert.Null(await Statistics(s => s.StatisticsByDistrictsAsync(App, new FarmQueryModel())));
            Assert.Empty((await Statistics(s => s.StatisticsByDistrictsAsync(App, new FarmQueryModel { ProvinceIds = new Guid?[] { Guid.NewGuid() } })))!);
        }
    }
}
