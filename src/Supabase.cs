/*
 * Builds JSON request bodies by hand with JsonWriter and POSTs them to RPC endpoints under Url.
 * Every remote call goes through Post, which returns the response text or null and leaves the
 * reason in the shared LastError. Nested parts such as summary, OS, modules, samples and evidence
 * are rendered to strings first and spliced in with KVRaw or Raw, so each helper must produce
 * complete JSON on its own. FullReportJson reuses the same helpers for the local report file.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;

namespace MellaNex {
    public static class Supabase {
        /// <summary>
        /// Read once from the environment when the type is first used, falling back to the built-in
        /// values. Both are public and can be reassigned before a call.
        /// </summary>
        public static string Url = Environment.GetEnvironmentVariable("SUPABASE_URL") ?? "https://scanner-backend.example";
        public static string Key = Environment.GetEnvironmentVariable("SUPABASE_KEY") ?? "YOUR_SUPABASE_PUBLISHABLE_KEY";
        public static bool OfflineMode = false;
        /// <summary>
        /// Reset at the start of each Post, so it only describes the most recent request.
        /// </summary>
        public static string LastError = null;

        static string Post(string path, string json) {
            LastError = null;
            // Assigns rather than adds, so TLS 1.2 becomes the only enabled protocol for the whole
            // process. Any failure to set it is ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            try {
                var req = (HttpWebRequest)WebRequest.Create(Url + path);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                // The same key goes out both as the apikey header and as the bearer token.
                req.Headers.Add("apikey", Key);
                req.Headers.Add("Authorization", "Bearer " + Key);
                // 20 seconds for getting the response, and separately for each stream read or
                // write.
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                // Content-Length ile gönderim: chunked yok.
                byte[] data = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(json) ? "{}" : json);
                // The length must be set before GetRequestStream is called. An empty or null body
                // is sent as "{}" (2 bytes).
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);
                // HttpWebRequest throws WebException for non-success status codes, so this path
                // only reads success bodies.
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return sr.ReadToEnd();
                }
            } catch (WebException we) {
                // Sunucu hata gövdesini (DB hatası vs.) görmek için oku — asla UI'ı çökertme
                string body = null;
                try {
                    if (we.Response != null)
                        using (var sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                            body = sr.ReadToEnd();
                } catch {}
                // The server's error body wins over the exception text; an empty body gives an
                // empty LastError rather than the message.
                LastError = body ?? we.Message;
                return null;
            } catch (Exception ex) {
                // Any other failure, such as a malformed Url or a network error, also ends as
                // null, so callers see no exception from Post.
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns false, with both outputs null, on transport failure or when "valid" is not true.
        /// The display name falls back to "username" when "display_name" is absent.
        /// </summary>
        public static bool ValidateLicense(string key, out string plan, out string displayName) {
            plan = null; displayName = null;
            string body = new JsonWriter().Obj().KV("p_license_key", key).EndObj().ToString();
            string r = Post("/rest/v1/rpc/validate_license", body);
            if (r == null) return false;
            if (!JsonMini.GetBool(r, "valid")) return false;
            plan = JsonMini.GetString(r, "plan");
            displayName = JsonMini.GetString(r, "display_name") ?? JsonMini.GetString(r, "username");
            return true;
        }

        public static bool SubmitScan(string licenseKey, ScanResult r) {
            var w = new JsonWriter();
            // The T and Z in the format are copied literally, so the value is UTC only if the
            // stored time already is.
            w.Obj().KV("p_license_key", licenseKey)
                .KV("p_scan_key", r.ScanKey)
                .KV("p_status", r.Status)
                .KVRaw("p_summary", SummaryJson(r))
                .KVRaw("p_os", OsJson(r.Os))
                .KV("p_started_at", r.StartedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"))
                .KV("p_finished_at", r.FinishedAt.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"))
                .EndObj();
            string resp = Post("/rest/v1/rpc/submit_scan", w.ToString());
            // A null reply or a reply without ok=true counts as failure.
            return resp != null && JsonMini.GetBool(resp, "ok");
        }

        /// <summary>
        /// Each finding is rendered by its own writer and spliced in with commas only between
        /// items; three findings give [a,b,c]. The field set matches the findings in
        /// FullReportJson.
        /// </summary>
        public static bool SubmitDetections(string licenseKey, string scanKey, List<Finding> findings) {
            var arr = new JsonWriter();
            arr.Arr();
            for(int i=0;i<findings.Count;i++) {
                var f = findings[i];
                var obj = new JsonWriter();
                obj.Obj().KV("detection_id", f.DetectionId)
                    .KV("risk", RiskUtil.Name(f.Risk))
                    .KV("category", f.Category)
                    .KV("title", f.Title)
                    .KV("path", f.Path)
                    .KV("hash", f.Hash)
                    .KV("reason", f.Reason)
                    .KV("confidence", f.Confidence)
                    .KVRaw("evidence", EvidenceJson(f.Evidence))
                    .EndObj();
                arr.Raw(obj.ToString());
                if(i<findings.Count-1) arr.Raw(",");
            }
            arr.EndArr();

            var body = new JsonWriter();
            body.Obj().KV("p_license_key", licenseKey)
                .KV("p_scan_key", scanKey)
                .KVRaw("p_detections", arr.ToString())
                .EndObj();
            string resp = Post("/rest/v1/rpc/submit_detections", body.ToString());
            return resp != null && JsonMini.GetBool(resp, "ok");
        }

        /// <summary>
        /// Returns the raw response text unparsed, or null on failure.
        /// </summary>
        public static string ScanHistoryRaw(string licenseKey, int limit) {
            string body = new JsonWriter().Obj()
                .KV("p_license_key", licenseKey)
                .KV("p_limit", limit)
                .EndObj().ToString();
            return Post("/rest/v1/rpc/scan_history", body);
        }

        public static Dictionary<string,object> GetScanRaw(string licenseKey, string scanKey) {
            string body = new JsonWriter().Obj()
                .KV("p_license_key", licenseKey)
                .KV("p_scan_key", scanKey)
                .EndObj().ToString();
            string resp = Post("/rest/v1/rpc/get_scan", body);
            return Parser.ParseObject(resp);
        }

        public static Dictionary<string,object> CompareRaw(string licenseKey, string a, string b) {
            string body = new JsonWriter().Obj()
                .KV("p_license_key", licenseKey)
                .KV("p_a", a)
                .KV("p_b", b)
                .EndObj().ToString();
            string resp = Post("/rest/v1/rpc/compare_scans", body);
            return Parser.ParseObject(resp);
        }

        /// <summary>
        /// Shared by the upload and the report file, so both carry the same summary shape.
        /// </summary>
        static string SummaryJson(ScanResult r) {
            var s = r.Summary;
            var w = new JsonWriter();
            w.Obj()
              .KV("total_files", s.TotalFiles)
              .KV("total_scanned", s.TotalScanned)
              .KV("detections", s.Detections)
              .KV("risk", s.Risk)
              .KV("confidence", s.Confidence)
              .KV("duration_ms", s.DurationMs)
              .KV("scanner_version", s.ScannerVersion)
              .KV("scan_mode", s.ScanMode)
              .KV("modules_done", s.ModulesDone)
              .KV("modules_total", s.ModulesTotal)
              // örnek dosya listesi — path + hash + imza özeti
              .KVRaw("sample_files", SampleJson(r.SampleFiles))
              .KVRaw("modules", ModulesJson(r.Modules))
              .EndObj();
            return w.ToString();
        }

        /// <summary>
        /// Skips null entries and entries without a path. The first flag places commas only between
        /// written items, so [A, null, B] yields [{A},{B}] with no stray comma.
        /// </summary>
        static string SampleJson(List<FileRecord> files) {
            var w = new JsonWriter();
            w.Arr();
            bool first = true;
            if (files != null)
                for (int i = 0; i < files.Count; i++) {
                    var f = files[i];
                    if (f == null || string.IsNullOrEmpty(f.Path)) continue;
                    var o = new JsonWriter();
                    o.Obj()
                      .KV("path", f.Path)
                      .KV("ext", f.Ext)
                      .KV("size", f.Size)
                      .KV("exec", f.IsExec)
                      .KV("signed", f.SigValid)
                      .KV("publisher", f.SigSubject)
                      .KV("fivem", f.FromFiveM)
                      .KV("hash", f.Sha256)
                      .EndObj();
                    if (!first) w.Raw(",");
                    w.Raw(o.ToString());
                    first = false;
                }
            w.EndArr();
            return w.ToString();
        }

        /// <summary>
        /// Same first-flag pattern; null modules are skipped.
        /// </summary>
        static string ModulesJson(List<ModuleStatus> mods) {
            var w = new JsonWriter();
            w.Arr();
            bool first = true;
            if (mods != null)
                for (int i = 0; i < mods.Count; i++) {
                    var m = mods[i];
                    if (m == null) continue;
                    var o = new JsonWriter();
                    o.Obj().KV("id", m.Id).KV("name", m.Name).KV("state", m.State)
                        .KV("found", m.Found).KV("detail", m.Detail).EndObj();
                    if (!first) w.Raw(",");
                    w.Raw(o.ToString());
                    first = false;
                }
            w.EndArr();
            return w.ToString();
        }

        /// <summary>
        /// os must not be null, since foreach throws on null. Keys appear in the dictionary's
        /// enumeration order.
        /// </summary>
        static string OsJson(Dictionary<string,string> os) {
            var w = new JsonWriter();
            w.Obj();
            foreach(var kv in os) w.KV(kv.Key, kv.Value);
            w.EndObj();
            return w.ToString();
        }

        /// <summary>
        /// Nothing is skipped here, so comparing the index with the count is enough for comma
        /// placement; ev must not be null.
        /// </summary>
        static string EvidenceJson(List<Evidence> ev) {
            var w = new JsonWriter();
            w.Arr();
            for(int i=0;i<ev.Count;i++) {
                w.Raw(new JsonWriter().Obj().KV("k",ev[i].K).KV("v",ev[i].V).EndObj().ToString());
                if(i<ev.Count-1) w.Raw(",");
            }
            w.EndArr();
            return w.ToString();
        }

        /// <summary>
        /// Uses round-trip "o" timestamps, unlike the literal-Z format of SubmitScan. The
        /// detections member only holds the count; the entries themselves go in the findings array.
        /// </summary>
        public static string FullReportJson(ScanResult r) {
            var w = new JsonWriter();
            w.Obj()
             .KV("scan_key", r.ScanKey)
             .KV("status", r.Status)
             .KV("started_at", r.StartedAt.ToString("o"))
             .KV("finished_at", r.FinishedAt.ToString("o"))
             .KVRaw("summary", SummaryJson(r))
             .KVRaw("os", OsJson(r.Os))
             .KVRaw("detections", new JsonWriter().Obj().KV("count", r.Findings.Count).EndObj().ToString());
            // Key followed by Arr opens the array inside the outer object. It is closed by EndArr
            // and then EndObj, in that reverse order.
            w.Key("findings").Arr();
            for(int i=0;i<r.Findings.Count;i++) {
                 var f = r.Findings[i];
                 w.Raw(new JsonWriter().Obj()
                    .KV("detection_id", f.DetectionId)
                    .KV("risk", RiskUtil.Name(f.Risk))
                    .KV("category", f.Category)
                    .KV("title", f.Title)
                    .KV("path", f.Path)
                    .KV("hash", f.Hash)
                    .KV("reason", f.Reason)
                    .KV("confidence", f.Confidence)
                    .KVRaw("evidence", EvidenceJson(f.Evidence))
                    .EndObj().ToString());
                 if(i<r.Findings.Count-1) w.Raw(",");
            }
            w.EndArr();
            w.EndObj();
            return w.ToString();
        }
    }
}
