using PluginCore.Comments;
using PluginCore.Interfaces;

namespace PluginCore.Shared.Services
{
    /// <summary>
    /// C# commands the Angular client in the web view calls; the web view exposes them under CommandsNamespace.
    /// </summary>
    public abstract class AbstractServiceCommand
    {
        /// <summary>
        /// Name under which the web view registers these commands. It must match the name the
        /// Angular client uses.
        /// </summary>
        public abstract string CommandsNamespace { get; }

        protected AbstractServiceCommand()
        {
        }

        protected AbstractServiceCommand(ICommentsCommand commands, CommentsHost host)
        {
        }
    }
}
