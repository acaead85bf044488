using System;
using System.Linq;
using TeklaShared.Common;

namespace Tekla2019.Upload.Wizard
{
    public static class Extension
    {
        /// <summary>
        /// Fetches previous selection from site
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        public static string GetPreviousGuid(this PublishingOptions options)
        {
            try
            {
                //get the previous fragment, for main upload, selection geometry is always correct
                //for sheets, it has to be unpacked for each sheet

                var service = options.GetService();

                var models = service.GetBuildingModels(options.BuildingID);
                var selectedModel = models.FirstOrDefault(x => x.ID == options.BuildingModelID);

                var fragment = selectedModel?.MainUpload;

                // Null when no model matches BuildingModelID or it has no main upload; otherwise
                // the geometry selection with its external ID stripped.
                return fragment != null ? ModelHelper.StripExternalID(fragment.GeometrySelection) : null;
            }
            catch (Exception e)
            {
                PluginCore.Logging.Logger.Instance.Log("Error", e);
                // Logged, then rethrown unchanged so callers still see the failure.
                throw;
            }
        }
    }
}
