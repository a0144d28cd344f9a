/*
 * Tests the device service over devices built with NewDevice, whose serial is "SN-" plus the code.
 * It covers reads that include the linked template, lookups by template, serial, site and farm,
 * code and serial clashes, sorting and paging, and replacing threshold configs. Sites and farms
 * are saved through the same helpers, so the farm lookup can be checked through real site links.
 */
namespace GALREVAN.Mussurana.Business.Tests
{
    [Collection("Postgres")]
    public class DeviceTests : ServiceTest
    {
        public DeviceTests(PostgresFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public async Task ManageDevices_SaveReadListAndDelete()
        {
            var template = await Templates(s => s.SaveAsync(App, new DeviceTemplate { Code = "T-1", Name = "Probe" }, Actor));
            var farm = await NewFarm("DF-1");
            var site1 = await NewSite("DS-1", farm.Id);
            var site2 = await NewSite("DS-2", farm.Id);
            var device = await NewDevice("D-1", site1.Id, template.Id);
            // This second device has no template, so only the first is expected from the template
            // lookup below.
            var other = await NewDevice("D-2", site2.Id);

            var read = await Devices(s => s.GetByIdAsync(device.Id));
            // TemplateObj is expected to be filled in on read, carrying the linked template's
            // name.
            Assert.Equal(("D-1", "SN-D-1", App, "Probe"), (read!.Code, read.Serial, read.ApplicationId, read.TemplateObj!.Name));
            await Devices(s => s.SaveAsync(App, new Device { Id = device.Id, Code = "D-1", Serial = "SN-D-1", Name = "Renamed", SiteId = site1.Id, TemplateId = template.Id, DateOfUse = new DateTime(2026, 3, 1) }, Actor));
            Assert.Equal("Renamed", (await Devices(s => s.GetByIdAsync(device.Id)))!.Name);

            Assert.Equal(2, (await Devices(s => s.GetPageAsync(App, new DeviceQueryModel()))).TotalRecords);
            Assert.Equal(device.Id, Assert.Single(await Devices(s => s.GetAllByTemplateAsync(App, template.Id))).Id);
            // The lookup uses "sn-d-2" in lower case and still finds SN-D-2, so the serial match
            // is expected to ignore case.
            Assert.Equal(other.Id, (await Devices(s => s.GetBySerialAsync(App, "sn-d-2")))!.Id);
            Assert.Equal(other.Id, Assert.Single(await Devices(s => s.GetAllBySiteAsync(App, site2.Id))).Id);
            // Neither device names the farm directly. Both are expected to be found because their
            // sites DS-1 and DS-2 belong to it.
            Assert.Equal(2, (await Devices(s => s.GetAllByFarmAsync(App, farm.Id))).Count());

            await Devices(s => s.DeleteAsync(App, device.Id));
            Assert.Null(await Devices(s => s.GetByIdAsync(device.Id)));
            // For devices, bulk delete is expected to return the deleted ids themselves rather
            // than per-id result objects.
            Assert.Equal(other.Id, Assert.Single(await Devices(s => s.DeleteManyAsync(App, new[] { other.Id }))));
            Assert.Empty(await Devices(s => s.GetAllByFarmAsync(App, farm.Id)));
        }

        [Fact]
        public async Task SaveAsync_RefusesACodeOrSerialThatAnotherDeviceHolds()
        {
            var device = await NewDevice("DC-1");
            for (var i = 10; i < 30; i++)
            {
                await NewDevice("DC-1-" + i);
            }

            // The code is checked first. "dc-1" clashes with DC-1 whatever the case, even though
            // the serial is new.
            await Refused(() => Devices(s => s.SaveAsync(App, new Device { Code = "dc-1", Serial = "NEW" }, Actor)), "CodeExists");
            // The code is new here, so the refusal comes from the serial. "sn-dc-1" matches
            // SN-DC-1 despite the case.
            await Refused(() => Devices(s => s.SaveAsync(App, new Device { Code = "DC-2", Serial = "sn-dc-1" }, Actor)), "SerialExists");
            // Re-saving a device with its own code and serial is accepted, so the clash checks
            // leave out the device being saved.
            await Devices(s => s.SaveAsync(App, new Device { Id = device.Id, Code = "DC-1", Serial = "SN-DC-1", Name = "Same" }, Actor));
        }

        [Fact]
        public async Task GetPageAsync_SortsThroughTheFormattedSortAndPages()
        {
            await NewDevice("DP-B");
            await NewDevice("DP-A");
            await NewDevice("DP-C");

            async Task<string> Codes(DeviceQueryModel query) =>
                string.Join(",", (await Devices(s => s.GetPageAsync(App, query))).Content.Select(x => x.Code));

            // The devices were saved B, A, C, and the default order is expected newest first: C,
            // A, B.
            Assert.Equal("DP-C,DP-A,DP-B", await Codes(new DeviceQueryModel()));
            // A leading "-" on the sort field is expected to sort descending.
            Assert.Equal("DP-C,DP-B,DP-A", await Codes(new DeviceQueryModel { Sort = "-code" }));
            // Ascending by code gives A, B, C. With one item per page, page 2 holds DP-B, so
            // CurrentPage counts from 1.
            Assert.Equal("DP-B", await Codes(new DeviceQueryModel { Sort = "code", PageSize = 1, CurrentPage = 2 }));
            Assert.Equal("DP-A", await Codes(new DeviceQueryModel { FullTextSearch = "dp-a" }));
        }

        [Fact]
        public async Task PatchDeviceConfigAsync_ReplacesTheThresholdConfigs()
        {
            // The device starts with one threshold config for a random parameter id, which the
            // patch below is expected to replace.
            var device = await NewDevice("DT-1", null, null, Guid.NewGuid());
            var parameterIds = new[] { Guid.NewGuid(), Guid.NewGuid() };

            await Devices(s => s.PatchDeviceConfigAsync(App, new DeviceConfigBaseModel
            {
                Id = device.Id,
                ThresholdConfigObjs = parameterIds.Select(x => new ThresholdConfigObj { ParameterId = x }).ToList()
            }, Actor));

            var read = await Devices(s => s.GetByIdAsync(device.Id));
            // Only the two patched ids are expected, in the order given, so the config from
            // creation is dropped rather than kept alongside.
            Assert.Equal(parameterIds, read!.ThresholdConfigObjs!.Select(x => x.ParameterId));
            await Refused(() => Devices(s => s.PatchDeviceConfigAsync(App, new DeviceConfigBaseModel { Id = Guid.NewGuid() }, Actor)), "DeviceNotFound");
        }
    }
}
