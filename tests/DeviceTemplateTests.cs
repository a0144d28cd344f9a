/*
 * Tests the device template service: saving, reading by id, paging, text search, lookup by a list
 * of ids and deletion. It also checks refusals: a code that clashes, a save whose id is not found
 * under the given application, and a bulk delete of a template a device references. Each test
 * saves under its own application id from ServiceTest, so listings hold only that test's
 * templates.
 */
namespace GALREVAN.Mussurana.Business.Tests
{
    [Collection("Postgres")]
    public class DeviceTemplateTests : ServiceTest
    {
        public DeviceTemplateTests(PostgresFixture fixture) : base(fixture)
        {
        }

        private Task<DeviceTemplate> NewTemplate(string code, string? model = null) =>
            Templates(s => s.SaveAsync(App, new DeviceTemplate { Code = code, Name = code, Model = model }, Actor));

        [Fact]
        public async Task ManageDeviceTemplates_SaveReadListAndDelete()
        {
            var template = await NewTemplate("DT-1", "WX-100");
            var other = await NewTemplate("DT-2");

            // Unlike the parameter service, the template read takes only the id, with no
            // application id.
            var read = await Templates(s => s.GetByIdAsync(template.Id));
            Assert.Equal(("DT-1", "WX-100", App), (read.Code, read.Model, read.ApplicationId));
            await Templates(s => s.SaveAsync(App, new DeviceTemplate { Id = template.Id, Code = "DT-1", Name = "Renamed", Model = "WX-100" }, Actor));
            // Saving an existing id under another application id is expected to fail with
            // DeviceTemplateNotFound. The next assertion then confirms the stored name is still
            // the one from the save before it.
            await Refused(() => Templates(s => s.SaveAsync(Guid.NewGuid(), new DeviceTemplate { Id = template.Id, Code = "DT-1", Name = "Taken" }, Actor)), "DeviceTemplateNotFound");
            Assert.Equal("Renamed", (await Templates(s => s.GetByIdAsync(template.Id))).Name);
            // With a default query the page is expected to list DT-1 before DT-2.
            Assert.Equal("DT-1,DT-2", string.Join(",", (await Templates(s => s.GetPageAsync(App, new DeviceTemplateQueryModel()))).Content.Select(x => x.Code)));
            // "wx-1" matches only DT-1's model WX-100, and in lower case. So the search is
            // expected to cover the model field and ignore case.
            Assert.Equal("DT-1", Assert.Single((await Templates(s => s.GetPageAsync(App, new DeviceTemplateQueryModel { FullTextSearch = "wx-1" }))).Content).Code);
            Assert.Equal(other.Id, Assert.Single(await Templates(s => s.GetAllByListIds(App, new[] { other.Id }))).Id);

            Assert.Equal(template.Id, (await Templates(s => s.DeleteAsync(App, template.Id))).Id);
            Assert.Null(await Templates(s => s.GetByIdAsync(template.Id)));
        }

        [Fact]
        public async Task SaveAsync_RefusesACodeThatAnotherTemplateHolds()
        {
            await NewTemplate("DTC-1");
            for (var i = 10; i < 30; i++)
            {
                await NewTemplate("DTC-1-" + i);
            }

            await Refused(() => NewTemplate("dtc-1"), "CodeExists");
        }

        [Fact]
        public async Task DeleteManyAsync_KeepsTheTemplatesThatADeviceUses()
        {
            var used = await NewTemplate("DTM-1");
            var free = await NewTemplate("DTM-2");
            // The device links to `used` through its TemplateId and has no site, which is enough
            // for the template to count as in use.
            await NewDevice("DTM-D", null, used.Id);

            var result = (await Templates(s => s.DeleteManyAsync(App, new[] { used.Id, free.Id }))).ToList();

            Assert.Equal(2, result.Count);
            // The bulk delete reports per id rather than throwing. The template in use gets
            // ErrorCode "Failed" with the reason in ErrorMessage, and the free one gets "Success".
            Assert.Contains(result, x => x.Id == used.Id && x.ErrorCode == "Failed" && x.ErrorMessage == "DeviceTemplateIsBeingUsed");
            Assert.Contains(result, x => x.Id == free.Id && x.ErrorCode == "Success");
            // A single delete of the template still in use returns null instead of throwing, and
            // the next line shows the template remains.
            Assert.Null(await Templates(s => s.DeleteAsync(App, used.Id)));
            Assert.NotNull(await Templates(s => s.GetByIdAsync(used.Id)));
            Assert.Null(await Templates(s => s.GetByIdAsync(free.Id)));
        }
    }
}
