/*
 * Calls the BIM service with authorization and program headers, and turns three known server error
 * codes into their own exception types. Calls that return nothing discard the reply but still
 * throw on errors.
 */
namespace PluginCore.RPC
{
    /// <summary>
    /// Client of the BIM service for a CAD program.
    /// </summary>
    public class CADClient : BaseClient
    {
        public CADClient(string auth, CADServiceCommandsCADProgramEnum program, string serviceUrl) : base(serviceUrl)
        {
            Headers["Authorization"] = auth;
            Headers["Program"] = program.ToString();
        }

        /// <summary>
        /// Throwing here ends Call. Since the three types derive from ServerException, a catch of
        /// ServerException still catches them; for example, Error "InvalidInput" with Message "x"
        /// raises InvalidInputException("x"). Other codes return false, so the base throws a plain
        /// ServerException.
        /// </summary>
        public override bool HandleServerError(string result, string message)
        {
            switch (result)
            {
                case "UnknownAuthentication":
                    throw new UnknownAuthenticationException(message);
                case "InvalidInput":
                    throw new InvalidInputException(message);
                case "InvalidUserInput":
                    throw new InvalidUserInputException(message);
            }
            return false;
        }

        public void LogError(string message)
        {
            Call<object>(nameof(LogError), new { message });
        }

        public SiteRestrictions GetSiteRestrictions(int buildingId, int? buildingModelId = null)
        {
            // buildingModelId is sent as null when left out.
            return Call<SiteRestrictions>(nameof(GetSiteRestrictions), new { buildingId, buildingModelId });
        }

        public DrawingExportSettings GetDrawingExportSettings(int buildingId, int buildingModelId)
        {
            return Call<DrawingExportSettings>(nameof(GetDrawingExportSettings), new { buildingId, buildingModelId });
        }

        public BuildingStatus GetBuildingStatus(int buildingId)
        {
            return Call<BuildingStatus>(nameof(GetBuildingStatus), new { buildingId });
        }

        /// <summary>
        /// Null when the plugin version may be used, else the message telling why not.
        /// </summary>
        public string ValidatePluginVersion(string version)
        {
            // A reply with no Value field also gives null.
            return Call<string>(nameof(ValidatePluginVersion), new { version });
        }

        public class UnknownAuthenticationException : ServerException
        {
            /// <summary>
            /// Result is set to the same code the server sent.
            /// </summary>
            public UnknownAuthenticationException(string message) : base("UnknownAuthentication", message, null, null)
            {
            }
        }

        public class InvalidInputException : ServerException
        {
            public InvalidInputException(string message) : base("InvalidInput", message, null, null)
            {
            }
        }

        public class InvalidUserInputException : ServerException
        {
            public InvalidUserInputException(string message) : base("InvalidUserInput", message, null, null)
            {
            }
        }
    }
}
