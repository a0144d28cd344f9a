/*
 * Manages farm records for one application: lookups and paging go to the farm repository and are
 * mapped to response models, saves are checked for a unique code, and bulk deletes first set aside
 * farms that sites still reference. It also moves farms to and from Excel sheets. Export copies a
 * template workbook to a uniquely named file, fills one row per farm from row 2 on and returns it
 * as a memory stream. Import resolves the upload to a path inside the import folder, turns each
 * data row into a new farm and saves it. The column layout in MapDataToSheet and BuildFarmResult
 * must stay aligned so exported sheets read back the same way.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.BackgroundProcesses.ImportExport;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Mussurana.Business.Constants;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using GALREVAN.Musurana.Models.Common;
using GALREVAN.Musurana.Models.ImportExportModel;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Mussurana.Business
{
    /// <summary>
    /// Holds no state besides the three injected dependencies, so each call stands alone; its
    /// public methods are virtual so a subclass can override any step.
    /// </summary>
    public class FarmService : IFarmService
    {
        private readonly IFarmRepository _farmRepository;
        /// <summary>
        /// Used only to find which farms are referenced by sites before a bulk delete.
        /// </summary>
        private readonly ISiteRepository _iSiteRepository;
        /// <summary>
        /// Supplies the web root under which the export template folder is found.
        /// </summary>
        private readonly IWebHostEnvironment _environment;

        public FarmService(IFarmRepository farmRepository, ISiteRepository iSiteRepository, IWebHostEnvironment environment)
        {
            _farmRepository = farmRepository;
            _iSiteRepository = iSiteRepository;
            _environment = environment;
        }

        public virtual async Task<FarmResponseModel> GetByAliasAsync(Guid applicationId, string code)
        {
            // An int.MaxValue page size asks the repository for every matching farm in a single
            // page.
            var collection = await GetPageAsync(applicationId, new FarmQueryModel
            {
                PageSize = int.MaxValue,
                Code = code
            });
            if (!collection.Content.Any())
            {
                return null;
            }
            // Only a case-insensitive full match on the code is accepted. This returns null when
            // no farm whose code contains this one is such a match.
            return collection.Content.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        public virtual async Task<FarmResponseModel> GetByIdAsync(Guid id)
        {
            var entity = await _farmRepository.FindAsync(id);
            // Returns null rather than throwing when no farm has this id.
            return entity == null ? null : entity.AutoMap<Farm, FarmResponseModel>();
        }

        public virtual async Task<IEnumerable<FarmResponseModel>> GetAllByListIds(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Filters by id list only; the whole set comes back in one page because of the
            // int.MaxValue page size.
            var queryModel = new FarmQueryModel
            {
                PageSize = int.MaxValue,
                Ids = ids
            };
            var page = await GetPageAsync(applicationId, queryModel);
            return page.Content;
        }

        public virtual async Task<IEnumerable<FarmResponseModel>> GetAllByOrganizationAsync(Guid applicationId, Guid orgId)
        {
            var entities = await _farmRepository.GetAllByOrganizationAsync(applicationId, orgId);
            return entities.AutoMap<Farm, FarmResponseModel>();
        }

        public virtual async Task<Pagination<FarmResponseModel>> GetPageAsync(Guid applicationId, FarmQueryModel queryModel)
        {
            var page = await _farmRepository.GetPageAsync(applicationId, queryModel);
            return page.AutoMap<Farm, FarmResponseModel>();
        }

        public virtual async Task<IEnumerable<FarmResponseModel>> GetAllAsync(Guid applicationId, FarmQueryModel queryModel)
        {
            // The result is materialised into a list before mapping, so the repository query runs
            // once here.
            var entities = (await _farmRepository.GetAllAsync(applicationId, queryModel)).ToList();
            return entities.AutoMap<Farm, FarmResponseModel>();
        }

        public virtual async Task<Farm> SaveAsync(Guid applicationId, Farm entity, Guid actorId)
        {
            // For example, saving a new farm whose Id is Guid.Empty with code "F01" fails when any
            // farm already has "F01" or "f01"; IsCodeAvailable treats codes case-insensitively.
            if (!await IsCodeAvailable(applicationId, entity.Code, entity.Id))
                throw new ArgumentException(IFarmService.MessageCodeExists);
            return await _farmRepository.SaveAsync(applicationId, entity, actorId);
        }

        public virtual async Task<Farm> DeleteAsync(Guid applicationId, Guid id)
        {
            return await _farmRepository.DeleteAsync(applicationId, id);
        }

        public virtual async Task<IEnumerable<CustomResponseDeleteModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Collects one result per farm: in-use farms as "Failed" and deleted ones as
            // "Success"; an id that is neither in use nor returned by the repository gets no
            // entry.
            var result = new List<CustomResponseDeleteModel>();

            // Reuses the array when the caller already passed one, so the sequence is enumerated
            // only once.
            var arrayIds = ids as Guid[] ?? ids.ToArray();
            var listDeletedIds = arrayIds.Distinct();

            // Returns null when no site refers to any of the ids, which the check below handles
            // along with an empty result.
            var resultBeingUsed = await ListBeingUsedBySite(applicationId, arrayIds);

            if (resultBeingUsed != null && resultBeingUsed.Any())
            {
                // Removes in-use farms from the delete set, so a farm referenced by a site is
                // never deleted; with ids {A, B, C} and A in use, only B and C are passed on.
                listDeletedIds = listDeletedIds.Except(resultBeingUsed.Select(s => s.Id).ToList());

                foreach (var item in resultBeingUsed)
                {
                    result.Add(new CustomResponseDeleteModel
                    {
                        Id = item.Id,
                        Name = item.Name,
                        ErrorCode = "Failed",
                        ErrorMessage = IFarmService.MessageFarmIsBeingUsed
                    });
                }
            }

            // Runs even when every id was in use, with an empty set in that case.
            var resultDeleted = await _farmRepository.DeleteManyAsync(applicationId, listDeletedIds);

            if (resultDeleted.Any())
            {
                foreach (var item in resultDeleted)
                {
                    result.Add(new CustomResponseDeleteModel
                    {
                        Id = item.Id,
                        Name = item.Name,
                        ErrorCode = "Success",
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// A code is free when no farm matches it case-insensitively. When one does match, a new
        /// entity (Id equal to Guid.Empty) is refused, and an existing entity passes only if the
        /// match is itself, so renaming farm X to its own code is allowed but to farm Y's code is
        /// not.
        /// </summary>
        private async Task<bool> IsCodeAvailable(Guid applicationId, string alias, Guid? id)
        {
            var currentFarm = await GetByAliasAsync(applicationId, alias);
            if (currentFarm == null)
                return true;
            if (id.HasValue && id.Value == Guid.Empty)
                return false;
            return currentFarm.Id == id;
        }

        protected virtual async Task<IEnumerable<FarmResponseModel>> ListBeingUsedBySite(Guid applicationId, IEnumerable<Guid> farmIds)
        {
            // A farm may be referenced by several sites, so the farm ids taken from the sites can
            // repeat.
            var listSite = await _iSiteRepository.GetAllByListFarmIdsAsync(applicationId, farmIds);
            if (listSite.Any())
            {
                // Looks up the referenced farms again so the caller gets their names for the
                // failure messages.
                return await GetAllByListIds(applicationId, listSite.Select(x => x.FarmId.Value).ToArray());
            }

            return null;
        }

        /// <summary>
        /// The template is never written to: it is copied to a file named with a fresh Guid, and
        /// only the copy is filled, streamed and then deleted. The Guid keeps parallel exports from
        /// sharing a file.
        /// </summary>
        public virtual async Task<MemoryStream> ExportFile(Guid applicationId, FarmQueryModel queryModel)
        {
            var rootPath = _environment.WebRootPath;
            var pathFolder = FileFlowContants.TemplatePath;
            var templateFile = Path.Combine(rootPath, pathFolder, "TemplateFileFarms.xlsx");
            var virtualFile = Path.Combine(rootPath, pathFolder, $"Virtual_{Guid.NewGuid()}_TemplateFileFarms.xlsx");

            var entities = (await _farmRepository.GetAllAsync(applicationId, queryModel)).ToList();

            ExcelFileHandler handler = null;
            try
            {
                // Unlike GetTemplateFile, this copy does not overwrite, so an existing file with
                // the same name makes the copy throw.
                File.Copy(templateFile, virtualFile);
                handler = new ExcelFileHandler(virtualFile, FileMode.Open);
                handler.DefaultConfigureExcel();
                handler.GetWorksheet(0);
                MapDataToSheet(handler, entities);
                return handler.SaveMemoryStream();
            }
            catch (Exception ex)
            {
                // Every failure, including a missing template, reaches the caller as an
                // ArgumentException that keeps the original as its inner exception.
                throw new ArgumentException(ex.Message, ex);
            }
            finally
            {
                // The handler is disposed before the copy is deleted, and this runs whether the
                // export succeeded or threw.
                handler?.Dispose();
                File.Delete(virtualFile);
            }
        }

        private string GetFieldValueText(string fieldName, List<MetaField> metadata)
        {
            // Matches the field name exactly and case-sensitively, and yields an empty string when
            // the field is missing or its text is null.
            return metadata.FirstOrDefault(x => x.FieldName == fieldName)?.FieldValueTexts ?? "";
        }

        /// <summary>
        /// Builds the storage path for an upload inside the import folder under the application's
        /// base directory, creating that folder first if needed.
        /// </summary>
        public static string GetPathByFile(IFormFile source)
        {
            var rootPath = AppDomain.CurrentDomain.BaseDirectory;
            var pathFolder = FileFlowContants.Import;

            string virtualPath = Path.Combine(rootPath, pathFolder);
            if (!Directory.Exists(virtualPath))
            {
                Directory.CreateDirectory(virtualPath);
            }

            // An empty or missing upload is rejected before any path is built.
            if (source == null || source.Length <= 0)
            {
                throw new FileLoadException("File Upload Error");
            }
            // Only the file-name part of the client-supplied name is kept, dropping any directory
            // part it carried.
            var fileName = Path.GetFileName(source.FileName);
            if (string.IsNullOrEmpty(fileName))
            {
                throw new FileLoadException("File Upload Error");
            }
            var basePath = Path.GetFullPath(virtualPath);
            // The trailing separator makes the prefix check below exact: without it a folder named
            // "Import2" would also start with "…/Import".
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // Rejects any name that, once resolved, lands outside the import folder.
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new FileLoadException("File Upload Error");
            }
            return fullPath;
        }

        public async Task<int> ImportFileExcel(Guid applicationId, ImportExcelModel model, RequestUser actor)
        {
            // Throws FileLoadException before the try block, so a rejected upload is not wrapped
            // in ArgumentException.
            var fullPath = GetPathByFile(model.File);

            ExcelFileHandler handler = null;
            try
            {
                handler = new ExcelFileHandler(fullPath, model.File);
                handler.DefaultConfigureExcel();
                var worksheet = handler.GetWorksheet(0);
                // This counts the used rows, blank ones between them included. Row 1 is the header,
                // so data is read from row 2 up to that count; blank rows are skipped as blank codes.
                var totalRow = worksheet.Range.Rows.Count();
                var farmList = new List<Farm>();
                // For example, with a count of 5 the loop reads rows 2 to 5 and can create at most
                // four farms.
                for (int row = 2; row < totalRow + 1; row++)
                {
                    var farm = await BuildFarmResult(applicationId, worksheet.Range, row);
                    if (farm == null)
                        continue;
                    farmList.Add(farm);
                    // Each farm is saved as soon as its row is read, so if a later row throws, the
                    // farms saved before it stay saved.
                    await _farmRepository.SaveAsync(applicationId, farm, actor.UserId);
                }

                // The count covers only rows that produced a new farm; blank rows and existing
                // codes are not counted.
                return farmList.Count;
            }
            catch (Exception ex)
            {
                throw new ArgumentException(ex.Message, ex);
            }
            finally
            {
                handler?.Dispose();
                // The uploaded file is removed whether the import succeeded or failed.
                File.Delete(fullPath);
            }
        }

        /// <summary>
        /// Returns the empty template, headers only, by streaming a temporary copy so the template
        /// file itself is left unchanged.
        /// </summary>
        public async Task<MemoryStream> GetTemplateFile()
        {
            var rootPath = _environment.WebRootPath;
            var pathFolder = FileFlowContants.TemplatePath;
            var templateFile = Path.Combine(rootPath, pathFolder, "TemplateFileFarms.xlsx");
            var virtualFile = Path.Combine(rootPath, pathFolder, $"Virtual_{Guid.NewGuid()}_TemplateFileFarms.xlsx");
            ExcelFileHandler handler = null;
            try
            {
                // Overwrites an existing copy of the same name instead of failing.
                File.Copy(templateFile, virtualFile, true);
                handler = new ExcelFileHandler(virtualFile, FileMode.Open);
                handler.DefaultConfigureExcel();
                handler.GetWorksheet(0);
                return handler.SaveMemoryStream();
            }
            catch (Exception ex)
            {
                throw new ArgumentException(ex.Message, ex);
            }
            finally
            {
                handler?.Dispose();
                File.Delete(virtualFile);
            }
        }

        /// <summary>
        /// Reads one sheet row using the same column positions that MapDataToSheet writes, with
        /// column 11 as K and column 23 as W. Columns 3, 4 and 6 (field, product and farm area on
        /// export) are not read back.
        /// </summary>
        private async Task<Farm> BuildFarmResult(Guid applicationId, IRange range, int row)
        {
            // A blank code in column 1 marks a row with no farm, and the row is skipped.
            if (string.IsNullOrEmpty(range[row, 1].Text)) return null;
            var farm = await _farmRepository.FindByCodeAsync(applicationId, range[row, 1].Text);
            // A row whose code already exists is skipped, not used to update the stored farm, so
            // importing an exported sheet changes nothing for farms already present.
            if (farm != null) return null;
            var metadata = new List<MetaField>
            {
                new MetaField
                {
                    // Each metadata entry gets a new Id, and its value is kept as the cell's
                    // display text without any parsing.
                    FieldName = "ProductArea",
                    FieldValues = range[row,11].Text,
                    Id = Guid.NewGuid()
                },
                new MetaField
                {
                    FieldName = "TotalInvestment",
                    FieldValues = range[row,12].Text,
                    Id = Guid.NewGuid()
                },
                new MetaField
                {
                    FieldName = "NumOfLaborerRegular",
                    FieldValues = range[row,13].Text,
                    Id = Guid.NewGuid()
                },
                new MetaField
                {
                    FieldName = "NumOfLaborerNotRegular",
                    FieldValues = range[row,14].Text,
                    Id = Guid.NewGuid()
                },
                new MetaField
                {
                    FieldName = "HasCertificate",
                    FieldValues = range[row,15].Text.ToLower() == "có giấy chứng nhận ktt" ? "true" : "false",
                    Id = Guid.NewGuid()
                },
                new MetaField
                {
                    FieldName = "NonAgriculturalActivitiesCombined",
                    FieldValues = range[row,17].Text,
                    Id = Guid.NewGuid()
                },
                new MetaField
                {
                    FieldName = "InputSupplyLink",
                    FieldValues = range[row,18].Text,
                    Id = Guid.NewGuid()
                },
                new MetaField
                {
                    FieldName = "OutputSupplyLink",
                    FieldValues = range[row,19].Text,
                    Id = Guid.NewGuid()
                }
            };

            // IsActive is true only when column 16 holds the same label that export writes for an
            // active farm, compared without regard to case; any other text, blank included, gives
            // false.
            return new Farm
            {
                Code = range[row, 1].Text,
                Name = range[row, 2].Text,
                OrganizationName = range[row, 5].Text,
                ProvinceName = range[row, 7].Text,
                DistrictName = range[row, 8].Text,
                WardName = range[row, 9].Text,
                Address = range[row, 10].Text,
                IsActive = range[row, 16].Text.ToLower() == "hoạt động",
                Description = range[row, 20].Text,
                OwnerName = range[row, 21].Text,
                OwnerPhoneNumber = range[row, 22].Text,
                OwnerEmail = range[row, 23].Text,
                MetadataObj = metadata
            };
        }

        /// <summary>
        /// Writes farm i to sheet row i + 2, so the first farm goes to row 2 below the header row,
        /// and overwrites those cells.
        /// </summary>
        private void MapDataToSheet(ExcelFileHandler handler, List<Farm> farms)
        {
            var ws = handler.GetWorksheet(0);
            // Three cell styles are created once and shared by every row; numeric columns K to N
            // and the status in P use the centred style.
            var cellStyle = handler.CreateStyleTableRowCenter();
            var cellStyleLeft = handler.CreateStyleTableRowLeft();
            var cellStyleRight = handler.CreateStyleTableRowRight();
            for (var i = 0; i < farms.Count; i++)
            {
                ws.Range[$"A{i + 2}"].Text = farms[i].Code;
                ws.Range[$"A{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"B{i + 2}"].Text = farms[i].Name;
                ws.Range[$"B{i + 2}"].CellStyle = cellStyleLeft;

                // C and F are filled from the field's value text via GetFieldValueText, while the
                // other metadata columns use GetMetaFieldValue.
                ws.Range[$"C{i + 2}"].Text = GetFieldValueText("ActivityField", farms[i].MetadataObj);//ten linh vuc
                ws.Range[$"C{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"D{i + 2}"].Text = farms[i].MetadataObj.GetMetaFieldValue("ProductName");//ten san pham
                ws.Range[$"D{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"E{i + 2}"].Text = farms[i].OrganizationName;
                ws.Range[$"E{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"F{i + 2}"].Text = GetFieldValueText("FarmArea", farms[i].MetadataObj);
                ws.Range[$"F{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"G{i + 2}"].Text = farms[i].ProvinceName;
                ws.Range[$"G{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"H{i + 2}"].Text = farms[i].DistrictName;
                ws.Range[$"H{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"I{i + 2}"].Text = farms[i].WardName;
                ws.Range[$"I{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"J{i + 2}"].Text = farms[i].Address;
                ws.Range[$"J{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"K{i + 2}"].Text = farms[i].MetadataObj.GetMetaFieldValue("ProductArea");
                ws.Range[$"K{i + 2}"].CellStyle = cellStyle;

                ws.Range[$"L{i + 2}"].Text = farms[i].MetadataObj.GetMetaFieldValue("TotalInvestment");
                ws.Range[$"L{i + 2}"].CellStyle = cellStyle;

                ws.Range[$"M{i + 2}"].Text = farms[i].MetadataObj.GetMetaFieldValue("NumOfLaborerRegular");
                ws.Range[$"M{i + 2}"].CellStyle = cellStyle;

                ws.Range[$"N{i + 2}"].Text = farms[i].MetadataObj.GetMetaFieldValue("NumOfLaborerNotRegular");
                ws.Range[$"N{i + 2}"].CellStyle = cellStyle;

                // Only the stored string "true" gives the label that import turns back into
                // "true"; anything else, a missing field included, gives the other label.
                ws.Range[$"O{i + 2}"].Text = farms[i].MetadataObj.GetMetaFieldValue("HasCertificate") == "true" ? "Có giấy chứng nhận KTT" : "Không có giấy chứng nhận KTT";
                ws.Range[$"O{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"P{i + 2}"].Text = farms[i].IsActive ? "Hoạt động" : "Không hoạt động";
                ws.Range[$"P{i + 2}"].CellStyle = cellStyle;

                ws.Range[$"Q{i + 2}"].Text = farms[i].MetadataObj.GetMetaFieldValue("NonAgriculturalActivitiesCombined");
                ws.Range[$"Q{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"R{i + 2}"].Text = farms[i].MetadataObj.GetMetaFieldValue("InputSupplyLink");
                ws.Range[$"R{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"S{i + 2}"].Text = farms[i].MetadataObj.GetMetaFieldValue("OutputSupplyLink");
                ws.Range[$"S{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"T{i + 2}"].Text = farms[i].Description;
                ws.Range[$"T{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"U{i + 2}"].Text = farms[i].OwnerName;
                ws.Range[$"U{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"V{i + 2}"].Text = farms[i].OwnerPhoneNumber;
                ws.Range[$"V{i + 2}"].CellStyle = cellStyleLeft;

                ws.Range[$"W{i + 2}"].Text = farms[i].OwnerEmail;
                ws.Range[$"W{i + 2}"].CellStyle = cellStyleLeft;
            }
        }
    }
}
