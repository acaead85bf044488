using PluginCore.RPC;

namespace PluginCore.Interfaces
{
    /// <summary>
    /// What the CAD program does for the comments.
    /// </summary>
    public interface ICommentsCommand
    {
        /// <summary>
        /// The CAD program's side of the comment selection, plus whether creating is allowed.
        /// </summary>
        bool CanCreate();
        void SelectFile(string drawingId);
        void SelectModel(BoxCommentLocationModel model);
        BoxCommentLocationModel GetModel();
    }
}
