/*
 * Calls the Box service for one project. The constructor puts authorization, program and project
 * id into the headers sent with every call, and each method posts its parameters under its own
 * name.
 */
using System.Collections.Generic;

namespace PluginCore.RPC
{
    /// <summary>
    /// Client of the Box service for one project.
    /// </summary>
    public class BoxCADServiceClient : BaseClient
    {
        public BoxCADServiceClient(string auth, int projectId, BoxCADServiceCADProgramEnum program, string serviceUrl) : base(serviceUrl)
        {
            Headers["Authorization"] = auth;
            Headers["Program"] = program.ToString();
            // The id is sent as decimal text; Program is the enum member's name.
            Headers["ProjectID"] = projectId.ToString();
        }

        public List<BoxCADFile> GetFiles(List<KeyValueStringString> validationInfo, bool exportMain, string modelName, int buildingModelId, int buildingBaseId)
        {
            // nameof ties the endpoint to the method name and the anonymous object ties the JSON
            // keys to the parameter names, so renaming either changes what the server receives.
            return Call<List<BoxCADFile>>(nameof(GetFiles), new { validationInfo, exportMain, modelName, buildingModelId, buildingBaseId });
        }

        public ValidationResult ValidateFiles3(List<BoxCADFile> files, List<string> deletedDUIDs, int buildingBaseId, bool isPreValidation = true)
        {
            return Call<ValidationResult>(nameof(ValidateFiles3), new { files, deletedDUIDs, buildingBaseId, isPreValidation });
        }

        public int? CreateNewLogEntry(string message)
        {
            // Null when the reply carries no Value.
            return Call<int?>(nameof(CreateNewLogEntry), new { message });
        }

        public BoxCADSettings GetSettingsFromSiteRightID(int adminSiteRightsId, int buildingModelId)
        {
            return Call<BoxCADSettings>(nameof(GetSettingsFromSiteRightID), new { adminSiteRightsId, buildingModelId });
        }

        public BoxCADUploadData GetUploadData2(List<KeyValueStringString> drawings, bool exportMain, string fileName, int? buildingModelId, int buildingBaseId)
        {
            return Call<BoxCADUploadData>(nameof(GetUploadData2), new { drawings, exportMain, fileName, buildingModelId, buildingBaseId });
        }

        public BoxCommentProjectSetting GetBoxCommentProject(int projectID)
        {
            return Call<BoxCommentProjectSetting>(nameof(GetBoxCommentProject), new { projectID });
        }

        public void BoxCADErrorReport(BoxCADErrorLogEntry entry)
        {
            // The result is discarded, but a server error still throws ServerException, since this
            // client keeps the base HandleServerError.
            Call<object>(nameof(BoxCADErrorReport), new { entry });
        }
    }
}
