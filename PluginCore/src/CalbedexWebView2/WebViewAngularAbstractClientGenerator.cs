using System;
using System.IO;
using System.Text;
using PluginCore.Shared.Services;
using RalsaRo.ServiceLib.RPC.CodeGeneration.TypeScript;

namespace CalbedexWebView2
{
    /// <summary>
    /// Writes the abstract Angular class whose functions a C# client service calls in the web view.
    /// </summary>
    public static class WebViewAngularAbstractClientGenerator
    {
        public static void Generate<T>(string fileName, string className, string outputPath) where T : BaseClientService
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine($"// Generated from {typeof(T).FullName}. Do not edit.");
            builder.AppendLine($"export abstract class {className} {{");
            if (!typeof(T).IsAbstract)
            {
                // Register the client where BaseClientService.ExecuteJavascriptFunction calls it
                builder.AppendLine("    protected constructor() {");
                builder.AppendLine($"        (window as any)['{((BaseClientService)Activator.CreateInstance(typeof(T))).ClientServiceNamespace}'] = this;");
                builder.AppendLine("    }");
            }
            foreach (var method in TypeScriptUtilities.PublicMethods(typeof(T)))
            {
                builder.AppendLine();
                builder.AppendLine($"    public abstract {TypeScriptUtilities.ToCamelCase(method.Name, false)}({TypeScriptUtilities.Parameters(method)}): {TypeScriptUtilities.ToTypeScriptType(method.ReturnType)};");
            }
            builder.AppendLine("}");

            File.WriteAllText(Path.Combine(outputPath ?? Directory.GetCurrentDirectory(), fileName), builder.ToString());
        }
    }
}
