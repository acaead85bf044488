/*
 * Declares five classes with no members. Each serializes as an empty JSON object and drops any
 * properties it is given on deserialization.
 */
namespace PluginCore.RPC
{
    public class BoxCommentLocationModel
    {
    }

    public class BoxCommentLocationModelClippingPlane
    {
    }

    public class BoxCommentLocationModelComponent
    {
    }

    public class BoxCommentLocationModelColoring
    {
    }

    public class KeyValueShared
    {
    }
}
