using System.Collections.Generic;
using Newtonsoft.Json;
using RalsaRo.Geometry3D;
using TeklaShared.Comments;
using Xunit;

namespace Calbedex.Tests.Comments
{
    public class PageCommandTests
    {
        // A page notification turned into a command the way BoxCommentWebView.WebView_OnScriptNotify does it.
        private static CommandHandle Notify(string json)
        {
            dynamic notification = JsonConvert.DeserializeObject(json);
            return new CommandHandle { Command = notification["command"].Value, Arguments = notification["args"] };
        }

        [Fact]
        public void CommandArgumentsReadAsTheWindowsReadThem()
        {
            // FormBoxComments
            var e = Notify("{command:'SelectModel', args:{commentID:5, name:'Beam clash', isolationIFCGuids:['g1','g2'], selectionIFCGuids:['g2']," +
                           " viewPoint:{X:1,Y:2,Z:3}, direction:{X:0,Y:1,Z:0}, upVector:{X:0,Y:0,Z:1}, defaultVisible:false}}");
            Assert.Equal("SelectModel", e.Command);
            Assert.Equal(5, (int)e.Arguments["commentID"]);
            Assert.Equal("Beam clash", (string)e.Arguments["name"]);
            Assert.Equal(new List<string> { "g1", "g2" }, e.Arguments["isolationIFCGuids"].ToObject<List<string>>());
            Double3 viewPoint = e.Arguments["viewPoint"].ToObject<Double3>();
            Assert.Equal((1.0, 2.0, 3.0), (viewPoint.X, viewPoint.Y, viewPoint.Z));
            Assert.False((bool)e.Arguments["defaultVisible"]);
            Assert.Equal("D-1", (string)Notify("{command:'SelectFile', args:{drawingExternalID:'D-1'}}").Arguments["drawingExternalID"].Value);

            // FormBoxCommentProjectChooser, FormBoxCommentAdd
            dynamic projectID = Notify("{command:'ProjectSelected', args:{projectID:9}}").Arguments["projectID"];
            Assert.Equal(9, (int)projectID.Value);
            Assert.True((bool)Notify("{command:'CloseWindow', args:{refreshOnClose:true}}").Arguments["refreshOnClose"].Value);
        }
    }
}
