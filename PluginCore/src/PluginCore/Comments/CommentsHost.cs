using System;

namespace PluginCore.Comments
{
    /// <summary>
    /// The comments window hosting the web view: opens the comment forms it is given.
    /// </summary>
    public class CommentsHost
    {
        /// <summary>
        /// All three must be assigned before the matching Box or Notify method runs; an unassigned
        /// delegate throws NullReferenceException.
        /// </summary>
        public Action<int> ShowComment;
        public Action AddComment;
        public Action RefreshOnClose;

        public void BoxCommentShow(int commentID)
        {
            ShowComment(commentID);
        }

        public void BoxCommentAdd()
        {
            AddComment();
        }

        public void NotifyParentRefreshOnClose()
        {
            RefreshOnClose();
        }
    }
}
