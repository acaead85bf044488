/*
 * Comment operations a service offers: showing or adding a comment, a refresh notice, and
 * selecting or reading the file and model.
 */
using PluginCore.RPC;

namespace PluginCore.Interfaces
{
    public interface ICommentService
    {
        void BoxCommentShow(int commentID);
        void BoxCommentAdd();
        void NotifyParentRefreshOnClose();
        void SelectFile(string drawingId);
        void SelectModel(BoxCommentLocationModel model);
        BoxCommentLocationModel GetModel();
    }
}
