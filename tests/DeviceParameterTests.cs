/*
 * Exercises the device parameter service against the shared test database through the ServiceTest
 * helpers. Each test runs under a fresh application id, so counts and pages start from zero. One
 * test takes parameters through save, read, update, paging and deletion. The other expects a code
 * that differs only in case, and an unknown id, to be refused with ArgumentException messages.
 */
namespace GALREVAN.Mussurana.Business.Tests
{
    [Collection("Postgres")]
    public class DeviceParameterTests : ServiceTest
    {
        public DeviceParameterTests(PostgresFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Saves a new parameter whose name equals its code, with the unit fixed to "°C", and
        /// returns what the service hands back.
        /// </summary>
        private Task<DeviceParameter> NewParameter(string code) =>
            Parameters(s => s.SaveAsync(App, new DeviceParameter { Code = code, Name = code, Unit = "°C" }, Actor));

        [Fact]
        public async Task ManageDeviceParameters_SaveReadListAndDelete()
        {
            var temperature = await NewParameter("TEMP");
            var humidity = await NewParameter("HUM");
            var ph = await NewParameter("PH");

            Assert.Equal(("TEMP", "°C", App), ((await Parameters(s => s.GetByIdAsync(App, temperature.Id))).Code, temperature.Unit, temperature.ApplicationId));
            // A read with the right id but a different application id is expected to return null,
            // so lookups are bound to the application too.
            Assert.Null(await Parameters(s => s.GetByIdAsync(Guid.NewGuid(), temperature.Id)));
            await Parameters(s => s.SaveAsync(App, new DeviceParameter { Id = temperature.Id, Code = "TEMP", Name = "Temperature" }, Actor));
            Assert.Equal("Temperature", (await Parameters(s => s.GetByIdAsync(App, temperature.Id))).Name);
            // Three, because the application id is new for this test and only the three parameters
            // above were saved under it.
            Assert.Equal(3, (await Parameters(s => s.GetPageAsync(App, new DeviceParameterQueryModel()))).TotalRecords);

            await Parameters(s => s.DeleteAsync(App, temperature.Id));
            Assert.Null(await Parameters(s => s.GetByIdAsync(App, temperature.Id)));
            // Bulk delete is expected to return one entry per removed id, two here, leaving the
            // application with no parameters.
            Assert.Equal(2, (await Parameters(s => s.DeleteManyAsync(App, new[] { humidity.Id, ph.Id }))).Count());
            Assert.Empty((await Parameters(s => s.GetPageAsync(App, new DeviceParameterQueryModel()))).Content);
        }

        [Fact]
        public async Task SaveAndDelete_RefuseADuplicateCodeAndAnUnknownParameter()
        {
            await NewParameter("DUP-P");
            for (var i = 10; i < 30; i++)
            {
                await NewParameter("DUP-P-" + i);
            }

            // The twenty saved codes that start with DUP-P sit beside the exact one. "dup-p"
            // differs from DUP-P only in case and is still expected to be refused.
            await Refused(() => NewParameter("dup-p"), "CodeExists");
            await Refused(() => Parameters(s => s.DeleteAsync(App, Guid.NewGuid())), "DeviceParameterNotFound");
        }
    }
}
