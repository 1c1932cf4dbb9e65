/*
 * Exercises the command-line scanner end to end: each test fills a Sandbox with logs, scheduled
 * tasks, registry values, USB entries or environment variables, runs the program, and checks
 * either the pipe-separated lines it prints or the JSON report written with --out. The Report and
 * Findings helpers read that report back through JavaScriptSerializer, which yields dictionaries
 * for JSON objects, object arrays for JSON arrays and ints for small whole numbers, so confidences
 * can be compared straight against int literals.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace MellaNex.Tests {
    public class CliTests {
        static Dictionary<string, object> Report(string file) {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file));
        }
        /// <summary>
        /// Throws if the report has no findings array or if any element of it is not a JSON object.
        /// </summary>
        static List<Dictionary<string, object>> Findings(string file) {
            return ((object[])Report(file)["findings"]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public void QuickScanRunsTheTwelveModulesAndReportsEachFinding() {
            using (var s = new Sandbox()) {
                // One planted input for each of the Logs, Tasks, Registry and Usb modules, so each
                // of those four should report exactly one finding.
                s.Log("CitizenFX.log", "[12:00] inject attempt");
                s.Tasks.Add(Sandbox.TaskExe);
                s.Reg(true, Sandbox.RunKey, "upd", "string", s.LocalData + @"\Temp\evil.exe");
                s.Usb("Disk&Ven_X", "132000000000000000");
                var o = s.Run();
                Assert.Equal(0, o.Code);
                var order = new[] { Mod.FS, Mod.HashSig, Mod.Process, Mod.Registry, Mod.Services, Mod.Startup,
                    Mod.Tasks, Mod.Usn, Mod.Artifact, Mod.Logs, Mod.Usb, Mod.Correlate };
                // Every one of the twelve modules must print a running line and then a done line,
                // one module at a time in this fixed order, giving 24 WACM lines with nothing
                // interleaved.
                Assert.Equal(order.SelectMany(m => new[] { m + "|running", m + "|done" }), o.Of("WACM").Select(f => f[1] + "|" + f[2]));
                var found = o.Found;
                Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { Mod.Logs, Mod.Tasks, Mod.Registry, Mod.Usb }.Select(m => found[m]));
                Assert.Equal(4, found.Values.Sum());
                var end = o.End;
                var last = o.Of("DRAVABEX").Last();
                // From the third field on, the WACEND line must read 0, 4, 1, then whatever the
                // fourth field of the last DRAVABEX line holds, then high.
                Assert.Equal(new[] { "0", "4", "1", last[3], "high" }, end.Skip(2));
                // The last DRAVABEX line must carry 100 in its second field and 4 in its fifth.
                Assert.Equal(new[] { "100", "4" }, new[] { last[1], last[4] });
            }
        }

        [Fact]
        public void FullModeIsTheReportsMode() {
            using (var s = new Sandbox()) {
                string file = Path.Combine(s.Root, "r.json");
                Assert.Equal(0, s.Run("--mode", "full", "--out", file).Code);
                var r = Report(file);
                // The chosen mode must appear in two places in the report, under summary and under
                // os.
                Assert.Equal("full", ((Dictionary<string, object>)r["summary"])["scan_mode"]);
                Assert.Equal("full", ((Dictionary<string, object>)r["os"])["mode"]);
            }
        }

        [Fact]
        public void ArtifactsStageSkipsTheFileWalk() {
            using (var s = new Sandbox()) {
                s.Log("CitizenFX.log", "inject");
                var o = s.Run("--stage", "artifacts");
                Assert.DoesNotContain(o.Of("WACM"), f => f[1] == Mod.FS || f[1] == Mod.HashSig);
                // With no file walk the single log line is the only finding, so the WACEND field
                // that read 4 in the quick scan reads 1 here, followed by 0 and 0.
                Assert.Equal(new[] { "1", "0", "0" }, o.End.Skip(3).Take(3));
            }
        }

        [Fact]
        public void OutWritesTheReportInRiskOrderAndAMissingFolderIsAnError() {
            using (var s = new Sandbox()) {
                s.Log("CitizenFX.log", "inject");
                s.Tasks.Add(Sandbox.TaskExe);
                s.Usb("Disk&Ven_X", "132000000000000000");
                string file = Path.Combine(s.Root, "r.json");
                Assert.Equal(0, s.Run("--out", file).Code);
                var f = Findings(file);
                // Detection IDs follow the sorted order, so DET-0001 is the high finding and the
                // info one comes last.
                Assert.Equal(new[] { "DET-0001", "DET-0002", "DET-0003" }, f.Select(x => x["detection_id"]));
                Assert.Equal(new[] { "high", "medium", "info" }, f.Select(x => x["risk"]));

                // The folder yok is never created, so writing fails; the run still exits 0, prints
                // exactly one WACE line with the message and still ends with a single WACEND.
                var o = s.Run("--out", Path.Combine(s.Root, "yok", "r.json"));
                Assert.Equal(0, o.Code);
                Assert.Contains("rapor yazılamadı", o.Of("WACE").Single()[1]);
                Assert.Single(o.Of("WACEND"));
            }
        }

        [Fact]
        public void LogConfidenceIs35And6AHitUpTo65() {
            using (var s = new Sandbox()) {
                s.Log("one.log", "cheat loaded", "ok");
                // Seven matching lines in one file: at 35 plus 6 per hit this would reach 77, so
                // the expected 65 shows the cap.
                s.Log("many.log", Enumerable.Repeat("crash detected", 7).ToArray());
                string file = Path.Combine(s.Root, "r.json");
                s.Run("--out", file);
                var conf = Findings(file).ToDictionary(x => Path.GetFileName((string)x["path"]), x => x["confidence"]);
                // 41 is 35 plus 6 for one hit, so only the first of the two lines counts as a hit.
                Assert.Equal(41, conf["one.log"]);
                Assert.Equal(65, conf["many.log"]);
            }
        }

        [Fact]
        public void UsbDeviceWithoutInstallDateGivesNothing() {
            using (var s = new Sandbox()) {
                s.Usb("Disk&Ven_A", "132000000000000000");
                // A null install date must be dropped, leaving only Disk&Ven_A counted.
                s.Usb("Disk&Ven_B", null);
                Assert.Equal(1, s.Run().Found[Mod.Usb]);
            }
        }

        [Fact]
        public void RepeatedTaskGivesNothingMoreAndATrustedPathStillNeedsAValidSignature() {
            using (var s = new Sandbox()) {
                // Four entries, but the repeated TaskExe yields only one finding, and both
                // app-folder paths are still reported because these files carry no valid
                // signature.
                s.Tasks.AddRange(new[] { Sandbox.TaskExe, Sandbox.TaskExe, @"C:\Users\u\AppData\Local\FiveM\FiveM.app\upd.exe",
                    @"C:\Users\u\AppData\Local\FiveM\FiveM.app\plugins\x.dll" });
                string file = Path.Combine(s.Root, "r.json");
                Assert.Equal(3, s.Run("--out", file).Found[Mod.Tasks]);
                // Findings keep the order of first appearance with the duplicate removed.
                Assert.Equal(new[] { Sandbox.TaskExe, @"C:\Users\u\AppData\Local\FiveM\FiveM.app\upd.exe", @"C:\Users\u\AppData\Local\FiveM\FiveM.app\plugins\x.dll" },
                    Findings(file).Select(x => x["path"]));
            }
        }

        [Fact]
        public void SameRunEntryInBothHivesMergesWithRaisedConfidence() {
            using (var s = new Sandbox()) {
                string exe = s.LocalData + @"\Temp\evil.exe";
                // One hive holds the path quoted and followed by an argument, the other holds it
                // bare; both must resolve to the same exe path.
                s.Reg(true, Sandbox.RunKey, "upd", "string", "\"" + exe + "\" -silent");
                s.Reg(false, Sandbox.RunKey, "upd", "string", exe);
                string file = Path.Combine(s.Root, "r.json");
                // Both hives count as registry hits, yet the report holds a single merged finding.
                Assert.Equal(2, s.Run("--out", file).Found[Mod.Registry]);
                var f = Findings(file).Single();
                Assert.Equal(exe, f["path"]);
                // A base of 74 raised by a third of its excess over 50, using integer division: 74
                // + 24 / 3 = 82.
                Assert.Equal(74 + (74 - 50) / 3, f["confidence"]);
            }
        }

        [Fact]
        public void PipeAndNewlineInAPrintedFieldAreReplaced() {
            using (var s = new Sandbox()) {
                // The temp folder name contains a pipe, which separates the fields of printed
                // lines, and a newline, which would split the line.
                s.Env["TMPDIR"] = Path.Combine(s.Root, "a|b\nc");
                // The printed WACT value shows the pipe turned into a slash and the newline into a
                // space, with a trailing slash appended.
                Assert.Contains("WACT|" + Path.Combine(s.Root, "a/b c") + "/", s.Run().Lines);
            }
        }
    }
}
