/*
 * Checks three utilities. Element2ModelID hands out model ids 1, 2, … in order of first request
 * and gives 0 for an unseen element when creation is off. ContainsIllegalCharacter flags
 * characters that Windows forbids in file names. Endpoints reads one environment's service URLs
 * from the settings file beside the test binaries, which the test overwrites and then restores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using global::PluginCore.RPC;
using global::PluginCore.Utilities;
using Xunit;

namespace Calbedex.Tests.PluginCore
{
    public class UtilitiesTests
    {
        [Fact]
        public void ModelIDsAreConsecutiveFromOneAndOnlyCreatedOnRequest()
        {
            Element2ModelID ids = new Element2ModelID();

            // A lookup without creation on an unseen element gives 0 and assigns nothing, so 700
            // still gets 1 next.
            Assert.Equal(0, ids.ConvertToModelID(500, false));
            Assert.Equal(1, ids.ConvertToModelID(700));
            Assert.Equal(2, ids.ConvertToModelID(500));
            // With creation off, an id that already exists is still found.
            Assert.Equal(1, ids.ConvertToModelID(700, false));
        }

        [Fact]
        public void FileNamesWithCharactersWindowsForbidsAreIllegal()
        {
            Assert.False("Level 1 - Plan (A).dwg".ContainsIllegalCharacter());
            Assert.True("A:B".ContainsIllegalCharacter()); // allowed on Linux, not on Windows
        }

        [Fact]
        public void EndpointsComeFromTheLoginEnvironmentsSettings()
        {
            // The programs' settings file is copied beside the tests: put it back afterwards
            string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calbedex.settings.json");
            // Keeps the shipped bytes so the finally block can restore the file exactly, or delete
            // the test file if there was none.
            byte[] shipped = File.Exists(settingsFile) ? File.ReadAllBytes(settingsFile) : null;
            File.WriteAllText(settingsFile, "{\"Environments\": {" +
                "\"Test\": {\"BIMServiceEndpoint\": \"http://127.0.0.1:1/bim\", \"BoxServiceEndpoint\": \"http://127.0.0.1:1/box\"}," +
                "\"Prod\": {\"BIMServiceEndpoint\": \"http://127.0.0.1:2/bim\"}}}");
            try
            {
                Endpoints endpoints = new Endpoints("Test");
                Assert.Equal("http://127.0.0.1:1/bim", endpoints.BIMServiceEndpoint);
                Assert.Equal("http://127.0.0.1:1/box", endpoints.BoxServiceEndpoint);
                // An environment missing from the file throws KeyNotFoundException.
                Assert.Throws<KeyNotFoundException>(() => new Endpoints("Staging"));
            }
            finally
            {
                if (shipped != null) File.WriteAllBytes(settingsFile, shipped); else File.Delete(settingsFile);
            }
        }
    }
}
