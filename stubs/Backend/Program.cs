// Stand-in for the scanner's hosted REST backend, not the backend itself: a small HttpListener
// program for this machine, written from the calls of src/Supabase.cs alone. It keeps its data in
// memory while it runs, and its licence check always refuses.
// Start: mono Backend.exe PORT KEY   (listens on http://127.0.0.1:PORT/)
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace MellaNex.Stubs {
    static class Backend {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        // lisans anahtarı -> tarama anahtarı -> tarama
        static readonly Dictionary<string, Dictionary<string, Dictionary<string, object>>> Scans =
            new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();

        static void Main(string[] args) {
            string key = args[1];
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            http.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
            while (true) {
                var ctx = http.GetContext();
                int status = 200;
                object answer;
                try {
                    string body;
                    using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                    string path = ctx.Request.Url.AbsolutePath;
                    // Only paths under /rest/v1/rpc/ are served here and any other path gives 404,
                    // while Supabase's REST API also serves tables under /rest/v1/.
                    if (ctx.Request.Headers["apikey"] != key) { status = 401; answer = Fail("geçersiz API anahtarı"); }
                    else if (!path.StartsWith("/rest/v1/rpc/")) { status = 404; answer = Fail("bulunamadı"); }
                    else answer = Call(path.Substring(13), Json.Deserialize<Dictionary<string, object>>(body), ref status);
                } catch (Exception ex) { status = 400; answer = Fail(ex.Message); }
                byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
        }

        static object Call(string name, Dictionary<string, object> p, ref int status) {
            string license = Str(p, "p_license_key") ?? "";
            if (!Scans.ContainsKey(license)) Scans[license] = new Dictionary<string, Dictionary<string, object>>();
            var mine = Scans[license];
            switch (name) {
                case "validate_license":
                    return new Dictionary<string, object> { { "valid", false } };
                case "submit_scan": {
                    string sk = Str(p, "p_scan_key");
                    if (sk == null) return Fail("p_scan_key eksik");
                    mine[sk] = new Dictionary<string, object> {
                        { "scan_key", sk }, { "status", Get(p, "p_status") }, { "summary", Get(p, "p_summary") }, { "os", Get(p, "p_os") },
                        { "started_at", Get(p, "p_started_at") }, { "finished_at", Get(p, "p_finished_at") }, { "detections", new List<object>() } };
                    return Ok();
                }
                case "submit_detections": {
                    var s = Find(mine, Str(p, "p_scan_key"));
                    if (s == null) return Fail("tarama bulunamadı");
                    foreach (object d in (IEnumerable)Get(p, "p_detections") ?? new object[0]) Dets(s).Add(d);
                    return Ok();
                }
                case "scan_history": {
                    int limit = Convert.ToInt32(Get(p, "p_limit") ?? 10);
                    return mine.Values.OrderByDescending(s => Convert.ToString(s["started_at"])).Take(limit)
                        .Select(s => new Dictionary<string, object> {
                            { "scan_key", s["scan_key"] }, { "status", s["status"] }, { "started_at", s["started_at"] },
                            { "risk", Get(s["summary"], "risk") }, { "detections", Dets(s).Count } }).ToList();
                }
                case "get_scan":
                    return Find(mine, Str(p, "p_scan_key"));
                case "compare_scans": {
                    var a = Find(mine, Str(p, "p_a")); var b = Find(mine, Str(p, "p_b"));
                    if (a == null || b == null) return null;
                    return new Dictionary<string, object> {
                        { "a_risk", Get(a["summary"], "risk") }, { "a_detections", Dets(a).Count },
                        { "b_risk", Get(b["summary"], "risk") }, { "b_detections", Dets(b).Count },
                        { "only_a", Only(a, b) }, { "only_b", Only(b, a) } };
                }
                default:
                    status = 404;
                    return Fail("bilinmeyen çağrı: " + name);
            }
        }

        /// <summary>
        /// Detections of a that b lacks, compared by path and title.
        /// </summary>
        static List<object> Only(Dictionary<string, object> a, Dictionary<string, object> b) {
            var inB = new HashSet<string>(Dets(b).Select(Id));
            return Dets(a).Where(d => !inB.Contains(Id(d)))
                .Select(d => (object)new Dictionary<string, object> { { "path", Get(d, "path") }, { "title", Get(d, "title") } }).ToList();
        }
        static string Id(object d) { return Get(d, "path") + "\n" + Get(d, "title"); }
        static List<object> Dets(Dictionary<string, object> scan) { return (List<object>)scan["detections"]; }
        static Dictionary<string, object> Find(Dictionary<string, Dictionary<string, object>> mine, string sk) {
            Dictionary<string, object> s; return sk != null && mine.TryGetValue(sk, out s) ? s : null;
        }
        static object Get(object o, string k) {
            var d = o as IDictionary<string, object>; object v; return d != null && d.TryGetValue(k, out v) ? v : null;
        }
        static string Str(object o, string k) { object v = Get(o, k); return v == null ? null : Convert.ToString(v); }
        static Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
        static Dictionary<string, object> Fail(string msg) { return new Dictionary<string, object> { { "ok", false }, { "error", msg } }; }
    }
}
