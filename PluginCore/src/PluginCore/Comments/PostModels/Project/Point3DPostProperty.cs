/*
 * Holds an empty class with no members or data.
 */
namespace PluginCore.Comments.PostModels.Project
{
    public class Point3DPostProperty
    {
    }
}
