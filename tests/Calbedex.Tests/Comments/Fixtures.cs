using System.Runtime.Serialization;
using PluginCore.RPC;

namespace Calbedex.Tests.Comments
{
    internal static class Fixtures
    {
        // Endpoints whose services all answer at the given url (without the settings file they are read from).
        public static Endpoints Endpoints(string url)
        {
            // No constructor or field initializer runs, so every member but the three endpoints
            // set below stays null or zero.
            var endpoints = (Endpoints)FormatterServices.GetUninitializedObject(typeof(Endpoints));
            endpoints.BIMServiceEndpoint = endpoints.BoxServiceEndpoint = endpoints.FieldAngularClient = url;
            return endpoints;
        }
    }
}
