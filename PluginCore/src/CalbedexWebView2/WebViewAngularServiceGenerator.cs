using System.IO;
using System.Linq;
using System.Text;
using PluginCore.Shared.Services;
using RalsaRo.ServiceLib.RPC.CodeGeneration.TypeScript;

namespace CalbedexWebView2
{
    /// <summary>
    /// Writes the Angular service through which the web view calls the public methods of a C# command class.
    /// </summary>
    public static class WebViewAngularServiceGenerator
    {
        public static void Generate<T>(string fileName, string serviceName, string outputPath) where T : AbstractServiceCommand, new()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine($"// Generated from {typeof(T).FullName}. Do not edit.");
            builder.AppendLine("import { Injectable } from '@angular/core';");
            builder.AppendLine();
            builder.AppendLine("@Injectable({ providedIn: 'root' })");
            builder.AppendLine($"export class {serviceName} {{");
            builder.AppendLine("    private get commands(): any {");
            builder.AppendLine($"        return (window as any).chrome.webview.hostObjects['{new T().CommandsNamespace}'];");
            builder.AppendLine("    }");
            foreach (var method in TypeScriptUtilities.PublicMethods(typeof(T)))
            {
                string arguments = string.Join(", ", method.GetParameters().Select(p => p.Name));
                builder.AppendLine();
                builder.AppendLine($"    public {TypeScriptUtilities.ToCamelCase(method.Name, false)}({TypeScriptUtilities.Parameters(method)}): Promise<{TypeScriptUtilities.ToTypeScriptType(method.ReturnType)}> {{");
                builder.AppendLine($"        return this.commands.{method.Name}({arguments});");
                builder.AppendLine("    }");
            }
            builder.AppendLine("}");

            File.WriteAllText(Path.Combine(outputPath ?? Directory.GetCurrentDirectory(), fileName), builder.ToString());
        }
    }
}
