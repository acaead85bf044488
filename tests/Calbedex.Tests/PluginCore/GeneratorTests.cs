/*
 * Runs the TypeScript client generator into a fresh temporary folder on a background thread and
 * checks fragments of three generated files. These are the comment service wrapper over the host
 * object, the abstract base client, and the abstract comment client that registers itself on
 * window. Generate may end with an exception or keep waiting for a key, so the test only needs the
 * files to exist. The folder is deleted with its contents whatever the outcome.
 */
using System;
using System.IO;
using System.Threading;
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
                // Generate ends waiting for a key: without a terminal that fails at once, at a terminal it would wait for ever
                Exception error = null;
                // IsBackground lets the test process exit even if Generate is still blocked on
                // input; any exception is stored for the assertion below.
                Thread generator = new Thread(() => { try { ClientServiceGenerator.Generate(folder); } catch (Exception e) { error = e; } }) { IsBackground = true };
                generator.Start();
                // The Join result is ignored: a generator still waiting after 5 s is accepted as
                // long as the files were written.
                generator.Join(5000);
                // InvalidOperationException is the expected end without a console; any other
                // exception fails the test and its text is shown.
                Assert.True(error == null || error is InvalidOperationException, error?.ToString());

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
