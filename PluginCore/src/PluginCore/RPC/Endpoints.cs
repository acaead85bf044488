/*
 * Loads the service addresses of one named login environment from Calbedex.settings.json in the
 * program's base directory and copies them onto the public fields. A missing file or invalid JSON
 * throws from the read or the parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PluginCore.RPC
{
    /// <summary>
    /// Service addresses of a login environment, read from the "Environments" section of Calbedex.settings.json beside the program.
    /// </summary>
    public class Endpoints
    {
        public string BIMServiceEndpoint;
        public string BoxServiceEndpoint;
        public string UserServiceEndpoint;
        public string FieldAngularClient;
        public string Redirection;

        public Endpoints(string environment)
        {
            string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calbedex.settings.json");
            // The null-conditional index gives null both when the "Environments" section is absent
            // and when it lacks the requested name; both cases throw below.
            JToken urls = JObject.Parse(File.ReadAllText(settingsFile))["Environments"]?[environment];
            if (urls == null)
                throw new KeyNotFoundException($"No endpoints for environment '{environment}' in {settingsFile}");

            // Json.NET matches the entry's property names to these fields, and fields absent from
            // the entry keep null.
            JsonConvert.PopulateObject(urls.ToString(), this);
        }
    }
}
