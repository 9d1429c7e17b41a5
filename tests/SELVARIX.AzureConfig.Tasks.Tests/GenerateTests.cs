/*
 * Runs generation against the sample input copied from the test output's "input" folder. It covers
 * AzureConfigGen end to end, SpecProcessor on the deserialized azureconfig.json, and
 * FileGenerator's two alter steps. In the FileGenerator test the templates are edited so that they
 * cannot be filled. The helpers find a role by its name attribute and match elements by local
 * name, so they work whatever namespace the files use. Each test works in its own temp copy and
 * may edit or delete files there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Xunit;

namespace SELVARIX.AzureConfig.Tasks.Tests
{
    public class GenerateTests
    {
        /// <summary>
        /// Copies the example's input (csdef, base cscfg, azureconfig.json) to a new temp folder.
        /// </summary>
        static string CopySampleInput()
        {
            // A fresh folder per call keeps edits made by one test out of the shared sample files.
            var dir = Directory.CreateTempSubdirectory("azcfg").FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "input")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            return dir;
        }

        static XElement Role(XDocument doc, string roleName)
        {
            // First throws when no role has that name, which fails the calling test.
            return doc.Root.Elements().First(e => (string)e.Attribute("name") == roleName);
        }

        static string Setting(XDocument doc, string roleName, string name)
        {
            // Single throws when the setting is missing or appears twice in the role, so each
            // check also proves there is exactly one such setting.
            return (string)Role(doc, roleName).Descendants().Single(e => e.Name.LocalName == "Setting" && (string)e.Attribute("name") == name).Attribute("value");
        }

        static AzureConfigSpec SampleSpec(string dir)
        {
            return JsonConvert.DeserializeObject<AzureConfigSpec>(File.ReadAllText(Path.Combine(dir, "azureconfig.json")));
        }

        [Fact]
        public void Execute_WritesCsdefAndOneCscfgPerEnvironment()
        {
            var dir = CopySampleInput();
            var outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            var task = new AzureConfigGen { ConfigurationFile = "azureconfig.json", ConfigurationDirectory = dir, OutputDirectory = outDir };

            Assert.True(task.Execute());

            // The output folder must hold just the csdef and the Prod and Test cscfgs, so no other
            // environment produces a file.
            Assert.Equal(new[] { "ServiceConfiguration.Prod.cscfg", "ServiceConfiguration.Test.cscfg", "ServiceDefinition.csdef" },
                Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            var test = XDocument.Load(Path.Combine(outDir, "ServiceConfiguration.Test.cscfg"));
            var prod = XDocument.Load(Path.Combine(outDir, "ServiceConfiguration.Prod.cscfg"));
            Assert.Equal("Sample", Setting(test, "WebRole1", "SiteTitle"));
            Assert.Equal("Verbose", Setting(test, "WorkerRole1", "LogLevel"));
            Assert.Equal("Info", Setting(prod, "WorkerRole1", "LogLevel"));
            // Test's QueueName must be written as an empty value rather than left out.
            Assert.Equal("", Setting(test, "WorkerRole1", "QueueName"));
            Assert.Equal("prod-jobs", Setting(prod, "WorkerRole1", "QueueName"));
            Assert.Equal("3", (string)Role(prod, "WebRole1").Descendants().Single(e => e.Name.LocalName == "Instances").Attribute("count"));

            var testCert = Role(test, "WebRole1").Descendants().Single(e => e.Name.LocalName == "Certificate");
            var prodCert = Role(prod, "WebRole1").Descendants().Single(e => e.Name.LocalName == "Certificate");
            Assert.Equal(new[] { "1111111111111111111111111111111111111111", "sha1" }, new[] { (string)testCert.Attribute("thumbprint"), (string)testCert.Attribute("thumbprintAlgorithm") });
            Assert.Equal(new[] { "2222222222222222222222222222222222222222", "sha256" }, new[] { (string)prodCert.Attribute("thumbprint"), (string)prodCert.Attribute("thumbprintAlgorithm") });

            var csdef = XDocument.Load(Path.Combine(outDir, "ServiceDefinition.csdef"));
            // The csdef must list WorkerRole1's settings in exactly this order.
            Assert.Equal(new[] { "LogLevel", "QueueName", "StorageConnection" },
                Role(csdef, "WorkerRole1").Descendants().Where(e => e.Name.LocalName == "Setting").Select(e => (string)e.Attribute("name")));
        }

        [Fact]
        public void Execute_RejectsBadArguments()
        {
            var dir = CopySampleInput();
            // This JSON is cut off, so deserialization fails.
            File.WriteAllText(Path.Combine(dir, "bad.json"), "{ \"envs\": ");

            // Each case covers one argument problem in turn: a missing ConfigurationFile, an
            // output folder that does not exist, a named file that is absent, and a JSON parse
            // failure. The parse failure must be wrapped with the JsonException kept as its inner
            // exception.
            Assert.Throws<ArgumentNullException>(() => new AzureConfigGen { ConfigurationDirectory = dir }.Execute());
            Assert.Throws<ArgumentException>(() => new AzureConfigGen { ConfigurationFile = "azureconfig.json", ConfigurationDirectory = dir, OutputDirectory = Path.Combine(dir, "nowhere") }.Execute());
            var missing = Assert.Throws<ArgumentException>(() => new AzureConfigGen { ConfigurationFile = "nothere.json", ConfigurationDirectory = dir }.Execute());
            Assert.Contains("does not exist", missing.Message);
            var unparsed = Assert.Throws<ArgumentException>(() => new AzureConfigGen { ConfigurationFile = "bad.json", ConfigurationDirectory = dir }.Execute());
            Assert.IsAssignableFrom<JsonException>(unparsed.InnerException);
        }

        [Fact]
        public void Process_WritesOnlyNamedEnvironmentsWithInstances()
        {
            var spec = SampleSpec(CopySampleInput());

            Assert.Equal(new[] { "Prod", "Test" }, new SpecProcessor().Process(spec).Environments.Keys.OrderBy(x => x, StringComparer.Ordinal));

            // With no instances in any role, Prod must drop out of the processed environments.
            foreach (var role in spec.Environments["Prod"].Roles.Values)
                role.Instances = 0;
            Assert.Equal(new[] { "Test" }, new SpecProcessor().Process(spec).Environments.Keys);

            // A parent name that matches no environment must make Process throw.
            spec.Environments["Test"].Parent = "Nowhere";
            Assert.Throws<InvalidOperationException>(() => new SpecProcessor().Process(spec));
        }

        [Fact]
        public void FileGenerator_RejectsTemplatesItCannotFill()
        {
            var dir = CopySampleInput();
            var config = new SpecProcessor().Process(SampleSpec(dir));
            var cscfg = Path.Combine(dir, "ServiceConfiguration.cscfg");
            // Each edit below starts from this original text, so every step breaks the template in
            // only one way.
            var template = File.ReadAllText(cscfg);

            File.WriteAllText(cscfg, template.Replace("WorkerRole1", "OtherRole"));
            var noRole = Assert.Throws<ArgumentException>(() => new FileGenerator().AlterCscfgs(config, dir));
            Assert.Contains("Unable to find role", noRole.Message);

            // Every empty ConfigurationSettings element gains a LogLevel setting with no value
            // attribute, which the generator must reject.
            File.WriteAllText(cscfg, template.Replace("<ConfigurationSettings />", "<ConfigurationSettings><Setting name=\"LogLevel\" /></ConfigurationSettings>"));
            var noValue = Assert.Throws<ArgumentException>(() => new FileGenerator().AlterCscfgs(config, dir));
            Assert.Contains("no value attribute", noValue.Message);

            var csdef = Path.Combine(dir, FileGenerator.CsdefName);
            // With the namespace removed from the csdef, AlterCsdef must throw
            // KeyNotFoundException.
            File.WriteAllText(csdef, File.ReadAllText(csdef).Replace(" xmlns=\"http://schemas.microsoft.com/ServiceHosting/2008/10/ServiceDefinition\"", ""));
            Assert.Throws<KeyNotFoundException>(() => new FileGenerator().AlterCsdef(config, dir));
        }
    }
}
