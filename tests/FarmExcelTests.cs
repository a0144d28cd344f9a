/*
 * Round-trips farms through the farm service's Excel export and import, reading workbooks with
 * ClosedXML. FullFarm saves a farm whose fields and metadata line up with FullRow column by
 * column. An exported row can then be compared with FullRow directly, and an imported farm checked
 * field by field against it. Headers are compared with the template workbook kept under
 * wwwroot/TemplateFile. Several tests also expect no "Virtual_" working copies to be left behind
 * in that folder.
 */
using ClosedXML.Excel;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Musurana.Models.ImportExportModel;
using Microsoft.AspNetCore.Http;

namespace GALREVAN.Mussurana.Business.Tests
{
    [Collection("Postgres")]
    public class FarmExcelTests : ServiceTest
    {
        /// <summary>
        /// Resolved from the test output directory, so the template workbook must be copied there
        /// with the build.
        /// </summary>
        private static readonly string TemplateFolder = Path.Combine(AppContext.BaseDirectory, "wwwroot", "TemplateFile");

        // Columns A to W of a farm saved by FullFarm, as the export writes them.
        private static readonly string[] FullRow =
        {
            "EX-1", "Green Farm", "Trồng trọt", "Lúa", "HTX Xanh", "12 ha", "Tỉnh A", "Huyện B", "Xã C", "Thôn 1",
            "10", "500", "7", "3", "Có giấy chứng nhận KTT", "Không hoạt động", "Du lịch", "Giống", "Chợ", "Mô tả",
            "Chủ", "0900000000", "chu@example.com"
        };

