/*
 * Builds device response models on top of the device repository and checks saves before they reach
 * it. Reads first get a page of device ids from the repository, then load each id through
 * GetByIdAsync, which uses the repository's cached lookup and attaches the device template. A save
 * is refused when another device of the application already has the same code or serial, found by
 * searching pages filtered on those values.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Mussurana.Models;

namespace GALREVAN.Mussurana.Business
{
    public class DeviceService : IDeviceService
    {
        private readonly IDeviceRepository _iDeviceRepository;
        private readonly IDeviceTemplateService _deviceTemplateService;
        private readonly ISiteService _siteService;

        public DeviceService(
            IDeviceRepository iDeviceRepository,
            IDeviceTemplateService deviceTemplateService,
            ISiteService siteService)
        {
            _iDeviceRepository = iDeviceRepository;
            _deviceTemplateService = deviceTemplateService;
            _siteService = siteService;
        }

        /// <summary>
        /// The repository's Code filter is a case-insensitive substring match, so searching "AB"
        /// also returns "ABC". The exact, case-insensitive match is picked here, and null is
        /// returned when there is none.
        /// </summary>
        protected virtual async Task<DeviceResponseModel?> FindByAliasAsync(Guid applicationId, string code)
        {
            var response = await GetPageAsync(applicationId, new DeviceQueryModel
            {
                PageSize = int.MaxValue,
                Code = code
            });

            if (!response.Content.Any())
            {
                return null;
            }

            return response.Content.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Applies the same two-step match as FindByAliasAsync to Serial.
        /// </summary>
        public virtual async Task<DeviceResponseModel?> GetBySerialAsync(Guid applicationId, string serial)
        {
            var response = await GetPageAsync(applicationId, new DeviceQueryModel
            {
                PageSize = int.MaxValue,
                Serial = serial
            });

            if (!response.Content.Any())
            {
                return null;
            }

            return response.Content.FirstOrDefault(x => x.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns null when the device is missing or soft-deleted. Otherwise it returns the mapped
        /// model, and TemplateObj is filled by a template lookup only when TemplateId is set.
        /// </summary>
        public virtual async Task<DeviceResponseModel?> GetByIdAsync(Guid id)
        {
            var entity = await _iDeviceRepository.FindAsync(id);
            if (entity == null) return null;

            var result = entity.AutoMap<Device, DeviceResponseModel>();

            if (!result.TemplateId.HasValue) return result;

            var template = await _deviceTemplateService.GetByIdAsync(result.TemplateId.Value);
            result.TemplateObj = template;

            return result;
        }

        /// <summary>
        /// Issues one GetByIdAsync per id on the page, keeping the page order. Ids whose lookup
        /// returns null are left out of the content, while TotalRecords still comes from the id
        /// page.
        /// </summary>
        public virtual async Task<Pagination<DeviceResponseModel>> GetPageAsync(Guid applicationId, DeviceQueryModel queryModel)
        {
            var idsPage = await _iDeviceRepository.GetAllDeviceIdsAsync(applicationId, queryModel);

            var content = new List<DeviceResponseModel>();
            foreach (var id in idsPage.Content)
            {
                var item = await GetByIdAsync(id);
                if (item != null)
                {
                    content.Add(item);
                }
            }

            return new Pagination<DeviceResponseModel>(content, idsPage.TotalRecords, idsPage.CurrentPage, idsPage.PageSize);
        }

        public virtual async Task<IEnumerable<DeviceResponseModel>> GetAllByTemplateAsync(Guid applicationId, Guid tempId)
        {
            return (await GetPageAsync(applicationId, new DeviceQueryModel
            {
                PageSize = int.MaxValue,
                TemplateId = tempId
            })).Content;
        }

        public virtual async Task<IEnumerable<DeviceResponseModel>> GetAllBySiteAsync(Guid applicationId, Guid siteId)
        {
            return (await GetPageAsync(applicationId, new DeviceQueryModel
            {
                PageSize = int.MaxValue,
                SiteId = siteId
            })).Content;
        }

        /// <summary>
        /// Runs one single-page query for each site of the farm and joins the results; a null or
        /// empty site list gives an empty list.
        /// </summary>
        public virtual async Task<IEnumerable<DeviceResponseModel>> GetAllByFarmAsync(Guid applicationId, Guid farmId)
        {
            var result = new List<DeviceResponseModel>();
            var listSite = await _siteService.GetAllByFarmAsync(applicationId, farmId);
            if (listSite != null && listSite.Any())
            {
                foreach (var site in listSite)
                {
                    var page = await GetPageAsync(applicationId, new DeviceQueryModel
                    {
                        PageSize = int.MaxValue,
                        SiteId = site.Id
                    });
                    if (page != null && page.Content != null && page.Content.Any())
                    {
                        result.AddRange(page.Content.ToList());
                    }
                }
            }

            return result.Distinct().ToList();
        }

        public virtual async Task<Device> SaveAsync(Guid applicationId, Device entity, Guid actorId)
        {
            // The code is checked before the serial, so a device that clashes on both reports the
            // code error.
            if (!await IsCodeAvailable(applicationId, entity.Code, entity.Id)) throw new ArgumentException(IDeviceService.MessageCodeExists);
            if (!await IsSerialAvailable(applicationId, entity.Serial, entity.Id)) throw new ArgumentException(IDeviceService.MessageSerialExists);

            return await _iDeviceRepository.SaveAsync(applicationId, entity, actorId);
        }

        /// <summary>
        /// Loads the stored device and replaces only its threshold configuration. It then goes
        /// through the full SaveAsync, so the code and serial checks and the repository's
        /// application check all run again.
        /// </summary>
        public virtual async Task<Device> PatchDeviceConfigAsync(Guid applicationId, DeviceConfigBaseModel configModel, Guid actorId)
        {
            var entity = await _iDeviceRepository.FindAsync(configModel.Id);
            if (entity == null)
            {
                throw new ArgumentException(IDeviceService.MessageDeviceNotFound);
            }

            entity.ThresholdConfigObjs = configModel.ThresholdConfigObjs;
            
            return await SaveAsync(applicationId, entity, actorId);
        }

        public virtual async Task<Device> DeleteAsync(Guid applicationId, Guid id)
        {
            return await _iDeviceRepository.DeleteAsync(applicationId, id);
        }

        public virtual async Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return await _iDeviceRepository.DeleteManyAsync(applicationId, ids);
        }

        #region Private

        /// <summary>
        /// A code is free when no exact match exists. For a new device, with a null or empty id,
        /// any match blocks it; for an existing device, the match must be that same device, so
        /// saving device X with its unchanged code passes.
        /// </summary>
        protected virtual async Task<bool> IsCodeAvailable(Guid applicationId, string alias, Guid? id)
        {
            var exist = await FindByAliasAsync(applicationId, alias);
            if (exist == null) return true;
            if (id == null || id == Guid.Empty) return false;
            return exist.Id == id;
        }

        /// <summary>
        /// Applies the same rules as IsCodeAvailable to the serial.
        /// </summary>
        protected virtual async Task<bool> IsSerialAvailable(Guid applicationId, string serial, Guid? id)
        {
            var exist = await GetBySerialAsync(applicationId, serial);
            if (exist == null) return true;
            if (id == null || id == Guid.Empty) return false;
            return exist.Id == id;
        }
        #endregion
    }
}
