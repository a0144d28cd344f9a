/*
 * Declares the farm service contract: reads return FarmResponseModel views, while saving and
 * single deletion return the Farm entity. It adds file export to a MemoryStream, import that
 * returns an int, and a template download.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;
using GALREVAN.Musurana.Models.Common;
using GALREVAN.Musurana.Models.ImportExportModel;

namespace GALREVAN.Mussurana.Business
{
    public interface IFarmService
    {
        /// <summary>
        /// Interface constants are shared by every implementer and caller as
        /// IFarmService.MessageFarmNotFound and so on.
        /// </summary>
        public const string MessageFarmNotFound = "FarmNotFound";
        public const string MessageCodeExists = "CodeExists";
        public const string MessageFarmIsBeingUsed = "FarmIsBeingUsed";

        /// <summary>
        /// Takes only the farm id, with no application id, like the repository's FindAsync.
        /// </summary>
        Task<FarmResponseModel?> GetByIdAsync(Guid id);
        Task<Pagination<FarmResponseModel>> GetPageAsync(Guid applicationId, FarmQueryModel queryModel);
        Task<IEnumerable<FarmResponseModel>> GetAllAsync(Guid applicationId, FarmQueryModel queryModel);
        Task<IEnumerable<FarmResponseModel>> GetAllByOrganizationAsync(Guid applicationId, Guid orgId);
        Task<Farm?> SaveAsync(Guid applicationId, Farm entity, Guid actorId);
        Task<Farm?> DeleteAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Yields CustomResponseDeleteModel items instead of the deleted entities.
        /// </summary>
        Task<IEnumerable<CustomResponseDeleteModel>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids);
        Task<MemoryStream> ExportFile(Guid applicationId, FarmQueryModel queryModel);
        /// <summary>
        /// Takes the acting RequestUser, whereas SaveAsync takes only an actor id.
        /// </summary>
        Task<int> ImportFileExcel(Guid applicationId, ImportExcelModel model, RequestUser actor);
        /// <summary>
        /// Needs no application id; the stream is nullable.
        /// </summary>
        Task<MemoryStream?> GetTemplateFile();
    }
}