        public FarmExcelTests(PostgresFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Columns C, D, F, K to N and Q to S come from metadata fields, not farm properties.
        /// ActivityField and FarmArea use FieldValueTexts while the rest use FieldValues.
        /// HasCertificate "true" and IsActive false have no literal column. FullRow[14] and
        /// FullRow[15] are the texts the export is expected to write for them.
        /// </summary>
        private Task<Farm> FullFarm() => NewFarm(FullRow[0], FullRow[1], x =>
        {
            (x.OrganizationName, x.ProvinceName, x.DistrictName, x.WardName, x.Address) = (FullRow[4], FullRow[6], FullRow[7], FullRow[8], FullRow[9]);
            (x.IsActive, x.Description, x.OwnerName, x.OwnerPhoneNumber, x.OwnerEmail) = (false, FullRow[19], FullRow[20], FullRow[21], FullRow[22]);
            x.MetadataObj = new List<MetaField>
            {
                new MetaField { FieldName = "ActivityField", FieldValueTexts = FullRow[2] },
                new MetaField { FieldName = "ProductName", FieldValues = FullRow[3] },
                new MetaField { FieldName = "FarmArea", FieldValueTexts = FullRow[5] },
                new MetaField { FieldName = "ProductArea", FieldValues = FullRow[10] },
                new MetaField { FieldName = "TotalInvestment", FieldValues = FullRow[11] },
                new MetaField { FieldName = "NumOfLaborerRegular", FieldValues = FullRow[12] },
                new MetaField { FieldName = "NumOfLaborerNotRegular", FieldValues = FullRow[13] },
                new MetaField { FieldName = "HasCertificate", FieldValues = "true" },
                new MetaField { FieldName = "NonAgriculturalActivitiesCombined", FieldValues = FullRow[16] },
                new MetaField { FieldName = "InputSupplyLink", FieldValues = FullRow[17] },
                new MetaField { FieldName = "OutputSupplyLink", FieldValues = FullRow[18] }
            };
        });

        /// <summary>
        /// Reads columns 1 to 23 (A to W) of one row as text. Empty cells come back as "", which is
        /// what the empty-row checks rely on.
        /// </summary>
        private static string[] Row(IXLWorksheet sheet, int row) =>
            Enumerable.Range(1, 23).Select(column => sheet.Cell(row, column).GetString()).ToArray();

        private static string[] TemplateHeader()
        {
            // The workbook is disposed on return, after the header strings have been copied into
            // the array.
            using var template = new XLWorkbook(Path.Combine(TemplateFolder, "TemplateFileFarms.xlsx"));
            return Row(template.Worksheet(1), 1);
        }

        /// <summary>
        /// Wraps the stream as an uploaded form file named "File" under the given file name, and
        /// returns the count the import reports as added.
        /// </summary>
        private Task<int> Import(Guid applicationId, Stream content, string fileName) =>
            Farms(s => s.ImportFileExcel(applicationId, new ImportExcelModel { File = new FormFile(content, 0, content.Length, "File", fileName) }, new RequestUser { UserId = Actor }));

        [Fact]
        public async Task ExportFile_WritesTheQueriedFarmsUnderTheTemplateHeader()
        {
            var farm = await FullFarm();
            await NewFarm("EX-2", "Blue Farm");
            await NewFarm("EX-3", "Not queried");

            // EX-3 shares the "EX-" code but its name lacks "farm", so both filters are expected
            // to apply together, leaving two rows.
            using var export = await Farms(s => s.ExportFile(App, new FarmQueryModel { Code = "EX-", ListTextSearch = new[] { "farm" } }));
            using var workbook = new XLWorkbook(export);
            var sheet = workbook.Worksheet(1);

            Assert.Equal(TemplateHeader(), Row(sheet, 1));
            // The order of the two rows is not asserted, so the codes are sorted before comparing.
            Assert.Equal(new[] { "EX-1", "EX-2" }, new[] { sheet.Cell(2, 1).GetString(), sheet.Cell(3, 1).GetString() }.OrderBy(x => x));
            // Compares the whole row of whichever line holds EX-1 with FullRow.
            Assert.Equal(FullRow, Row(sheet, sheet.Cell(2, 1).GetString() == "EX-1" ? 2 : 3));
            // Row 4 is expected empty, so the export writes exactly one row per matching farm.
            Assert.Equal("", sheet.Cell(4, 1).GetString());
            Assert.Equal("Unlicensed copy", workbook.Worksheets.Last().Name);
            // No "Virtual_" working copy should remain in the template folder after the export.
            Assert.Empty(Directory.GetFiles(TemplateFolder, "Virtual_*"));
        }

        [Fact]
        public async Task ImportFileExcel_AddsTheExportedFarmsToAnotherApplication()
        {
            await FullFarm();
            using var export = await Farms(s => s.ExportFile(App, new FarmQueryModel()));
            var target = Guid.NewGuid();

            // The export from App is imported into a new application id, so no code clashes and
            // exactly one farm is expected to be added.
            Assert.Equal(1, await Import(target, export, "farms.xlsx"));

            var farm = Assert.Single(await Farms(s => s.GetAllAsync(target, new FarmQueryModel())));
            Assert.Equal((FullRow[0], FullRow[1], FullRow[4], FullRow[6], FullRow[7], FullRow[8], FullRow[9]),
                (farm.Code, farm.Name, farm.OrganizationName, farm.ProvinceName, farm.DistrictName, farm.WardName, farm.Address));
            Assert.Equal((false, FullRow[19], FullRow[20], FullRow[21], FullRow[22]), (farm.IsActive, farm.Description, farm.OwnerName, farm.OwnerPhoneNumber, farm.OwnerEmail));
            // Metadata comes back through FieldValues by name. The certificate column is expected
            // to turn back into "true".
            Assert.Equal(new[] { FullRow[10], FullRow[11], FullRow[12], FullRow[13], "true", FullRow[16], FullRow[17], FullRow[18] },
                new[] { "ProductArea", "TotalInvestment", "NumOfLaborerRegular", "NumOfLaborerNotRegular", "HasCertificate", "NonAgriculturalActivitiesCombined", "InputSupplyLink", "OutputSupplyLink" }
                    .Select(name => farm.MetadataObj.First(x => x.FieldName == name).FieldValues));
            // The import is expected not to leave the uploaded file in an "Import" folder under
            // the base directory.
            Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "Import", "farms.xlsx")));
        }

        [Fact]
        public async Task ImportFileExcel_SkipsBlankCodesAndCodesTheApplicationHas()
        {
            await NewFarm("IM-1", "Existing");
            // Starting from the template keeps the header row the import expects.
            using var workbook = new XLWorkbook(Path.Combine(TemplateFolder, "TemplateFileFarms.xlsx"));
            var sheet = workbook.Worksheet(1);
            (sheet.Cell(2, 1).Value, sheet.Cell(2, 2).Value) = ("IM-1", "Existing again");
            sheet.Cell(3, 2).Value = "No code";
            (sheet.Cell(4, 1).Value, sheet.Cell(4, 2).Value, sheet.Cell(4, 16).Value) = ("IM-2", "New", "Hoạt động");
            using var upload = new MemoryStream();
            workbook.SaveAs(upload);

            Assert.Equal(1, await Import(App, upload, "skips.xlsx"));

            var farms = (await Farms(s => s.GetAllAsync(App, new FarmQueryModel()))).OrderBy(x => x.Code).ToList();
            // IM-1 keeps its name "Existing", so an existing code is skipped rather than
            // overwritten. IM-2 is expected active from the text written into column 16.
            Assert.Equal(new[] { ("IM-1", "Existing", true), ("IM-2", "New", true) }, farms.Select(x => (x.Code, x.Name, x.IsActive)));
            // An empty stream is expected to be refused with FileLoadException.
            await Assert.ThrowsAsync<FileLoadException>(() => Import(App, new MemoryStream(), "empty.xlsx"));
        }

        [Fact]
        public async Task ExportAndTemplate_LeaveTheWorkingCopyOfARequestStillRunningAlone()
        {
            // The working copy of an export that another request is still making.
            var inUse = Path.Combine(TemplateFolder, "Virtual_TemplateFileFarms.xlsx");
            // A file with known content stands where another request's working copy would be.
            // Export and template download are expected to leave it untouched.
            File.WriteAllText(inUse, "in use");
            try
            {
                using var export = await Farms(s => s.ExportFile(App, new FarmQueryModel()));
                using var template = await Farms(s => s.GetTemplateFile());
                Assert.Equal("in use", File.ReadAllText(inUse));
            }
            finally
            {
                // Deleted in finally so the "no Virtual_ files" checks in other tests still hold
                // if this test fails.
                File.Delete(inUse);
            }
        }

        [Fact]
        public async Task GetTemplateFile_ReturnsTheTemplateWorkbook()
        {
            using var template = await Farms(s => s.GetTemplateFile());
            using var workbook = new XLWorkbook(template);

            Assert.Equal(TemplateHeader(), Row(workbook.Worksheet(1), 1));
            // The template download is expected to hold the header row and no data rows.
            Assert.Equal("", workbook.Worksheet(1).Cell(2, 1).GetString());
            Assert.Empty(Directory.GetFiles(TemplateFolder, "Virtual_*"));
        }
    }
}
