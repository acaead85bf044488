/*
 * Console entry point that writes the TypeScript bridges between the Angular front end and the C#
 * services. It generates one Angular-to-C# service from CommentServiceCommands and two abstract
 * C#-to-Angular client classes, the base one and the comment one. On success it waits for a key
 * press. On failure it prints the exception details and rethrows.
 */
using RalsaRo.ServiceLib.RPC.CodeGeneration.TypeScript;
using System;
using System.Diagnostics;
using PluginCore.Comments;
using CalbedexWebView2;
using PluginCore.Shared.Services;

namespace PluginCore.RPC.CodeGenerator
{
    public class ClientServiceGenerator
    {
        public static void Generate(string outputPath = default)
        {
            Console.WriteLine("\nGenerating files");
            try
            {
                // The fallback to the current directory is used only in the console messages; the
                // generators receive outputPath exactly as passed, including null.
                var path = outputPath ?? System.IO.Directory.GetCurrentDirectory();
                Console.WriteLine("Generating Angular -> C# services:");

                Console.WriteLine("Service: CommentServiceCommands is placed in " + path);
                // The TypeScript file name is derived from the class name through
                // TypeScriptUtilities.ToCamelCase, so renaming CommentServiceCommands changes the
                // output file.
                WebViewAngularServiceGenerator.Generate<CommentServiceCommands>($"{TypeScriptUtilities.ToCamelCase(typeof(CommentServiceCommands).Name, false)}.ts", "CommentService", outputPath);

                Console.WriteLine();

                Console.WriteLine("Generating C# -> Angular services:");

                Console.WriteLine("Service: BaseClientService is placed in " + path);
                // The base client is generated before the comment client, which is emitted as a
                // separate abstract class.
                WebViewAngularAbstractClientGenerator.Generate<BaseClientService>("abstractBaseClientService.ts", "AbstractBaseClientService", outputPath);

                Console.WriteLine("Service: CommentClientService is placed in " + path);
                WebViewAngularAbstractClientGenerator.Generate<CommentClientService>($"abstractCommentClientService.ts", "AbstractCommentClientService", outputPath);

                Console.WriteLine("Press any key to continue...");
                // Blocks until a key is pressed, so the generator needs an interactive console.
                Console.ReadKey();
            }
            catch (Exception exception)
            {
                StackTrace stackTrace = new StackTrace(exception);

                Console.WriteLine("Message: " + exception.Message + Environment.NewLine);
                Console.WriteLine(exception.InnerException != null ? "Inner: " + exception.InnerException.Message + Environment.NewLine : "");
                // GetFrame(1) can be null, and then an empty line number is printed.
                Console.WriteLine("In line: " + stackTrace.GetFrame(1)?.GetFileLineNumber());
                Console.WriteLine("Stacktrace: " + exception.StackTrace);

                // A bare throw keeps the original stack trace for whoever runs the generator.
                throw;
            }
        }
    }
}
