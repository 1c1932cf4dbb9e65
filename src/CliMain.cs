/*
 * Reads command-line flags, runs one scan whose progress callbacks print pipe-separated lines to
 * standard output, then optionally writes a JSON report to a file and uploads the result. It ends
 * with a summary line. The exit code is 2 if the scan itself throws and 0 otherwise;
 * report-writing or upload failures do not change it.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace MellaNex {
    internal static class CliMain {
        static int Main(string[] args) {
            // Uses UTF-8 without a byte-order mark so the reader of stdout gets no BOM bytes
            // before the first line. Any failure setting it is ignored.
            try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); } catch {}

            string license=null;
            string mode="quick";
            string outPath=null;
            string stage="all";
            bool upload=false;
            // Unknown arguments are skipped. A value flag given as the last argument, with no
            // value after it, is ignored. A repeated flag keeps its last value.
            for(int i=0;i<args.Length;i++) {
                var a=args[i];
                if(a=="--license" && i+1<args.Length) license=args[++i];
                else if(a=="--mode" && i+1<args.Length) mode=args[++i];
                else if(a=="--out" && i+1<args.Length) outPath=args[++i];
                else if(a=="--stage" && i+1<args.Length) stage=args[++i];
                else if(a=="--upload") upload=true;
            }

            // Only the exact, case-sensitive string "full" selects full mode, so "--mode Full"
            // runs as quick.
            var opt = new ScanOptions(mode=="full");
            opt.NoContentCheck = true;
            if(stage=="artifacts") opt.SkipFileWalk = true;   // mimsel aşama: sadece canlı artifact'lar
            var sc = new Scanner();
            var sw = Stopwatch.StartNew();
            // Every free-text field goes through Safe so a pipe or newline in a detail cannot
            // shift the fields. The last field is milliseconds since the stopwatch above started.
            sc.OnModule = m => Console.WriteLine("WACM|{0}|{1}|{2}|{3}|{4}", m.Id, m.State, m.Found, Safe(m.Detail), sw.ElapsedMilliseconds);
            sc.OnTarget = t => Console.WriteLine("WACT|{0}", Safe(t));
            // Live progress and phase progress share one prefix and one layout: percent, label,
            // file count, findings so far.
            sc.OnLive = (target, files, pct) => { Console.WriteLine("DRAVABEX|{0}|{1}|{2}|{3}", pct, Safe(Path.GetFileName(target)), files, sc.FindingsCount); };
            ScanResult r;
            try {
                r = sc.Run((ph, pct) => { Console.WriteLine("DRAVABEX|{0}|{1}|{2}|{3}", pct, Safe(ph), sc.FilesScanned, sc.FindingsCount); }, opt);
            } catch(Exception ex) {
                // A failed scan prints one error line and exits with 2, before any report file or
                // upload.
                Console.WriteLine("WACE|{0}", Safe(ex.GetType().Name + ": " + ex.Message));
                return 2;
            }

            if(!string.IsNullOrEmpty(outPath)) {
                try {
                    // A write failure is only printed; the upload and summary still follow.
                    File.WriteAllText(outPath, Supabase.FullReportJson(r), new System.Text.UTF8Encoding(false));
                } catch(Exception ex) { Console.WriteLine("WACE|{0}", Safe("rapor yazılamadı: " + ex.Message)); }
            }

            bool uploaded=false;
            // Upload needs both --upload and a non-empty license. Detections are sent only after
            // the scan record was accepted and there is at least one finding.
            if(upload && !string.IsNullOrEmpty(license)) {
                uploaded = Supabase.SubmitScan(license, r);
                if(uploaded && r.Findings.Count>0) Supabase.SubmitDetections(license, r.ScanKey, r.Findings);
            }

            // Özet satırı: arayüz bunu parse eder.
            Console.WriteLine("WACEND|{0}|{1}|{2}|{3}|{4}|{5}",
                r.ScanKey, uploaded?"1":"0", r.Summary.Detections, r.Summary.TotalFiles, r.Summary.TotalScanned, r.Summary.Risk);
            return 0;
        }

        /// <summary>
        /// Example: "a|b\nc" becomes "a/b c"; null becomes an empty string.
        /// </summary>
        static string Safe(string s) { if(s==null) return ""; return s.Replace("|","/").Replace("\r"," ").Replace("\n"," "); }
    }
}
