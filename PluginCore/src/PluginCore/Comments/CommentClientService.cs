/*
 * Exposes one C#-to-web call, InfoMessage, which passes its own MethodInfo and the untranslated
 * message to the inherited ExecuteJavascriptFunction.
 */
using PluginCore.Shared.Services;
using System.Reflection;

namespace PluginCore.Comments
{
    public class CommentClientService : BaseClientService 
    {
        public override string ClientServiceNamespace => "PluginCore.Comments.Client";

        public void InfoMessage(string untranslatedMessage)
        {
            ExecuteJavascriptFunction(MethodInfo.GetCurrentMethod(), untranslatedMessage);
        }
    }
}
