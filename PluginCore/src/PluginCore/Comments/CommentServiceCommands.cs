/*
 * Receives comment commands under the "PluginCore.Comments.Services" namespace and forwards each
 * one, either to the CommentsHost or to the ICommentsCommand implementation. Both targets come
 * from the internal constructor. Instances built with the parameterless constructor leave both
 * fields null, so every command method on them would throw a NullReferenceException.
 */
using PluginCore.Interfaces;
using PluginCore.RPC;
using PluginCore.Shared.Services;
using PluginCore.RPC.CodeGenerator;
using System.Linq;
using PluginCore.RPC.Models.ClashModels;

namespace PluginCore.Comments
{
    public class CommentServiceCommands : AbstractServiceCommand,ICommentService
    {
        public override string CommandsNamespace => "PluginCore.Comments.Services";
        private readonly CommentsHost _host;

        internal ICommentsCommand CommentCommands;
        internal CommentServiceCommands(ICommentsCommand commands, CommentsHost host) : base(commands, host)
        {
            CommentCommands = commands;
            _host = host;
        }
        public CommentServiceCommands() { }

        public void BoxCommentShow(int commentID)
        {
            _host.BoxCommentShow(commentID);
        }

        /// <summary>
        /// When CanCreate returns false, the request is dropped without telling the caller, because
        /// the method returns nothing.
        /// </summary>
        public void BoxCommentAdd()
        {
            if (!CommentCommands.CanCreate())
                return;

            _host.BoxCommentAdd();
        }

        public void NotifyParentRefreshOnClose()
        {
            _host.NotifyParentRefreshOnClose();
        }

        /// <summary>
        /// This is not the select file, but the action to start the process of the 
        /// selection from a drawing viewer
        /// </summary>
        /// <param name="drawingId"></param>
        public void SelectFile(string drawingId)
        {
            // Only starts the selection; the chosen location is later stored through SelectModel
            // and read back through GetModel.
            CommentCommands.SelectFile(drawingId);
        }


        public void SelectModel(BoxCommentLocationModel model)
        {
            CommentCommands.SelectModel(model);
        }

        public BoxCommentLocationModel GetModel()
        {
            return CommentCommands.GetModel();
        }
    }
}
