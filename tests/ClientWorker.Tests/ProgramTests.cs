/*
 * Runs ClientWorker through the stub launcher and checks what it prints, which dsicnode services
 * are left running, its log folder, and the PDFs produced by printing. Parallel runs are turned
 * off because every test shares the same service processes, the temp ClientWorker folder and the
 * clipboard. xUnit disposes a fresh instance after each test, and Dispose kills any dsicnode left
 * running, so each test starts without one. Services reads each process's command line from /proc.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaLin.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Runs ClientWorker.exe as stubs/clientworker starts it, and reads what it prints or leaves behind.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The repository root is taken as five directory levels above the test assembly's folder.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        /// <summary>
        /// ClientWorker keeps its Log and BarCode folders here, and the tests seed and inspect
        /// both.
        /// </summary>
        static readonly string ClientWorkerPath = Path.Combine(Path.GetTempPath(), "ClientWorker");

        /// <summary>
        /// Output is read only when asked: the service started by a run holds it open.
        /// </summary>
        static string Run(bool readOutput, params string[] args)
        {
            // The arguments are joined with spaces, so no single argument may itself contain a
            // space.
            var info = new ProcessStartInfo(Path.Combine(Root, "stubs", "clientworker"), string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = readOutput,
            };
            using (var process = Process.Start(info))
            {
                // Reading to the end waits until every holder of the pipe closes it, so a run that
                // leaves a service holding stdout would hang here.
                string output = readOutput ? process.StandardOutput.ReadToEnd() : null;
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The command lines of the running services; a killed one has none.
        /// </summary>
        static string[] Services() => Process.GetProcessesByName("dsicnode")
            .Select(process => File.ReadAllText($"/proc/{process.Id}/cmdline").Replace('\0', ' ').Trim())
            .Where(line => line.Length > 0).ToArray();

        public void Dispose()
        {
            // Killing these processes leaves none for the next test's Services check.
            foreach (var process in Process.GetProcessesByName("dsicnode")) process.Kill();
        }

        [Fact]
        public void InitStartStartsTheService()
        {
            Run(false, "/initstart");
            // Assert.Single fails when there are zero services and also when there are several.
            Assert.EndsWith("index.bundle.js", Assert.Single(Services()));
        }

        [Fact]
        public void StartReplacesTheServiceWithOneOnThePort()
        {
            Run(false, "/initstart");
            // A single result shows Start ended the service that /initstart launched instead of
            // adding a second one.
            Run(false, "-m", "Start", "-p", "clientworker://8080/");
            Assert.EndsWith("index.bundle.js --port=8080", Assert.Single(Services()));
        }

        [Fact]
        public void DeleteStopsTheService()
        {
            Run(false, "/initstart");
            Run(false, "-m", "Delete");
            Assert.Empty(Services());
        }

        [Fact]
        public void PastePrintsTheClipboardTextAsBase64()
        {
            // Non-ASCII text and a newline check that the bytes come back unchanged as UTF-8
            // Base64.
            byte[] text = Encoding.UTF8.GetBytes("第一行\nsecond ü");
            using (var xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard") { UseShellExecute = false, RedirectStandardInput = true }))
            {
                xclip.StandardInput.BaseStream.Write(text, 0, text.Length);
                xclip.StandardInput.Close();
                xclip.WaitForExit();
            }
            // Trim removes the line ending that follows the printed Base64.
            Assert.Equal(Convert.ToBase64String(text), Run(true, "-m", "Paste").Trim());
        }

        [Fact]
        public void BadArgumentsPrintError()
        {
            Assert.Equal("ERROR", Run(true, "-m", "Bogus").Trim());
        }

        [Fact]
        public void ARunDeletesExpiredLogsAndLogsOnTheTwentyFourHourClock()
        {
            string logPath = Path.Combine(ClientWorkerPath, "Log");
            Directory.CreateDirectory(logPath);
            string expired = Path.Combine(logPath, "expired.log"), recent = Path.Combine(logPath, "recent.log");
            File.WriteAllText(expired, string.Empty);
            File.WriteAllText(recent, string.Empty);
            // Ages of 31 and 29 days put the expected expiry cutoff on last access time between
            // them.
            File.SetLastAccessTime(expired, DateTime.Now.AddDays(-31));
            File.SetLastAccessTime(recent, DateTime.Now.AddDays(-29));
            DateTime start = DateTime.Now;
            // Even an unknown command runs log cleanup and writes a log line.
            Run(true, "-m", "Bogus");
            Assert.False(File.Exists(expired));
            Assert.True(File.Exists(recent));
            // The log is named by the start day as yyyyMMdd, and its last line must open with that
            // date and a 24-hour hour, so a run at 3 PM must show 15 and not 03.
            Assert.StartsWith($"[{start:yyyy-MM-dd HH}:", File.ReadAllLines(Path.Combine(logPath, $"{start:yyyyMMdd}.log")).Last());
        }

        static void WriteBarCodes(string name, string barcodes)
        {
            Directory.CreateDirectory(Path.Combine(ClientWorkerPath, "BarCode"));
            // The name is relative to ClientWorkerPath, not BarCode, and an empty string yields an
            // empty barcodes array.
            File.WriteAllText(Path.Combine(ClientWorkerPath, name), $"{{\"barcodes\": [{barcodes}]}}");
        }

        [Fact]
        public void PrintPrintsOneLabelAPageOnTheDefaultPrinter()
        {
            string pdfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            // Made first, so that polling it cannot fail on a machine that has printed nothing yet.
            Directory.CreateDirectory(pdfPath);
            // cups-pdf names a file by its title and job number, which restarts with a new cupsd, so an old file may be written anew.
            DateTime start = DateTime.Now;
            // The two labels use different alignments so that both the center and the
            // right-aligned layouts get printed.
            WriteBarCodes("BarCode/labels.json",
                "{\"docno\": \"A2026120001\", \"useorgnam\": \"Central Lab\", \"date\": \"2026-12-13\", \"customformatheadertext\": \"Specimen\", \"textAlign\": \"center\"}," +
                "{\"docno\": \"B2026120002\", \"useorgnam\": \"East Ward\", \"date\": \"2026-12-14\", \"customformatheadertext\": \"Blood\", \"textAlign\": \"right\"}");
            // "True" is PrintBarCode's result as printed by ClientWorker.
            Assert.Equal("True", Run(true, "-m", "Print", "-b", "labels.json").Trim());
            string[] expected = { "A2026120001", "Central Lab", "2026-12-13", "B2026120002", "East Ward", "2026-12-14" };
            string text = string.Empty;
            // Polls up to 50 times at 200 ms, about ten seconds, until every expected line
            // appears.
            for (int tries = 0; tries < 50 && !expected.All(text.Contains); tries++)
            {
                Thread.Sleep(200);
                // Only PDFs written since start are read, and they are joined because the labels
                // may land in one file or in several.
                text = string.Concat(Directory.GetFiles(pdfPath).Where(pdf => File.GetLastWriteTime(pdf) >= start).Select(pdf =>
                {
                    using (var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { UseShellExecute = false, RedirectStandardOutput = true }))
                    {
                        return pdftotext.StandardOutput.ReadToEnd();
                    }
                }));
            }
            Assert.All(expected, line => Assert.Contains(line, text));
        }

        [Fact]
        public void PrintPrintsNothingForANameOutsideTheFolderOrNoLabels()
        {
            WriteBarCodes("outside.json", "{\"docno\": \"A2026120001\"}");
            // "../" points outside the BarCode folder, and for that name ClientWorker must print
            // nothing, not even False.
            Assert.Equal(string.Empty, Run(true, "-m", "Print", "-b", "../outside.json").Trim());
            WriteBarCodes("BarCode/empty.json", string.Empty);
            Assert.Equal(string.Empty, Run(true, "-m", "Print", "-b", "empty.json").Trim());
        }
    }
}
