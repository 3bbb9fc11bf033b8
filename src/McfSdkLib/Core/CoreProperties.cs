/*
 * Fixed identifiers shared by the core-facing code: a package name, a metadata endpoint, launch
 * key and value strings, a launcher name and a custom-scheme URI. LogPath is rebuilt on each read
 * under the user's local application data.
 */
using System;
using System.IO;

namespace McfSdkLib.Core
{
    internal static class CoreProperties
    {
        internal const string PackageName = "QUAVILORELECTRONICSCoLtd.QuavilorContinuityService_wyx1vj98g3asy";
        internal const string ServiceMetadataAddress = "net.tcp://localhost:45823/MCFCoreServiceLib/mex";
        internal const string LaunchKey = "key.mcfcore.launch";
        internal const string LaunchValue = "mcfcore.launch";
        internal const string ServiceLauncher = "com.quavilor.mcfcore.servicelauncher";

        internal static string LogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", PackageName, "LocalState", "Quavilor", "MCFCore", "Logs");

        internal static readonly Uri FakeURI = new Uri("mcfcoreapp:");
    }
}
