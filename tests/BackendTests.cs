using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MellaNex.Tests {
    /// <summary>The backend's stand-in, stubs/Backend, running on a free port of this machine.</summary>
    public class BackendFixture : IDisposable {
        public const string Key = "test-key";
        public readonly string Url;
        readonly Process _p;

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port, which is read back and released at
        /// once. The port is only known to be free at that moment.
        /// </summary>
        public static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port;
        }
        public BackendFixture() {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            _p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Sandbox.Bin, "Backend.exe") + "\" " + port + " " + Key) {
                UseShellExecute = false, RedirectStandardOutput = true });
            // The backend prints its single "listening on" line only after HttpListener.Start
            // returns, so blocking on this read keeps tests from sending requests before the
            // listener accepts them.
            _p.StandardOutput.ReadLine();
        }
        /// <summary>
        /// Kill throws if the process has already exited, and that is ignored.
        /// </summary>
        public void Dispose() { try { _p.Kill(); } catch { } }
    }

    public class BackendTests : IClassFixture<BackendFixture> {
        readonly BackendFixture _be;
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so this resets the static Url
        /// and Key before each one, undoing the changes FailureLeavesTheErrorInLastError makes.
        /// </summary>
        public BackendTests(BackendFixture be) { _be = be; Supabase.Url = be.Url; Supabase.Key = BackendFixture.Key; }

        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens. The backend buckets scans by licence
        /// key, so a new key starts from an empty history.
        /// </summary>
        static string License() { return "L-" + Guid.NewGuid().ToString("N"); }

        /// <summary>
        /// Seeds one FiveM log line and one scheduled task pointing at TaskExe so the scan has
        /// something to report, and passes the backend's address and key through the environment.
        /// </summary>
        Output Upload(params string[] args) {
            using (var s = new Sandbox()) {
                s.Log("CitizenFX.log", "inject");
                s.Tasks.Add(Sandbox.TaskExe);
                s.Env["SUPABASE_URL"] = _be.Url; s.Env["SUPABASE_KEY"] = BackendFixture.Key;
                return s.Run(args);
            }
        }

        [Fact]
        public void UploadStoresTheScanWithItsDetections() {
            string lic = License();
            var end = Upload("--upload", "--license", lic).End;
            Assert.Equal(new[] { "1", "2" }, new[] { end[2], end[3] });
            // Field 1 of the WACEND line is the scan key the run uploaded under, used here to
            // fetch the stored scan.
            var scan = Supabase.GetScanRaw(lic, end[1]);
            var dets = (List<Dictionary<string, object>>)scan["detections"];
            Assert.Equal(new[] { "DET-0001", "DET-0002" }, dets.Select(d => d["detection_id"]));
            Assert.Equal(new[] { Sandbox.TaskExe, "fivem-log" }, new[] { dets[0]["path"], dets[1]["category"] });
            Assert.Contains("\"scan_key\":\"" + end[1] + "\"", Supabase.ScanHistoryRaw(lic, 10));
        }

        [Fact]
        public void UploadWithoutLicenseSendsNothing() {
            Assert.Equal("0", Upload("--upload").End[2]);
            // The backend files a missing licence under the empty key. That bucket's history stays
            // "[]" only if the licence-less run submitted nothing.
            Assert.Equal("[]", Supabase.ScanHistoryRaw(null, 10));
        }

        [Fact]
        public void LicenceIsNeverValid() {
            string plan, name;
            Assert.False(Supabase.ValidateLicense(License(), out plan, out name));
            Assert.Null(plan);
            Assert.Null(name);
        }

        /// <summary>
        /// Every finding gets the same title "t". The backend's compare matches detections on path
        /// plus title, so here they differ by path alone.
        /// </summary>
        static ScanResult Scan(string key, params string[] paths) {
            var r = new ScanResult { ScanKey = key, StartedAt = DateTime.UtcNow, FinishedAt = DateTime.UtcNow };
            r.Findings.AddRange(paths.Select(p => new Finding { Path = p, Title = "t", Risk = Risk.High }));
            return r;
        }

        [Fact]
        public void CompareShowsWhatOnlyOneScanHas() {
            string lic = License();
            foreach (var r in new[] { Scan("A", "x.exe", "y.exe"), Scan("B", "x.exe") }) {
                Assert.True(Supabase.SubmitScan(lic, r));
                Assert.True(Supabase.SubmitDetections(lic, r.ScanKey, r.Findings));
            }
            // Scan A has x.exe and y.exe and scan B has only x.exe, so only_a holds y.exe and
            // only_b is empty. The counts come back as the strings "2" and "1".
            var c = Supabase.CompareRaw(lic, "A", "B");
            Assert.Equal("y.exe", ((List<Dictionary<string, object>>)c["only_a"]).Single()["path"]);
            Assert.Empty((List<Dictionary<string, object>>)c["only_b"]);
            Assert.Equal(new object[] { "2", "1" }, new[] { c["a_detections"], c["b_detections"] });
            // An unknown scan key makes get_scan return null, which the backend serialises as JSON
            // null.
            Assert.Null(Supabase.GetScanRaw(lic, "C"));
        }

        [Fact]
        public void FailureLeavesTheErrorInLastError() {
            // With a wrong key the backend replies 401 with an {"ok":false,"error":...} body, and
            // the test expects that body in LastError.
            Supabase.Key = "wrong";
            Assert.False(Supabase.SubmitScan(License(), Scan("A")));
            Assert.Contains("\"error\":", Supabase.LastError);

            Supabase.Key = BackendFixture.Key;
            // A fresh free port has nothing listening on it, so the request fails before any
            // response arrives. LastError must then hold a message that is not a JSON body.
            Supabase.Url = "http://127.0.0.1:" + BackendFixture.FreePort();
            Assert.False(Supabase.SubmitScan(License(), Scan("A")));
            Assert.False(string.IsNullOrEmpty(Supabase.LastError));
            Assert.DoesNotContain("{", Supabase.LastError);
        }
    }
}
