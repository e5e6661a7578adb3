/*
 * Runs DownloadList.exe under mono against a document storage that the static constructor builds
 * as plain folders in a unique temp directory, then checks the result XML, the console output and
 * Status.txt. Start gives every child process the same Control Center URL and storage folder, and
 * points MONO_REGISTRY_PATH at a registry folder chosen by name, so a test picks which registry
 * the exe sees. Run deletes the result file and Status.txt first, so an assertion can never read
 * what an earlier run left behind. The last test loads labels in this process through SdkHelper
 * and SdkHelperProp instead.
 */
using NiceLabel.SDK;
using NiceLabelSDK;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DownloadList.Tests
{
    // Each run of DownloadList.exe is a child process, as its users start it; the tests of this
    // one class run in turn, since they share Status.txt beside the exe.
    public class DownloadListTests
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The Guid gives each test run its own storage and registry folders.
        /// </summary>
        static readonly string Temp = Path.Combine(Path.GetTempPath(), "DownloadList.Tests." + Guid.NewGuid().ToString("N"));
        static readonly string Storage = Path.Combine(Temp, "storage");
        static readonly string Result = Path.Combine(Temp, "result.xml");
        /// <summary>
        /// The path is quoted because the temp folder may contain spaces.
        /// </summary>
        static readonly string ToResult = $"-result:\"{Result}\"";

        static DownloadListTests()
        {
            // Pallet.nlbl.1 gives Pallet a stored revision, Broken.nlbl is not XML so opening it
            // fails, Notes.txt holds a valid label under another extension, and "Sub Dir" has a
            // space that must survive URL escaping.
            string labels = Path.Combine(Storage, "Labels");
            Directory.CreateDirectory(Path.Combine(labels, "Sub Dir"));
            File.WriteAllText(Path.Combine(labels, "Pallet.nlbl"), Label("Pallet"));
            File.WriteAllText(Path.Combine(labels, "Pallet.nlbl.1"), Label("Pallet, first revision"));
            File.WriteAllText(Path.Combine(labels, "Sub Dir", "Box.nlbl"), Label("Box"));
            File.WriteAllText(Path.Combine(labels, "Broken.nlbl"), "not a label");
            File.WriteAllText(Path.Combine(labels, "Notes.txt"), Label("Notes"));
            // Climbs five folders up from the test output folder to reach the stubs folder beside
            // the tests.
            string register = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "..", "stubs", "register.sh"));
            // Each registry is filled in its own folder under Temp; a registry name that is never
            // registered, such as "nothing registered", leaves the exe an empty registry.
            Start("bash", $"\"{register}\" \"NiceLabel 10\"", "NiceLabel 10");
            Start("bash", $"\"{register}\" \"NiceLabel 2019\"", "NiceLabel 2019");
        }

        static string Label(string description)
        {
            return $"<Label Description=\"{description}\"><LabelSettings Width=\"100\" Height=\"150\" OriginalPrinterName=\"Zebra ZT410\" /></Label>";
        }

        static string Start(string file, string arguments, string registry)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Temp, registry);
            info.EnvironmentVariables["NICELABEL_CONTROL_CENTER_URL"] = "http://localhost:8080/";
            info.EnvironmentVariables["NICELABEL_DOCUMENT_STORAGE"] = Storage;
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string Run(string arguments, string registry = "NiceLabel 10")
        {
            // File.Delete does not throw when the file is absent, so the first run needs no check.
            File.Delete(Result);
            File.Delete(Path.Combine(Bin, "Status.txt"));
            return Start("mono", $"\"{Path.Combine(Bin, "DownloadList.exe")}\" " + arguments, registry);
        }

        static string Status => File.ReadAllText(Path.Combine(Bin, "Status.txt"));

        static XElement[] Labels => XDocument.Load(Result).Root.Elements("Label").ToArray();

        /// <summary>
        /// Sorted by ordinal comparison because the exe's order follows directory enumeration.
        /// </summary>
        static string[] Names => Labels.Select(l => (string)l.Element("Name")).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        [Fact]
        public void ExportsEachLabelOfFolderAndSubfoldersWithDetails()
        {
            string output = Run("-folder:Labels " + ToResult);

            Assert.Equal(new[] { "/Labels/Pallet.nlbl", "/Labels/Sub Dir/Box.nlbl" }, Names);
            XElement pallet = Labels.Single(l => (string)l.Element("Name") == "/Labels/Pallet.nlbl");
            // Skip(1) passes over Name; "1,2" is revision 1 from Pallet.nlbl.1 plus the 2 that the
            // stub appends for the current file.
            Assert.Equal(new[] { "100", "150", "Zebra ZT410", "Pallet", "1,2" }, pallet.Elements().Skip(1).Select(e => e.Value));
            // A label that fails to open is reported on the console, yet the run still ends with
            // OK.
            Assert.Contains("Broken.nlbl' could not be opened", output);
            Assert.Equal("OK", Status);
        }

        [Fact]
        public void SimpleListsNamesOnlyAndSkipSubfoldersLeavesSubfoldersOut()
        {
            Run("-folder:Labels -simple " + ToResult);
            Assert.Equal(new[] { "/Labels/Broken.nlbl", "/Labels/Pallet.nlbl", "/Labels/Sub Dir/Box.nlbl" }, Names);
            // Simple mode never opens labels, so Broken.nlbl is listed and each entry holds only
            // its Name.
            Assert.All(Labels, l => Assert.Single(l.Elements()));

            Run("-folder:Labels -skipsubfolders -simple " + ToResult);
            Assert.Equal(new[] { "/Labels/Broken.nlbl", "/Labels/Pallet.nlbl" }, Names);
        }

        [Fact]
        public void ForcePortOpensLabelsThroughThatPortAndMustBeANumber()
        {
            // With port 9090 the label URLs no longer match the configured port 8080, so the stub
            // refuses every open and the result holds no labels.
            string output = Run("-folder:Labels -skipsubfolders -forceport:9090 " + ToResult);
            Assert.Contains("Label 'http://localhost:9090/Labels/Pallet.nlbl' could not be opened", output);
            Assert.Empty(Labels);

            Run("-folder:Labels -forceport:abc " + ToResult);
            // The status is compared character for character with the exe's message.
            Assert.Equal("Force port parameter 'abc' nust be a number.", Status);
        }

        [Fact]
        public void ReportsMistakesAndFindsNiceLabel2019()
        {
            // Without -result the exe prints its usage and writes no result file.
            Assert.Contains("Command line usage", Run("-folder:Labels"));
            Assert.False(File.Exists(Result));

            Run("-folder:Missing " + ToResult);
            Assert.StartsWith("Folder 'Missing' was not found in document storage.", Status);

            Run("-folder:Labels -simple " + ToResult, "NiceLabel 2019");
            Assert.Equal("OK", Status);

            // With an empty registry the run fails, and Status.txt holds the stub's message that
            // the engine is not initialized.
            Run("-folder:Labels " + ToResult, "nothing registered");
            Assert.Equal("The print engine is not initialized.", Status);
        }

        [Fact]
        public void SdkHelperPropLoadsAndDisposesLabel()
        {
            using (new SdkHelper(Bin))
            {
                var helper = new SdkHelperProp();
                helper.LoadLabel(Path.Combine(Storage, "Labels", "Pallet.nlbl"));
                helper.DisposeLabel();
                // Opening a missing file fails inside the stub, which rethrows the error as
                // SDKException.
                Assert.Throws<SDKException>(() => helper.LoadLabel(Path.Combine(Storage, "Labels", "Missing.nlbl")));
            }
        }
    }
}
