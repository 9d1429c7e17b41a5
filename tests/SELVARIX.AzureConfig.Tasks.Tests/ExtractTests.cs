/*
 * Writes a temporary folder holding one service definition and three service configurations, runs
 * SpecExtractor over it and checks the spec it returns. The first test expects an entry per named
 * cscfg plus a default entry, and a setting shared by both roles grouped under the key "Web,
 * Worker". It also expects a later environment to keep only its differences from its parent. The
 * round-trip test passes the extracted spec through SpecProcessor and compares every resulting
 * role with the cscfg it came from. Each test builds its own folder, so no test sees another's
 * file changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SELVARIX.AzureConfig.Tasks.Tests
{
    public class ExtractTests
    {
        /// <summary>
        /// Conn is declared by both roles, which makes it the one setting that can be grouped under
        /// both role names; Level and Queue belong to one role each.
        /// </summary>
        const string Csdef = @"<ServiceDefinition xmlns=""http://schemas.microsoft.com/ServiceHosting/2008/10/ServiceDefinition"">
  <WebRole name=""Web""><ConfigurationSettings><Setting name=""Conn"" /><Setting name=""Level"" /></ConfigurationSettings></WebRole>
  <WorkerRole name=""Worker""><ConfigurationSettings><Setting name=""Conn"" /><Setting name=""Queue"" /></ConfigurationSettings></WorkerRole>
</ServiceDefinition>";

        /// <summary>
        /// cert is raw attribute text placed inside the Certificate element, so a caller can leave
        /// out thumbprintAlgorithm entirely; Worker's count and Queue value never vary.
        /// </summary>
        static string Cscfg(int webInstances, string conn, string level, string cert)
        {
            return $@"<ServiceConfiguration xmlns=""http://schemas.microsoft.com/ServiceHosting/2008/10/ServiceConfiguration"">
  <Role name=""Web""><Instances count=""{webInstances}"" />
    <ConfigurationSettings><Setting name=""Conn"" value=""{conn}"" /><Setting name=""Level"" value=""{level}"" /></ConfigurationSettings>
    <Certificates><Certificate name=""Ssl"" {cert} /></Certificates></Role>
  <Role name=""Worker""><Instances count=""1"" />
    <ConfigurationSettings><Setting name=""Conn"" value=""{conn}"" /><Setting name=""Queue"" value=""q"" /></ConfigurationSettings></Role>
</ServiceConfiguration>";
        }

        /// <summary>
        /// A csdef with the environments Alpha and Beta, which differ only in Web's Level and
        /// instance count, and a plain ServiceConfiguration.cscfg that differs from both, so that
        /// Alpha records every value whether the default sorts before it or after Beta.
        /// </summary>
        static string WriteFolder()
        {
            var dir = Directory.CreateTempSubdirectory("azcfg").FullName;
            File.WriteAllText(Path.Combine(dir, "ServiceDefinition.csdef"), Csdef);
            File.WriteAllText(Path.Combine(dir, "ServiceConfiguration.Alpha.cscfg"), Cscfg(2, "db", "Info", @"thumbprint=""AA"""));
            File.WriteAllText(Path.Combine(dir, "ServiceConfiguration.Beta.cscfg"), Cscfg(1, "db", "Debug", @"thumbprint=""AA"""));
            // The plain file differs from Alpha in instances, Conn, Level, thumbprint and
            // algorithm, so none of Alpha's values can come from it.
            File.WriteAllText(Path.Combine(dir, "ServiceConfiguration.cscfg"), Cscfg(3, "dd", "Off", @"thumbprint=""DD"" thumbprintAlgorithm=""sha256"""));
            return dir;
        }

        [Fact]
        public void Extract_GroupsSharedSettingsAndRecordsDeltas()
        {
            var spec = new SpecExtractor().Extract(WriteFolder());

            // Ordinal order puts "__DEFAULT__" last because '_' (95) sorts after the capitals 'A'
            // (65) and 'B' (66).
            Assert.Equal(new[] { "Alpha", "Beta", "__DEFAULT__" }, spec.Environments.Keys.OrderBy(x => x, StringComparer.Ordinal));
            var alpha = spec.Environments["Alpha"];
            var beta = spec.Environments["Beta"];
            Assert.Equal("db", alpha.ConfigSettings["Web, Worker"]["Conn"]);
            Assert.Equal("Info", alpha.ConfigSettings["Web"]["Level"]);
            // Alpha's file gives no thumbprintAlgorithm, so "sha1" here is a default filled in by
            // the extractor.
            Assert.Equal("sha1", alpha.Certificates["Web"]["Ssl"].ThumbprintAlgorithm);

            // Beta differs from Alpha only in Level (Debug against Info) and Web's count (1
            // against 2), so only those values should stay in Beta's entry.
            Assert.Equal("Alpha", beta.Parent);
            Assert.Equal("Debug", Assert.Single(beta.ConfigSettings["Web"]).Value);
            Assert.Empty(beta.ConfigSettings["Web, Worker"]);
            Assert.Empty(beta.Certificates["Web"]);
            Assert.Equal(1, beta.Roles["Web"].Instances);
        }

        [Fact]
        public void Extract_ThenProcess_GivesBackEveryCscfg()
        {
            var dir = WriteFolder();
            var config = new SpecProcessor().Process(new SpecExtractor().Extract(dir));

            foreach (var file in Directory.GetFiles(dir, "*.cscfg"))
            {
                var name = Path.GetFileName(file).Split('.');
                // "ServiceConfiguration.Alpha.cscfg" splits into three parts and yields "Alpha";
                // "ServiceConfiguration.cscfg" splits into two and maps to the default name.
                var env = config.Environments[name.Length == 3 ? name[1] : FileGenerator.DefaultEnvName];
                foreach (var xRole in XDocument.Load(file).Root.Elements())
                {
                    var role = env.Roles[(string)xRole.Attribute("name")];
                    var elements = xRole.Descendants().ToLookup(e => e.Name.LocalName);
                    Assert.Equal((int)elements["Instances"].Single().Attribute("count"), role.Instances);
                    // Dictionary equality needs the processed role to hold exactly the file's
                    // settings, including values inherited from a parent.
                    Assert.Equal(elements["Setting"].ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("value")), role.ConfigSettings.Settings);
                    Assert.Empty(role.ConfigSettings.MissingSettings);
                    // An absent thumbprintAlgorithm counts as "sha1". The sequences are compared
                    // in order, so certificates must come back in file order.
                    Assert.Equal(elements["Certificate"].Select(e => (string)e.Attribute("name") + ":" + (string)e.Attribute("thumbprint") + ":" + ((string)e.Attribute("thumbprintAlgorithm") ?? "sha1")),
                        role.Certificates.Select(c => c.Key + ":" + c.Value.Thumbprint + ":" + c.Value.ThumbprintAlgorithm));
                }
            }
        }

        [Fact]
        public void Extract_RejectsMissingFolderOrCsdef()
        {
            var dir = WriteFolder();
            // A path inside a fresh temp folder cannot exist yet.
            Assert.Throws<ArgumentException>(() => new SpecExtractor().Extract(Path.Combine(dir, "nowhere")));
            File.Delete(Path.Combine(dir, "ServiceDefinition.csdef"));
            var noCsdef = Assert.Throws<ArgumentException>(() => new SpecExtractor().Extract(dir));
            Assert.Contains("ServiceDefinition.csdef", noCsdef.Message);
        }
    }
}
