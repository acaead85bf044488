using PluginCore.RPC;
using System;
using System.Linq;
using PluginCore;
using TeklaShared;
using TeklaShared.Common;

namespace Tekla2019.Upload.Wizard
{
    public static class Extension
    {
        public static string GetPreviousGuid(this PublishingOptions options)
        {
            try
            {
                var client = options.GetService();
                var m = client.GetBuildingModels(options.BuildingID);
                ViewBuildingModel mainBm = m.FirstOrDefault(x => x.ID == options.BuildingModelID);
                var mainUpload = mainBm?.MainUpload;
                return mainUpload != null ? ModelHelper.StripExternalID(mainUpload.GeometrySelection) : null;
            }
            catch (Exception e)
            {
                PluginCore.Logging.Logger.Instance.Log("Error", e, false);
                throw;
            }
        }
    }
}
