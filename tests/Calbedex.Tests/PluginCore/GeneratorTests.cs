using System;
using System.IO;
using global::PluginCore.RPC.CodeGenerator;
using Xunit;

namespace Calbedex.Tests.PluginCore
{
    public class GeneratorTests
    {
        [Fact]
        public void GeneratesTypeScriptServices()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ts-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                try
                {
                    ClientServiceGenerator.Generate(folder);
                }
                catch (InvalidOperationException)
                {
                    // Generate ends waiting for a key, which fails without a console
                }

                string service = File.ReadAllText(Path.Combine(folder, "commentServiceCommands.ts"));
                Assert.Contains("export class CommentService {", service);
                Assert.Contains("hostObjects['PluginCore.Comments.Services']", service);
                Assert.Contains("public boxCommentShow(commentID: number): Promise<void> {", service);
                Assert.Contains("return this.commands.BoxCommentShow(commentID);", service);
                Assert.Contains("public selectFile(drawingId: string): Promise<void> {", service);
                Assert.Contains("public getModel(): Promise<any> {", service);
                Assert.DoesNotContain("commandsNamespace", service);

                string baseClient = File.ReadAllText(Path.Combine(folder, "abstractBaseClientService.ts"));
                Assert.Contains("export abstract class AbstractBaseClientService {", baseClient);

                string client = File.ReadAllText(Path.Combine(folder, "abstractCommentClientService.ts"));
                Assert.Contains("(window as any)['PluginCore.Comments.Client'] = this;", client);
                Assert.Contains("public abstract infoMessage(untranslatedMessage: string): void;", client);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
