/*
 * Enumerations shared by the RPC models and the service client: export outcome and step, building
 * processing state, property input kind, drawing kind, application and CAD program. Members are
 * numbered from 0 in declaration order.
 */
namespace PluginCore.RPC
{
    /// <summary>
    /// With default Json.NET settings an enum is written as its number, so inserting or reordering
    /// members here changes what a stored or sent value means.
    /// </summary>
    public enum ExportStatus
    {
        SUCCESS,
        FAILED,
        CONNECTION_ERROR,
        REFILL_OPTIONS,
        SERVER_REJECTED_AUTHENTICATION
    }

    public enum ExportSteps
    {
        PROPERTIES,
        EXPORTSHEETS,
        EXPORT3D,
        VALIDATION_COMPLEXITY,
        UPLOADING,
        BOXUPLOADING,
        PACKAGING,
        VALIDATING,
        COMPLETE,
        APPLYING_LEVELS
    }

    public enum BuildingStatusEnum
    {
        ImportingBIM,
        Converting,
        Finished,
        Failed
    }

    public enum PropertyTypeEnum
    {
        Text,
        Select,
        Date,
        FunctionalDate,
        Boolean
    }

    /// <summary>
    /// Declares no members, so a field of this type holds 0 unless a number is cast in; the same
    /// holds for the other empty enums below.
    /// </summary>
    public enum LevelUserTypeEnum
    {
    }

    public enum DrawingTypeEnum
    {
        Detail
    }

    public enum ApplicationEnum
    {
        CalbedexQA,
        CalbedexBP,
        CalbedexFreeBIM
    }

    public enum CADServiceCommandsCADProgramEnum
    {
        Tekla
    }

    public enum BoxCADServiceCADProgramEnum
    {
        Tekla
    }

    public enum BCF_LocationType
    {
    }

    public enum LocationImageTypeEnum
    {
    }

    public enum ViewType
    {
    }
}
