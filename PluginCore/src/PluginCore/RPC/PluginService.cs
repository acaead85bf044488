/*
 * Typed client for the BIM service calls: listing sites, buildings and models, reading export
 * settings, validating the selection and the user, reserving upload slots, and uploading levels
 * and fragments. Each method hands the inherited Call its own name through nameof, with its
 * arguments in an anonymous object whose property names equal the parameter names. Renaming a
 * method or a parameter therefore changes what is sent.
 */
using System.Collections.Generic;

namespace PluginCore.RPC
{
    /// <summary>
    /// Upload calls of the BIM service.
    /// </summary>
    public class PluginService : CADClient
    {
        /// <summary>
        /// All connection state lives in CADClient; this constructor only forwards its arguments.
        /// </summary>
        public PluginService(string auth, CADServiceCommandsCADProgramEnum program, string serviceUrl) : base(auth, program, serviceUrl)
        {
        }

        public List<ViewSite> GetUserSites()
        {
            // An empty anonymous object serves as the argument set for calls that take no
            // parameters.
            return Call<List<ViewSite>>(nameof(GetUserSites), new { });
        }

        public List<ViewBuilding> GetSiteBuildings(int siteId)
        {
            return Call<List<ViewBuilding>>(nameof(GetSiteBuildings), new { siteId });
        }

        public List<ViewBuildingModel> GetBuildingModels(int buildingId)
        {
            return Call<List<ViewBuildingModel>>(nameof(GetBuildingModels), new { buildingId });
        }

        public ExportSettings GetExportSettings(int siteId, string fileId, string fileName, int modelId)
        {
            return Call<ExportSettings>(nameof(GetExportSettings), new { siteId, fileId, fileName, modelId });
        }

        public BuildingModelSelectionValidation ValidateBuildingModelSelection(int siteId, int buildingId, int buildingModelId, string fileId, string fileName)
        {
            return Call<BuildingModelSelectionValidation>(nameof(ValidateBuildingModelSelection), new { siteId, buildingId, buildingModelId, fileId, fileName });
        }

        public void ValidateUser()
        {
            // The result is discarded, so this method reports no outcome unless Call throws.
            Call<object>(nameof(ValidateUser), new { });
        }

        public List<string> CreateUploadSlots(int count, int siteId)
        {
            return Call<List<string>>(nameof(CreateUploadSlots), new { count, siteId });
        }

        /// <summary>
        /// The ten values are packed into one anonymous object in parameter order. The lists go as
        /// given, so null or empty lists reach Call unchanged.
        /// </summary>
        public void Upload(List<LevelInfo> levels, List<FragmentInfo> fragments, List<string> deletedFragmentExternalIDs, int buildingId, int buildingModelId,
            bool surroundingsOnly, string modelName, string fileName, string externalId, string siteProxyUrl)
        {
            Call<object>(nameof(Upload), new { levels, fragments, deletedFragmentExternalIDs, buildingId, buildingModelId, surroundingsOnly, modelName, fileName, externalId, siteProxyUrl });
        }
    }
}
