using System;
using System.Collections.Generic;
using System.IO;
using global::PluginCore.RPC;
using global::PluginCore.Utilities;
using RalsaRo.ServiceLib.RPC.CodeGeneration.TypeScript;
using Xunit;

namespace Calbedex.Tests.PluginCore
{
    public class UtilitiesTests
    {
        [Fact]
        public void ModelIDsAreConsecutiveFromOneAndOnlyCreatedOnRequest()
        {
            Element2ModelID ids = new Element2ModelID();

            Assert.Equal(0, ids.ConvertToModelID(500, false));
            Assert.Equal(1, ids.ConvertToModelID(700));
            Assert.Equal(2, ids.ConvertToModelID(500));
            Assert.Equal(1, ids.ConvertToModelID(700, false));
            Assert.Equal(1, ids.ConvertToModelID(700));
            Assert.Equal(2, ids.Count);
        }

        [Fact]
        public void FileNamesWithCharactersWindowsForbidsAreIllegal()
        {
            Assert.False("Level 1 - Plan (A).dwg".ContainsIllegalCharacter());
            foreach (string name in new[] { "A/B", "A\\B", "A:B", "A*B", "A?B", "A\"B", "A<B", "A>B", "A|B" })
                Assert.True(TextHelper.ContainsIllegalCharacter(name), name);
        }

        [Fact]
        public void CamelCaseLowersLeadingAcronymOnlyWhenAsked()
        {
            Assert.Equal("iDValue", TypeScriptUtilities.ToCamelCase("IDValue", false));
            Assert.Equal("idValue", TypeScriptUtilities.ToCamelCase("IDValue", true));
            Assert.Equal("id", TypeScriptUtilities.ToCamelCase("ID", true));
        }

        [Fact]
        public void EndpointsComeFromTheLoginEnvironmentsSettings()
        {
            string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calbedex.settings.json");
            File.WriteAllText(settingsFile, "{\"Environments\": {" +
                "\"Test\": {\"BIMServiceEndpoint\": \"http://127.0.0.1:1/bim\", \"BoxServiceEndpoint\": \"http://127.0.0.1:1/box\"}," +
                "\"Prod\": {\"BIMServiceEndpoint\": \"http://127.0.0.1:2/bim\"}}}");
            try
            {
                Endpoints endpoints = new Endpoints("Test");
                Assert.Equal("http://127.0.0.1:1/bim", endpoints.BIMServiceEndpoint);
                Assert.Equal("http://127.0.0.1:1/box", endpoints.BoxServiceEndpoint);
                Assert.Throws<KeyNotFoundException>(() => new Endpoints("Staging"));
            }
            finally
            {
                File.Delete(settingsFile);
            }
        }
    }
}
