using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using RalsaRo.ServiceLib.RPC.CodeGeneration.TypeScript;

namespace PluginCore.Shared.Services
{
    /// <summary>
    /// C# side of an Angular client service: calls the client's functions registered in the web view under ClientServiceNamespace.
    /// </summary>
    public abstract class BaseClientService
    {
        public abstract string ClientServiceNamespace { get; }

        /// <summary>
        /// Runs a script in the web view that shows the Angular client.
        /// </summary>
        public Action<string> ExecuteScript;

        /// <summary>
        /// Only the name of method is used. Its parameters are not checked against args.
        /// </summary>
        protected void ExecuteJavascriptFunction(MethodBase method, params object[] args)
        {
            // Each argument becomes a JSON literal, so strings arrive quoted and objects arrive as
            // object literals.
            string arguments = string.Join(", ", args.Select(a => JsonConvert.SerializeObject(a)));
            // Example: with method BoxCommentShow the script runs window[ns].boxCommentShow(...).
            ExecuteScript($"window['{ClientServiceNamespace}'].{TypeScriptUtilities.ToCamelCase(method.Name, false)}({arguments});");
        }
    }
}
