/*
 * Runs a fixed sequence of evidence modules over the local Windows machine and turns what each one
 * sees into Finding objects, each with a risk level and a confidence score. The modules cover a
 * bounded file walk, hashing and signature checks, running processes and their modules, registry
 * autoruns, services, the Startup folder, scheduled tasks, the USN journal,
 * Prefetch/Amcache/Recent artifacts, FiveM logs and USB history. Run drives the sequence through
 * RunModule, which reports progress and swallows any exception, so a failing module does not stop
 * the ones after it. The file walk fills _files, which AnalyzeFiles, Correlate and BuildSample
 * read later, so the file modules must run first. Correlate raises confidence where one path
 * gathers several evidence categories, and Finalize then merges findings by path, sorts them,
 * derives the overall risk and confidence, and keeps at most 80.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.ServiceProcess;
using Microsoft.Win32;

namespace MellaNex
{
    /// <summary>
    /// Kanıt-odaklı tarayıcı.
    ///
    /// Tasarım: Her bulgu bir 'delil'dir, kesin suçlama değildir.
    ///
    /// Tüm ağır işler try/catch + süre/sayı sınırı (budget) ile korunur.
    /// Skorlar "güven" olarak raporlanır.
    /// </summary>
    public class Scanner
    {
        /// <summary>
        /// File records added by Walk through ReadRecord. A record is added only for an executable
        /// extension or a path containing FiveM, and it is dropped when ReadRecord fails.
        /// AnalyzeFiles, Correlate and BuildSample all read this list after the file modules have
        /// filled it.
        /// </summary>
        private List<FileRecord> _files = new List<FileRecord>();
        /// <summary>
        /// Every finding created by New, in creation order. Correlate and Finalize change these
        /// objects in place, so evidence added after creation still reaches the result.
        /// </summary>
        private List<Finding> _findings = new List<Finding>();
        private List<ModuleStatus> _modules = new List<ModuleStatus>();
        /// <summary>
        /// Filled by AddFinding with the first finding seen for each non-empty path, compared
        /// case-insensitively. A later finding on the same path leaves the stored entry as it is.
        /// </summary>
        private Dictionary<string, Finding> _byPath = new Dictionary<string, Finding>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Assigned at the start of Run. TimeUp, Walk, ReadRecord and the module methods read it,
        /// so they depend on Run having set it first.
        /// </summary>
        private ScanOptions _opt;
        /// <summary>
        /// Latest UTC start time of a process named FiveM or FiveM_GTAProcess, recorded by
        /// ScanProcesses. It stays null when no such process was readable, and in that case
        /// Correlate skips its timeline pass.
        /// </summary>
        private DateTime? _fivemLaunch;
        /// <summary>
        /// Number of distinct file paths Walk has enumerated. It is incremented before the
        /// extension filter, so it counts files looked at, not files recorded, and it is compared
        /// against the walk cap.
        /// </summary>
        private int _scanned;
        /// <summary>
        /// Tick count taken just before the modules run. TimeUp measures elapsed time from it.
        /// </summary>
        private int _startTick;
        /// <summary>
        /// Remaining Authenticode checks for walked files, set per run to 2500 for a full-disk scan
        /// or 900 for a quick scan. Each check in ReadRecord spends one.
        /// </summary>
        private int _sigBudget;
        /// <summary>
        /// Remaining budgeted SHA-256 computations for PE-like files in ReadRecord. Small
        /// non-budgeted files are hashed outside this count.
        /// </summary>
        private int _hashBudget;
        /// <summary>
        /// Remaining signature checks on modules loaded into FiveM processes. It is shared across
        /// all processes in one run, and AnalyzeModules stops checking once it reaches zero.
        /// </summary>
        private int _procSigBudget;

        /// <summary>
        /// Receives the ModuleStatus instance held in _modules on each state change. Listeners
        /// therefore see the same object that ends up in the result.
        /// </summary>
        public Action<ModuleStatus> OnModule;
        public Action<string> OnTarget;          // şu an taranan hedef (canlı kullanıcı görünümü)
        /// <summary>
        /// Invoked every 400th file Walk iterates, with the current root, the running _scanned
        /// count and a percentage clamped to 4..33.
        /// </summary>
        public Action<string, int, int> OnLive;  // (path, taranan, yüzdeTahmini) periyodik canlı durum
        /// <summary>
        /// Shared iteration counter across all Walk calls. It only paces OnLive, which fires when
        /// the counter is a multiple of 400.
        /// </summary>
        private int _liveTick;
        /// <summary>
        /// Denominator for the live percentage. It holds 12000 until ScanAllTargets replaces it
        /// with the real cap.
        /// </summary>
        private int _liveBudget = 12000;         // dinamik canlı üst sınır
        /// <summary>
        /// Lowercase 64-character lines loaded from fivem_cheats.txt. They are compared against the
        /// lowercase hex output of Sha256.
        /// </summary>
        private HashSet<string> _cheatHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lowercase extensions with a leading dot, matched exactly against a lowercased
        /// Path.GetExtension result. The list holds scripts, installers and shortcuts as well as PE
        /// images, so .lnk and .lua count as executable throughout the scanner.
        /// </summary>
        private static readonly string[] ExecExts = {
            ".exe", ".dll", ".sys", ".ocx", ".cpl", ".scr", ".cmd", ".bat", ".ps1", ".vbs",
            ".js", ".wsf", ".msi", ".asi", ".lua", ".lua54", ".py", ".jar", ".lnk"
        };

        // Kötü amaçlı/cheat kelime kalıpları (zayıf sinyal, ad bazlı)
        private static readonly string[] CheatTokens = {
            "cheat", "cheatz", "aimbot", "wallhack", "modmenu", "mod_menu", "silentaim", "triggerbot",
            "bhop", "menuhax", "unobtainium", "phantom", "gameconqueror", "scriptexecutor", "redengine",
            "memoryedit", "injector", "keygen", "trainer", "aim_bot", "wall_hack", "esp_hack", "noclip_hack"
        };

        /// <summary>
        /// True once more than MaxDurationMs milliseconds have passed since _startTick. Loops check
        /// it to stop starting new work; it never interrupts a call already in progress.
        /// </summary>
        private bool TimeUp()
        {
            return Environment.TickCount - _startTick > _opt.MaxDurationMs;
        }

        public int FilesScanned { get { return _scanned; } }
        public int FindingsCount { get { return _findings.Count; } }

        // ---------------------------------------------------------------
        // Modül durum yönetimi
        // ---------------------------------------------------------------
        private void InitModules()
        {
            // Twelve modules are registered in display order. Run later reports this count as both
            // ModulesDone and ModulesTotal.
            _modules.Clear();
            Add(Mod.FS, "Dosya Sistemi Katmanları");
            Add(Mod.HashSig, "SHA-256 & Dijital İmza");
            Add(Mod.Process, "Çalışan Process & Module");
            Add(Mod.Registry, "Registry Kalıcılığı");
            Add(Mod.Services, "Windows Servisleri");
            Add(Mod.Startup, "Başlangıç & Startup");
            Add(Mod.Tasks, "Zamanlanmış Görevler");
            Add(Mod.Usn, "Silinmiş / Yeniden Ad İzleri");
            Add(Mod.Artifact, "Sistem Artifact'leri (Prefetch/Amcache)");
            Add(Mod.Logs, "FiveM Logları");
            Add(Mod.Usb, "USB / Harici Depolama");
            Add(Mod.Correlate, "Kanıt Korelasyonu & Skorlama");
        }
        private void Add(string id, string name) { _modules.Add(new ModuleStatus(id, name)); }
        /// <summary>
        /// Linear search by id. It returns null for an unknown id, and the status setters then do
        /// nothing and fire no event.
        /// </summary>
        private ModuleStatus ModById(string id)
        {
            for (int i = 0; i < _modules.Count; i++) if (_modules[i].Id == id) return _modules[i];
            return null;
        }
        private void MarkRun(string id)
        {
            SetState(id, "running");
        }
        private void MarkDone(string id, string detail)
        {
            ModuleStatus m = ModById(id); if (m == null) return;
            // Found is recounted from _findings by module id and replaces the live count built by
            // Bump. AnalyzeFiles creates Mod.FS naming findings after the FS module is already
            // done, so those reach FS's Found only through Bump.
            m.State = "done"; m.Detail = detail; m.Found = CountFindingsInModule(id);
            if (OnModule != null) OnModule(m);
        }
        private void SetState(string id, string state)
        {
            ModuleStatus m = ModById(id); if (m == null) return;
            m.State = state;
            if (OnModule != null) OnModule(m);
        }
        /// <summary>
        /// Live increment made by New as each finding is created. It lets a listener watching a
        /// running module see counts rise before MarkDone recounts them.
        /// </summary>
        private void Bump(string id) { ModuleStatus m = ModById(id); if (m != null) m.Found++; }
        /// <summary>
        /// Counts findings tagged with this module, whatever module was running when each was
        /// created.
        /// </summary>
        private int CountFindingsInModule(string id)
        {
            int n = 0; for (int i = 0; i < _findings.Count; i++) if (_findings[i].Module == id) n++; return n;
        }

        // ---------------------------------------------------------------
        // Ana akış
        // ---------------------------------------------------------------
        public ScanResult Run(Action<string, int> progress)
        {
            // Runs with default ScanOptions, because a null options argument falls back to them.
            return Run(progress, null);
        }
        public ScanResult Run(Action<string, int> progress, ScanOptions options)
        {
            // A null options argument falls back to a default ScanOptions, so _opt is never null
            // once Run starts.
            _opt = options ?? new ScanOptions();
            ScanResult r = new ScanResult();
            // The key uses local time at one-second resolution, so two runs started in the same
            // second share the same ScanKey.
            r.ScanKey = "SCAN-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            r.StartedAt = DateTime.UtcNow;
            // t0 measures the whole run for DurationMs, including CollectOs and the list loading.
            // _startTick, set just after, is the reference for TimeUp.
            int t0 = Environment.TickCount;

            InitModules();
            _startTick = Environment.TickCount;
            // Example: a quick scan allows 900 signature checks and 1200 budgeted hashes, and a
            // full scan allows 2500 of each. Module signature checks in FiveM processes are
            // limited to 30 either way.
            _sigBudget = _opt.FullDisk ? 2500 : 900;
            _hashBudget = _opt.FullDisk ? 2500 : 1200;
            _procSigBudget = 30;

            // Trust.Load and LoadCheatDb must finish before AnalyzeFiles, which compares hashes
            // against both lists. CollectOs reads _opt, which is already assigned.
            CollectOs(r);
            Trust.Load();
            LoadCheatDb();

            // 1) Dosya sistemi (sınırlı)
            if (!_opt.SkipFileWalk)
            {
                // Each module gets a fixed progress span. FS covers 4 to 34, matching Walk's live
                // percentage that starts at 4 and is clamped to 33. With SkipFileWalk set,
                // AnalyzeFiles is skipped too, _files stays empty, and hash findings, the timeline
                // pass and file samples have nothing to work on.
                RunModule(Mod.FS, "Dosya sistemi taranıyor", progress, 4, 34, () => ScanAllTargets());
                RunModule(Mod.HashSig, "Hash & imza analizi", progress, 34, 46, () => AnalyzeFiles());
            }
            // 2) Process & modüller
            RunModule(Mod.Process, "Process & module analizi", progress, 46, 58, () => ScanProcesses());
            // 3) Registry
            RunModule(Mod.Registry, "Registry kalıcılığı kontrol ediliyor", progress, 58, 66, () => ScanRegistry());
            // 4) Services
            RunModule(Mod.Services, "Windows servisleri taranıyor", progress, 66, 72, () => ScanServices());
            // 5) Startup
            RunModule(Mod.Startup, "Başlangıç öğeleri taranıyor", progress, 72, 77, () => ScanStartup());
            // 6) Scheduled Tasks
            RunModule(Mod.Tasks, "Zamanlanmış görevler taranıyor", progress, 77, 82, () => ScanScheduledTasks());
            // 7) USN Journal
            RunModule(Mod.Usn, "Silinmiş dosya izleri (USN)", progress, 82, 88, () => ScanUsn());
            // 8) Artifacts
            RunModule(Mod.Artifact, "Sistem artifact'leri okunuyor", progress, 88, 92, () => ScanArtifacts());
            // 9) FiveM Logs
            RunModule(Mod.Logs, "FiveM logları analiz ediliyor", progress, 92, 95, () => ScanFivemLogs());
            // 10) USB
            RunModule(Mod.Usb, "USB / harici depolama izleri", progress, 95, 97, () => ScanUsb());
            // 11) Korelasyon
            RunModule(Mod.Correlate, "Kanıt korelasyonu & skorlama", progress, 97, 99, () => Correlate());

            // Finalize must run after Correlate, because it merges and ranks using the confidences
            // and risks Correlate has already raised.
            Finalize(r);
            r.Summary.DurationMs = Environment.TickCount - t0;
            r.Summary.ScanMode = _opt.FullDisk ? "full" : "quick";
            // Both counts equal the module total even when a module threw, because RunModule marks
            // every module done regardless.
            r.Summary.ModulesDone = _modules.Count; r.Summary.ModulesTotal = _modules.Count;
            r.Modules = _modules;
            r.FinishedAt = DateTime.UtcNow;
            r.Status = "done";
            if (progress != null) progress("Tamamlandı", 100);
            return r;
        }

        private void RunModule(string id, string name, Action<string, int> progress, int pctFrom, int pctTo, Action body)
        {
            // The module goes to running, progress is reported at pctFrom, then the body runs. The
            // empty catch means a throwing body still ends with MarkDone and pctTo, and findings
            // it created before the exception stay in _findings.
            MarkRun(id);
            if (progress != null) progress(name, pctFrom);
            try { body(); } catch { }
            MarkDone(id, null);
            if (progress != null) progress(name, pctTo);
        }

        // ---------------------------------------------------------------
        // İşletim sistemi / sistem bilgisi
        // ---------------------------------------------------------------
        private void CollectOs(ScanResult r)
        {
            // A single try covers every key. If one property throws, the keys assigned before it
            // remain and the later ones are absent.
            try
            {
                r.Os["os"] = Environment.OSVersion.VersionString;
                r.Os["arch"] = Environment.Is64BitOperatingSystem ? "x64" : "x86";
                r.Os["user"] = Environment.UserName;
                r.Os["machine"] = Environment.MachineName;
                r.Os["cpus"] = Environment.ProcessorCount.ToString();
                r.Os["domain"] = Environment.UserDomainName;
                r.Os["mode"] = _opt.FullDisk ? "full" : "quick";
            }
            catch { }
        }

        private void LoadCheatDb()
        {
            try
            {
                // The hash list is read from the application base directory. A missing or
                // unreadable file leaves _cheatHashes empty without any report, so only Trust's
                // blacklist can produce hash matches.
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fivem_cheats.txt");
                if (File.Exists(p))
                {
                    string[] lines = File.ReadAllLines(p);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Lines are trimmed and lowercased to match Sha256's lowercase hex. Only
                        // the length is checked, so any 64-character line is accepted.
                        string h = (lines[i] ?? "").Trim().ToLowerInvariant();
                        // güvenlik: SHA-256 uzunluğunda olmalı
                        if (h.Length == 64) _cheatHashes.Add(h);
                    }
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // FS: hedef klasörler (quick vs full disk)
        // ---------------------------------------------------------------
        public List<string> DebugTargets()
        {
            // Returns the folder list BuildTargets produces for a ScanOptions constructed with
            // false, without walking anything.
            return BuildTargets(new ScanOptions(false));
        }

        private List<string> BuildTargets(ScanOptions opt)
        {
            // Order matters here. ScanAllTargets walks targets in list order until the file cap or
            // time runs out, so the FiveM-specific folders listed first are scanned before the
            // broad AppData, ProgramData and Program Files roots.
            var list = new List<string>();
            string la = Env(Environment.SpecialFolder.LocalApplicationData);
            string ad = Env(Environment.SpecialFolder.ApplicationData);
            string pf = Env(Environment.SpecialFolder.ProgramFiles);
            // These two locations are fixed on drive C rather than resolved through special
            // folders. AddIf drops them when they do not exist.
            string pf86 = @"C:\Program Files (x86)";
            string pd = @"C:\ProgramData";
            string hf = Env(Environment.SpecialFolder.UserProfile);

            AddIf(list, Path.Combine(la, "FiveM"));
            AddIf(list, Path.Combine(la, "FiveM.app"));
            AddIf(list, Path.Combine(ad, "CitizenFX"));
            AddIf(list, Path.Combine(pd, "FiveM"));
            AddIf(list, Path.GetTempPath());
            AddIf(list, Env(Environment.SpecialFolder.Startup));
            AddIf(list, Path.Combine(hf, "Downloads"));
            AddIf(list, Env(Environment.SpecialFolder.DesktopDirectory));
            AddIf(list, Env(Environment.SpecialFolder.Personal));
            // The broad roots contain the FiveM folders added above. AddIf only rejects identical
            // strings, so overlapping files are filtered later by Walk's shared seen set.
            AddIf(list, la);
            AddIf(list, ad);
            AddIf(list, pd);
            AddIf(list, pf);
            AddIf(list, pf86);

            if (opt.FullDisk)
            {
                // Full-disk mode appends the root of every ready fixed drive after all named
                // folders. A drive whose properties throw is skipped.
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try { if (d.IsReady && d.DriveType == DriveType.Fixed) AddIf(list, d.RootDirectory.FullName); } catch { }
                }
            }
            return list;
        }
        /// <summary>
        /// When GetFolderPath throws, the roaming AppData path is returned instead.
        /// </summary>
        private static string Env(Environment.SpecialFolder sf) { try { return Environment.GetFolderPath(sf); } catch { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
        private static void AddIf(List<string> list, string p)
        {
            // Adds only existing directories not already present. Duplicates are detected with
            // List.Contains, which compares strings case-sensitively.
            try { if (!string.IsNullOrEmpty(p) && Directory.Exists(p) && !list.Contains(p)) list.Add(p); } catch { }
        }

        // iş parçacığı zaman aşımı — ağ (UNC) klasörlerinde enumerasyon takılabilir;
        // bu sarıcı enumerasyonu ayrı thread'de çalıştırır, süre aşılırsa terk eder.
        private static string[] EnumWithTimeout(string dir, int timeoutMs)
        {
            // Returns file paths of dir, or null on timeout or enumeration error.
            return EnumSafe(dir, timeoutMs, false);
        }
        private static string[] EnumDirsWithTimeout(string dir, int timeoutMs)
        {
            // Returns subdirectory paths of dir, or null on timeout or enumeration error.
            return EnumSafe(dir, timeoutMs, true);
        }
        private static string[] EnumSafe(string dir, int timeoutMs, bool dirs)
        {
            // result stays null when the worker thread throws, so callers cannot tell a timeout
            // from an access error, and both make Walk abandon that directory.
            string[] result = null;
            System.Threading.Thread th = new System.Threading.Thread(() =>
            {
                try { result = dirs ? Directory.GetDirectories(dir) : Directory.GetFiles(dir); }
                catch (System.Threading.ThreadAbortException) { }
                catch { }
            });
            th.IsBackground = true; th.Start();
            // The worker is a background thread, so a thread abandoned after the timeout does not
            // keep the process alive. A failing Abort call is ignored.
            if (!th.Join(timeoutMs)) { try { th.Abort(); } catch { } return null; }
            return result;
        }

        // ---------------------------------------------------------------
        // FS: tarama
        // ---------------------------------------------------------------
        private void ScanAllTargets()
        {
            List<string> targets = BuildTargets(_opt);
            // One seen set is shared across all targets and recursion levels. A file reached again
            // through an overlapping root is then skipped and not counted twice.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // canlı tarayıcı üst sınırı: full-disk quick'in 4 katı
            int cap = _opt.FullDisk ? _opt.MaxFiles * 4 : _opt.MaxFiles;
            // Example: with MaxFiles 5000, a full scan caps Walk at 20000 files, and the live
            // percentage divides by 20000.
            _liveBudget = cap;

            foreach (string t in targets)
            {
                if (_scanned >= cap) break;
                if (TimeUp()) break;
                // Listener exceptions are swallowed so a failing UI callback cannot end the walk.
                if (OnTarget != null) { try { OnTarget(t); } catch { } }
                Walk(t, seen, 0, cap);
            }
        }

        // ağ/UNC tespiti — sınırlı süre dizin okuması için
        private static bool IsSyncOrNetwork(string root)
        {
            // Three rules mark a path as sync or network. The first is a sync-client folder name
            // anywhere in the lowercased path, such as C:\Users\x\OneDrive. The second is a path
            // starting with two backslashes, which marks a UNC share. The third is a drive letter
            // that DriveInfo reports as a network drive.
            if (string.IsNullOrEmpty(root)) return false;
            string u = root.ToLowerInvariant();
            if (u.IndexOf("\\onedrive", StringComparison.Ordinal) >= 0) return true;
            if (u.IndexOf("\\dropbox", StringComparison.Ordinal) >= 0) return true;
            if (u.IndexOf("\\google drive", StringComparison.Ordinal) >= 0) return true;
            if (u.StartsWith(@"\\", StringComparison.Ordinal)) return true;
            try { DriveInfo di = new DriveInfo(Path.GetPathRoot(root)); if (di.DriveType == DriveType.Network) return true; } catch { }
            return false;
        }

        private void Walk(string root, HashSet<string> seen, int depth, int budget)
        {
            // The budget is the global _scanned count, so every recursive call shares the same cap
            // and stops once siblings have used it up.
            if (_scanned >= budget) return;
            if (TimeUp()) return;
            // Tam disk: yine de 8 seviye ile sınırlı; FiveM yollarında 8 güvenli.
            int maxDepth = _opt.FullDisk ? 8 : (IsFiveMPath(root) ? 8 : 4);
            // Depth starts at 0, so a limit of 4 allows five levels: the root plus four levels
            // below it.
            if (depth > maxDepth) return;
            // OneDrive/Dropbox/ağ klasörü: hızlı taramada atlanır
            if (depth == 0 && IsSyncOrNetwork(root))
            {
                // In quick mode a sync or network root is skipped entirely. In full mode its depth
                // limit is lowered for this call.
                if (!_opt.FullDisk) return;
                maxDepth = 1;
            }

            // Shallow directories get 4 seconds to list and deeper ones 2.5 seconds. A null result
            // abandons this directory, including its subdirectories, because the method returns
            // before listing them.
            string[] files = EnumWithTimeout(root, depth <= 3 ? 4000 : 2500);
            if (files == null) return;
            // Per-directory file limits are 20000 at the root, 2500 one level down and 800 deeper.
            // Once done reaches the limit, the rest of the directory's files are ignored.
            int filesHere = depth >= 2 ?  800 : depth == 1 ? 2500 : 20000; // seviyeye göre bütçe
            int done = 0;
            int fcount = 0;
            foreach (string f in files)
            {
                if (_scanned >= budget) break;
                // birkaç yüz dosyada bir zaman aşımı denetimi; bütçe denetimi dosya başına
                if ((++fcount & 127) == 0 && TimeUp()) break;

                // canlı ilerleme: her 400 dosyada bir modül detayını gerçek taranan sayısı + tahmini yüzde
                if (OnLive != null && (++_liveTick) % 400 == 0)
                {
                    // Example: 6000 scanned against a live budget of 12000 gives 4 + (int)(30 ×
                    // 0.5) = 19. The clamp keeps the value at or below 33, inside the FS module's
                    // 4..34 progress span.
                    int pct = 4 + (int)(30.0 * _scanned / Math.Max(1, _liveBudget));
                    if (pct > 33) pct = 33;
                    try { OnLive(root, _scanned, pct); } catch { }
                }
                if (done >= filesHere) break;
                // A path already seen is skipped before _scanned and done are increased, so
                // overlapping roots do not use up the budget twice.
                if (!seen.Add(f)) continue;
                _scanned++;
                done++;

                string ext = Path.GetExtension(f).ToLowerInvariant();
                bool exec = IsExec(ext);
                bool fivem = IsFiveMPath(f);

                // yalnız çalıştırılabilir veya FiveM dosyaları kaydedilir
                if (!exec && !fivem) continue;
                // Excluded names are filtered only after counting, so they still use up file
                // budget.
                if (Trust.IsExcludedName(f)) continue;

                // ReadRecord returns null when file metadata cannot be read, and then nothing is
                // recorded.
                FileRecord rec = ReadRecord(f, exec, fivem);
                if (rec != null) _files.Add(rec);
            }

            // Subdirectory fan-out shrinks with depth: 120 at the root and at depth 1, 60 at depth
            // 2 and 24 deeper. Skipped names below do not count toward it.
            int maxCh = depth >= 3 ? 24 : depth == 2 ? 60 : 120;
            string[] dirs = EnumDirsWithTimeout(root, 3000);
            if (dirs == null) return;
            int ch = 0;
            foreach (string d in dirs)
            {
                if (_scanned >= budget) break;
                if (TimeUp()) break;
                if (ch >= maxCh) break;
                string name = Path.GetFileName(d);
                if (name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("WinSxS", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) continue;
                ch++;
                Walk(d, seen, depth + 1, budget);
            }
        }

        private static bool IsExec(string ext)
        {
            // Exact comparison, so the caller must pass a lowercase extension with its dot, such
            // as ".exe".
            for (int i = 0; i < ExecExts.Length; i++) if (ExecExts[i] == ext) return true;
            return false;
        }

        private static bool IsFiveMPath(string p)
        {
            // Substring match anywhere in the path, ignoring case. For example,
            // C:\Games\FiveMods\readme.txt counts as a FiveM path.
            return p != null && p.IndexOf("FiveM", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------------------------------------------------------------
        // Dosya kaydı + dijital imza + SHA-256 (budget korumalı)
        // ---------------------------------------------------------------
        private FileRecord ReadRecord(string path, bool exec, bool fivem)
        {
            try
            {
                // Metadata is taken from one FileInfo. Any exception, such as access denied or the
                // file vanishing, makes the whole record null.
                FileInfo fi = new FileInfo(path);
                FileRecord rec = new FileRecord();
                rec.Path = path;
                rec.Size = fi.Length;
                rec.Created = fi.CreationTimeUtc;
                rec.Modified = fi.LastWriteTimeUtc;
                rec.Accessed = fi.LastAccessTimeUtc;
                rec.Ext = Path.GetExtension(path).ToLowerInvariant();
                rec.IsExec = exec;
                rec.FromFiveM = fivem;
                // Signature and hash work happen only for executable extensions, and
                // NoContentCheck turns both off.
                rec.FromUserDir = Trust.InUserDir(path);

                // imza/hash yalnız çalıştırılabilirlerde
                if (exec && !_opt.NoContentCheck)
                {
                    if (IsPeLike(rec.Ext) && _sigBudget > 0)
                    {
                        _sigBudget--;
                        SignatureChecker.SigInfo s = SignatureChecker.Check(path);
                        // A timed-out check leaves SigChecked false, and AnalyzeFiles' unsigned
                        // and unknown-publisher branches require SigChecked, so such files yield
                        // no signature finding. The budget is still spent.
                        if (!s.TimedOut) { rec.SigChecked = true; rec.SigValid = s.Valid; rec.SigSubject = s.Subject; }
                    }
                    // Budgeted hashing needs a PE-like extension, a size within MaxHashBytes and
                    // budget remaining.
                    if (IsPeLike(rec.Ext) && fi.Length <= _opt.MaxHashBytes && _hashBudget > 0)
                    {
                        _hashBudget--;
                        rec.Sha256 = Sha256(path);
                    }
                    // diğer küçük dosyalar: hash
                    else if (fi.Length <= 4L * 1024 * 1024) { rec.Sha256 = Sha256(path); }
                }
                return rec;
            }
            catch { return null; }
        }

        private static bool IsPeLike(string ext)
        {
            // These extensions get signature checks and the budgeted hash. Scripts and shortcuts
            // get neither.
            return ext == ".exe" || ext == ".dll" || ext == ".sys" || ext == ".ocx" || ext == ".cpl" || ext == ".scr" || ext == ".msi" || ext == ".asi";
        }

        private static string Sha256(string path)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] h = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(h.Length * 2);
                    // Produces 64 lowercase hex characters, the form _cheatHashes stores. Any read
                    // failure returns null, and null-hash records skip the blacklist test.
                    for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------
        // Dosya/imza/hash analizi → Finding (kanıt-odaklı)
        // ---------------------------------------------------------------
        private void AnalyzeFiles()
        {
            foreach (FileRecord rec in _files)
            {
                // Only executable records are analyzed, checked in a fixed order: a blacklisted
                // hash produces a Critical finding and ends the record's checks before any
                // whitelist or signature test. After that come the whitelist, full trust, the
                // signature branches, and finally the name check.
                if (!rec.IsExec) continue;
                if (TimeUp()) break;

                // Kesin bilinen hash — SADECE hash cheat/blacklist DB'sinde varsa (imza/yol değil).
                if (rec.Sha256 != null && (Trust.IsBlacklistedHash(rec.Sha256) || _cheatHashes.Contains(rec.Sha256)))
                {
                    Finding f = New(Risk.Critical, Mod.HashSig, "blacklist", "Bilinen hile hash eşleşmesi",
                        rec.Path, "SHA-256 bilinen FiveM hile veritabanıyla eşleşiyor. Bu güçlü ve doğrulanabilir bir kanıttır.", 95);
                    f.Hash = rec.Sha256;
                    f.Evidence.Add(new Evidence("sha256", rec.Sha256));
                    f.Evidence.Add(new Evidence("boyut", rec.Size + " bayt"));
                    f.Evidence.Add(new Evidence("kaynak", "bilinen hile DB"));
                    AddFinding(f);
                    continue;
                }

                // Bilinen güvenli hash — beyaz listede varsa atlanır
                if (Trust.IsWhitelistedHash(rec.Sha256))
                    continue;

                // Tam güvenilir → hiçbir bulgu üretme
                if (Trust.FullyTrusted(rec.SigValid, rec.SigSubject, rec.Path, rec.Sha256))
                    continue;

                // İmzasız → kullanıcı dizininde low, değilse info
                if (!rec.SigValid && rec.SigChecked)
                {
                    // Example: an unsigned, checked file in a user directory becomes Low with
                    // confidence 32; outside user directories it becomes Info with confidence 12.
                    Risk rk = rec.FromUserDir ? Risk.Low : Risk.Info;
                    int cf = rec.FromUserDir ? 32 : 12;
                    Finding f = New(rk, Mod.HashSig, "file", "İmzasız çalıştırılabilir", rec.Path,
                        "Geçerli dijital imza yok. Tek başına hile kanıtı değildir; diğer bulgularla birleşince anlam kazanır.", cf);
                    f.Evidence.Add(new Evidence("imza", "yok"));
                    f.Evidence.Add(new Evidence("dizin", rec.FromUserDir ? "kullanıcı yazılabilir" : "sistem"));
                    f.Evidence.Add(new Evidence("boyut", rec.Size + " bayt"));
                    if (rec.Sha256 != null) { f.Hash = rec.Sha256; f.Evidence.Add(new Evidence("sha256", rec.Sha256)); }
                    AddFinding(f);
                }
                // Geçerli imza ama bilinmeyen yayıncı → bilgi
                else if (rec.SigChecked && rec.SigValid && !Trust.TrustedPublisher(rec.SigSubject))
                {
                    Finding f = New(Risk.Info, Mod.HashSig, "file", "Bilinmeyen yayıncı imzası", rec.Path,
                        "Geçerli imza fakat bilinen güvenilir yayıncı değil. Bilinmeyen = cheat değildir.", 18);
                    f.Evidence.Add(new Evidence("yayinci", rec.SigSubject ?? "?"));
                    if (rec.Sha256 != null) f.Hash = rec.Sha256;
                    AddFinding(f);
                }

                // Şüpheli kalıplar (sadece Downloads/Desktop/Temp/bilinmeyen autorun gibi drop-zone)
                if (!Trust.InDropZone(rec.Path)) continue;
                string lower = Path.GetFileName(rec.Path).ToLowerInvariant();
                for (int i = 0; i < CheatTokens.Length; i++)
                {
                    if (lower.Contains(CheatTokens[i]))
                    {
                        Finding f = New(Risk.Low, Mod.FS, "naming", "Şüpheli dosya adı", rec.Path,
                            "Ad kalıbı hile araçlarıyla eşleşiyor. Şüpheli ad = cheat değildir; sadece korelasyon için işaretlenir.", 22);
                        f.Evidence.Add(new Evidence("kalip", CheatTokens[i]));
                        if (rec.Sha256 != null) f.Hash = rec.Sha256;
                        AddFinding(f);
                        // Only the first matching token produces a finding, so a name containing
                        // both "cheat" and "trainer" yields one naming finding.
                        break;
                    }
                }
            }
        }

        // ---------------------------------------------------------------
        // Çalışan process & modüller (imza-doğrulamalı)
        // ---------------------------------------------------------------
        private void ScanProcesses()
        {
            Process[] procs;
            try { procs = Process.GetProcesses(); } catch { return; }
            // using (p) disposes each Process object after its iteration, including when continue
            // skips the rest.
            foreach (Process p in procs) using (p)
            {
                string pexe = null;
                // MainModule throws for processes the scanner cannot open. Such processes are
                // skipped entirely, including module analysis and launch-time capture.
                try { if (p.MainModule != null) pexe = p.MainModule.FileName; } catch { }
                if (string.IsNullOrEmpty(pexe)) continue;

                // FiveM çalışma zamanını en geç başlayan süreçten yakala
                try
                {
                    if (p.ProcessName != null && (p.ProcessName.Equals("FiveM", StringComparison.OrdinalIgnoreCase) ||
                        p.ProcessName.Equals("FiveM_GTAProcess", StringComparison.OrdinalIgnoreCase)))
                    {
                        DateTime st = p.StartTime.ToUniversalTime();
                        // The latest start wins when several FiveM processes run, so the timeline
                        // window in Correlate centres on the most recent launch.
                        if (!_fivemLaunch.HasValue || st > _fivemLaunch.Value) _fivemLaunch = st;
                    }
                }
                catch { }

                List<string> mods = new List<string>();
                // If module enumeration throws, the list keeps whatever was collected before the
                // failure, possibly nothing.
                try { foreach (ProcessModule m in p.Modules) { if (m.FileName != null) mods.Add(m.FileName); } } catch { }

                // Module analysis runs before the drop-zone filter, so FiveM's own modules are
                // examined wherever its executable lives.
                AnalyzeModules(p, pexe, mods);

                if (!Trust.InDropZone(pexe)) continue;
                string ext = Path.GetExtension(pexe).ToLowerInvariant();
                if (!IsExec(ext)) continue;
                if (Trust.IsExcludedName(pexe)) continue;
                SignatureChecker.SigInfo si; try { si = SignatureChecker.Check(pexe); } catch { continue; }
                // guncellemeci/temp imzali dosyalari process'te flag'lemiyoruz
                if (si.TimedOut || si.Trusted || si.Valid) continue;
                // imzasiz ama guvenilir yayinci path'i → skip
                if (Trust.FullyTrusted(si.Valid, si.Subject, pexe, null)) continue;
                Finding f = New(Risk.Medium, Mod.Process, "process", "Çalışan imzasız process", pexe,
                    "Kullanıcı dizininden imzasız bir process çalışıyor. Dosya bulgusuyla birleşince güçlenir.", 52);
                f.Evidence.Add(new Evidence("process", p.ProcessName));
                try { f.Evidence.Add(new Evidence("baslangic", p.StartTime.ToString("yyyy-MM-dd HH:mm:ss"))); } catch { }
                f.Evidence.Add(new Evidence("imza", si.Status));
                f.Evidence.Add(new Evidence("pid", p.Id.ToString()));
                // This hash is computed outside _hashBudget, once per flagged process.
                string psha = Sha256(pexe);
                if (psha != null) { f.Hash = psha; f.Evidence.Add(new Evidence("sha256", psha)); }
                AddFinding(f);
            }
        }

        private void AnalyzeModules(Process p, string procPath, List<string> mods)
        {
            // Modules are considered only for processes named FiveM or FiveM_GTAProcess. Each one
            // must have a .asi, .dll or .lua extension, sit in a user directory, and not be
            // excluded or on a trusted path before a budgeted signature check is spent on it.
            bool isFiveM = p.ProcessName != null && (p.ProcessName.Equals("FiveM", StringComparison.OrdinalIgnoreCase) ||
                p.ProcessName.Equals("FiveM_GTAProcess", StringComparison.OrdinalIgnoreCase));
            foreach (string mpath in mods)
            {
                if (string.IsNullOrEmpty(mpath)) continue;
                string ml = mpath.ToLowerInvariant();
                bool isModule = ml.EndsWith(".asi") || ml.EndsWith(".dll") || ml.EndsWith(".lua");
                if (!isModule) continue;
                if (Trust.IsExcludedName(mpath)) continue;
                if (!isFiveM) continue; // yalnız FiveM için
                if (!Trust.InUserDir(mpath)) continue; // sistem modülleri normal
                if (Trust.TrustedPath(mpath)) continue; // güvenilir yol → atla
                // Once the 30 checks for the run are used up, remaining modules of this and every
                // later FiveM process go unchecked.
                if (_procSigBudget <= 0) break;
                _procSigBudget--;
                SignatureChecker.SigInfo si; try { si = SignatureChecker.Check(mpath); } catch { continue; }
                if (si.TimedOut) continue;
                // güvenilir veya güvenilir yayıncı imzalı → flag yok
                if (si.Trusted) continue;
                // A valid signature alone does not exempt a module. It must also come from a
                // publisher Trust.TrustedPublisher accepts.
                if (si.Valid && Trust.TrustedPublisher(si.Subject)) continue;
                Finding f = New(Risk.High, Mod.Process, "injection", "FiveM process'ine şüpheli modül", mpath,
                    "FiveM işlemine kullanıcı dizininden imzasız bir modül (DLL/ASI) yüklenmiş. Bu güçlü bir enjeksiyon sinyalidir; tek başına kesin değildir ama korelasyonu yükseltir.", 70);
                f.Evidence.Add(new Evidence("sahip-process", p.ProcessName));
                f.Evidence.Add(new Evidence("modul-turu", Path.GetExtension(mpath)));
                f.Evidence.Add(new Evidence("imza", si.Status));
                f.Evidence.Add(new Evidence("yol", mpath));
                AddFinding(f);
            }
        }

        // ---------------------------------------------------------------
        // Registry kalıcılığı
        // ---------------------------------------------------------------
        private void ScanRegistry()
        {
            string[] roots = {
                @"Software\Microsoft\Windows\CurrentVersion\Run",
                @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
                @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run",
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders",
                @"Software\Microsoft\Windows NT\CurrentVersion\Windows",
                @"Software\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"
            };
            // The same six subkeys are read under the current user and then local machine. Subkeys
            // that do not exist open as null and are skipped.
            ScanHive(Registry.CurrentUser, "HKCU", roots);
            ScanHive(Registry.LocalMachine, "HKLM", roots);
        }
        private void ScanHive(RegistryKey baseKey, string hive, string[] keys)
        {
            foreach (string k in keys)
            {
                try
                {
                    using (RegistryKey rk = baseKey.OpenSubKey(k))
                    {
                        if (rk == null) continue;
                        foreach (string v in rk.GetValueNames())
                        {
                            // Only string values are examined, so binary and numeric values are
                            // ignored.
                            string s = rk.GetValue(v) as string; if (string.IsNullOrEmpty(s)) continue;
                            string exe = ExtractExe(s);
                            if (string.IsNullOrEmpty(exe) || !HasExecExt(exe)) continue;
                            if (!Trust.InUserDir(exe)) continue;
                            // An exception from the check, or anywhere in this key, abandons the
                            // remaining values of the key and moves on to the next key.
                            SignatureChecker.SigInfo si = SignatureChecker.Check(exe);
                            if (si.TimedOut || si.Trusted) continue;
                            if (Trust.FullyTrusted(si.Valid, si.Subject, exe, null)) continue;
                            bool unsigned = !si.Valid;
                            // Signed entries are reported only inside a drop zone. Example:
                            // unsigned gives confidence 74, signed in a drop zone gives 56, and
                            // both are High.
                            if (!unsigned && !Trust.InDropZone(exe)) continue;
                            Finding f = New(Risk.High, Mod.Registry, "persistence", "Otomatik başlatma girdisi", exe,
                                "Kayıt defteri anahtarı, kullanıcı dizinindeki bir dosyayı açılışta başlatıyor. Güçlü kalıcılık sinyali.", unsigned ? 74 : 56);
                            f.Evidence.Add(new Evidence("anahtar", hive + "\\" + k));
                            f.Evidence.Add(new Evidence("deger-adi", v));
                            f.Evidence.Add(new Evidence("imza", unsigned ? "yok" : "var"));
                            f.Evidence.Add(new Evidence("yayinci", si.Subject ?? "?"));
                            AddFinding(f);
                        }
                    }
                }
                catch { }
            }
        }

        // ---------------------------------------------------------------
        // Servisler
        // ---------------------------------------------------------------
        private void ScanServices()
        {
            ServiceController[] svcs;
            try { svcs = ServiceController.GetServices(); } catch { return; }
            foreach (ServiceController s in svcs)
            {
                string img = null;
                try
                {
                    // The executable path comes from the service's ImagePath registry value, not
                    // from the ServiceController. Services without that value are skipped.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + s.ServiceName))
                    { if (k != null) img = k.GetValue("ImagePath") as string; }
                }
                catch { }
                if (string.IsNullOrEmpty(img)) continue;
                string exe = ExtractExe(img);
                if (string.IsNullOrEmpty(exe) || !HasExecExt(exe)) continue;
                // Service targets must exist on disk, unlike registry autoruns, which are checked
                // without this test.
                if (!File.Exists(exe)) continue;
                if (!Trust.InUserDir(exe)) continue;
                bool unsigned = true;
                try
                {
                    SignatureChecker.SigInfo si = SignatureChecker.Check(exe);
                    if (si.TimedOut || si.Trusted) continue;
                    if (Trust.FullyTrusted(si.Valid, si.Subject, exe, null)) continue;
                    unsigned = !si.Valid;
                    if (!unsigned && !Trust.InDropZone(exe)) continue; // signed but not drop zone
                }
                catch { continue; }
                // Services are rated Critical with confidence 84 when unsigned or 66 when signed
                // in a drop zone, the highest base scores among the persistence modules.
                Finding f = New(Risk.Critical, Mod.Services, "persistence", "Şüpheli Windows servisi", exe,
                    "Windows servisi kullanıcı dizinindeki bir dosyayı çalıştırıyor. Güçlü bir kalıcılık bulgusudur.", unsigned ? 84 : 66);
                f.Evidence.Add(new Evidence("servis", s.ServiceName));
                try { f.Evidence.Add(new Evidence("durum", s.Status.ToString())); } catch { }
                f.Evidence.Add(new Evidence("imza", unsigned ? "yok" : "var"));
                AddFinding(f);
            }
        }

        // ---------------------------------------------------------------
        // Başlangıç klasörü
        // ---------------------------------------------------------------
        private void ScanStartup()
        {
            // Only the per-user Startup folder is read. A missing folder makes GetFiles throw, and
            // the outer catch ends the module without findings.
            string st = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            try
            {
                string[] files = Directory.GetFiles(st);
                foreach (string f0 in files)
                {
                    string q = f0;
                    // kısayol hedefini çözmeyi dene
                    if (f0.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        // When a shortcut cannot be resolved, the .lnk path itself is used. .lnk
                        // is in ExecExts, so it still passes HasExecExt and is judged by its own
                        // location.
                        q = ResolveLnk(f0) ?? f0;
                    }
                    if (!HasExecExt(q)) continue;
                    if (!Trust.InUserDir(q)) continue;
                    if (Trust.IsExcludedName(q)) continue;
                    bool unsigned = true;
                    try
                    {
                        SignatureChecker.SigInfo si = SignatureChecker.Check(q);
                        if (si.TimedOut || si.Trusted) continue;
                        if (Trust.FullyTrusted(si.Valid, si.Subject, q, null)) continue;
                        unsigned = !si.Valid;
                    }
                    catch { continue; }
                    // Example: an unsigned item gives Medium with confidence 58, and a signed one
                    // gives 42.
                    Finding f = New(Risk.Medium, Mod.Startup, "persistence", "Başlangıç klasörü öğesi", q,
                        "Başlangıç klasöründe kullanıcı dizininden bir öğe var.", unsigned ? 58 : 42);
                    f.Evidence.Add(new Evidence("baslangic-klasoru", st));
                    AddFinding(f);
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Zamanlanmış görevler (schtasks CSV)
        // ---------------------------------------------------------------
        private void ScanScheduledTasks()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", "/query /fo CSV /v");
                psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.CreateNoWindow = true;
                psi.StandardOutputEncoding = Encoding.GetEncoding(857);
                string outp;
                using (Process proc = Process.Start(psi))
                {
                    // Standard output is read to the end before waiting. A child blocked on a full
                    // output pipe would otherwise never exit, and WaitForExit would hang until its
                    // timeout.
                    outp = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(15000);
                }
                if (string.IsNullOrEmpty(outp)) return;
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string[] lines = outp.Split('\n');
                foreach (string ln in lines)
                {
                    string clean = ln.Trim(); if (clean.Length == 0) continue;
                    // Only lines starting with a quote are treated as CSV rows. Blank lines and
                    // any other lines are dropped.
                    if (!clean.StartsWith("\"")) continue; // CSV veri satırı değil
                    // Yields the first field that has an executable extension and contains an
                    // AppData, Temp, Downloads or Desktop folder segment, so tasks pointing
                    // elsewhere are ignored.
                    string exe = ExtractUserExe(clean);
                    if (string.IsNullOrEmpty(exe) || seen.Contains(exe)) continue;
                    if (!HasExecExt(exe)) continue;
                    if (Trust.IsExcludedName(exe)) continue;
                    try
                    {
                        SignatureChecker.SigInfo si = SignatureChecker.Check(exe);
                        // A target exempted as fully trusted is not added to seen, so it is
                        // checked again on each later row naming it. A check that throws falls
                        // through to a finding.
                        if (Trust.FullyTrusted(si.Valid, si.Subject, exe, null)) continue;
                    }
                    catch { }
                    // seen keeps one finding per executable even when several tasks or rows name
                    // it.
                    seen.Add(exe);
                    Finding f = New(Risk.High, Mod.Tasks, "persistence", "Zamanlanmış görevde şüpheli hedef", exe,
                        "Zamanlanmış görev, kullanıcı dizinindeki bir çalıştırılabilir dosyayı tetikliyor.", 68);
                    f.Evidence.Add(new Evidence("kaynak", "Task Scheduler"));
                    AddFinding(f);
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // USN Journal — silinmiş / yeniden adlandırılmış dosya izi
        // ---------------------------------------------------------------
        private void ScanUsn()
        {
            try
            {
                // The first two characters of the Windows folder give its drive, for example "C:",
                // which is the volume whose journal is read.
                string sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows).Substring(0, 2);
                ProcessStartInfo psi = new ProcessStartInfo("fsutil.exe", "usn readjournal " + sys + " csv");
                psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.CreateNoWindow = true;
                HashSet<string> del = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> ren = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (Process proc = Process.Start(psi))
                {
                    int n = 0; string line;
                    // At most 40000 lines are read. The process is then killed if it is still
                    // running, which bounds both time and memory.
                    while (n < 40000)
                    {
                        try { line = proc.StandardOutput.ReadLine(); } catch { break; }
                        if (line == null) break;
                        n++;
                        AddUsn(line, del, ren);
                    }
                    try { if (!proc.HasExited) proc.Kill(); } catch { }
                }
                if (del.Count > 0)
                {
                    Finding f = New(Risk.Low, Mod.Usn, "usn", "Silinmiş çalıştırılabilir izleri", null,
                        "USN journal'ında silinmiş çalıştırılabilir dosya izleri var. Silinmiş olmak tek başına hile kanıtı değildir.", 28);
                    // Evidence lists the first 10 names in set order plus the total count, so a
                    // finding stays small even with thousands of journal entries.
                    int k = 0; foreach (string s in del) { if (k++ >= 10) break; f.Evidence.Add(new Evidence("silinen", s)); }
                    f.Evidence.Add(new Evidence("toplam", del.Count + " kayıt"));
                    AddFinding(f);
                }
                if (ren.Count > 0)
                {
                    Finding f = New(Risk.Low, Mod.Usn, "usn", "Yeniden adlandırılmış çalıştırılabilir izleri", null,
                        "USN journal'ında yeniden adlandırma izleri var (dosya değiştirme / saklama sinyali).", 24);
                    int k = 0; foreach (string s in ren) { if (k++ >= 10) break; f.Evidence.Add(new Evidence("yeniden-ad", s)); }
                    f.Evidence.Add(new Evidence("toplam", ren.Count + " kayıt"));
                    AddFinding(f);
                }
            }
            catch { }
        }

        private void AddUsn(string raw, HashSet<string> deleted, HashSet<string> renamed)
        {
            string line = raw == null ? "" : raw.Trim();
            // Only lines beginning with "0x" are parsed, and rows with fewer than 11 fields are
            // ignored. Field 6 is read as the reason and field 10 as the file name.
            if (line.Length < 4 || !line.StartsWith("0x")) return;
            var f = ParseCsv(line);
            if (f.Count < 11) return;
            string reasonHex = f[6];
            string name = f[10];
            if (string.IsNullOrEmpty(name)) return;
            string ext = Path.GetExtension(name).ToLowerInvariant();
            if (!IsExec(ext)) return;
            ulong r = 0;
            string rh = (reasonHex ?? "").Trim();
            if (rh.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) rh = rh.Substring(2);
            // A reason that fails to parse leaves r at 0, and the entry is then counted as neither
            // deleted nor renamed.
            ulong.TryParse(rh, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out r);
            // The deletion test comes first, so an entry with both a deletion bit and a rename bit
            // lands only in deleted. Sets keyed by name collapse repeated entries for the same
            // file.
            if ((r & 0x00000200) != 0) deleted.Add(name);
            else if ((r & 0x00003000) != 0) renamed.Add(name); // RENAME_OLD_NAME | RENAME_NEW_NAME
        }

        // ---------------------------------------------------------------
        // Sistem artifact'leri: Prefetch / Amcache / Recent
        // ---------------------------------------------------------------
        private void ScanArtifacts()
        {
            // Prefetch — hile adı içerenler
            try
            {
                // The three artifact checks each have their own try, so a failure reading Prefetch
                // does not stop the Amcache or Recent checks.
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\Prefetch";
                if (Directory.Exists(pf))
                {
                    int n = 0;
                    foreach (string pfile in Directory.GetFiles(pf, "*.pf"))
                    {
                        string nm = Path.GetFileNameWithoutExtension(pfile).ToUpperInvariant();
                        if (IsSuspiciousPrefetch(nm))
                        {
                            // The counter is checked after a match, so at most 15 Prefetch
                            // findings are created and the 16th match ends the loop.
                            if (n++ >= 15) break;
                            FileInfo fi = new FileInfo(pfile);
                            Finding f = New(Risk.Low, Mod.Artifact, "prefetch", "Şüpheli Prefetch kaydı", pfile,
                                "Prefetch, bu dosyanın daha önce çalıştırıldığını gösteriyor. Çalıştırılmış olmak tek başına hile kanıtı değildir.", 26);
                            f.Evidence.Add(new Evidence("calistirildi", fi.Name));
                            f.Evidence.Add(new Evidence("zaman", fi.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss")));
                            AddFinding(f);
                        }
                    }
                }
            }
            catch { }
            // Amcache — güncelliği korelasyon için (zayıf sinyal)
            try
            {
                string ac = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\AppCompat\Programs\Amcache.hve";
                if (File.Exists(ac))
                {
                    FileInfo fi = new FileInfo(ac);
                    // Example: a hive written three days ago yields one Info finding with
                    // confidence 14; one written ten days ago yields nothing.
                    if ((DateTime.UtcNow - fi.LastWriteTimeUtc).TotalDays < 7)
                    {
                        Finding f = New(Risk.Info, Mod.Artifact, "amcache", "Amcache güncelliği", ac,
                            "Amcache son 7 günde güncellenmiş (yeni program çalıştırılmış olabilir). Zayıf sinyal.", 14);
                        f.Evidence.Add(new Evidence("son-yazma", fi.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss")));
                        AddFinding(f);
                    }
                }
            }
            catch { }
            // Recent — son kullanılan çalıştırılabilir öğeler
            try
            {
                string recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                if (Directory.Exists(recent))
                {
                    // Each shortcut is resolved through the Shell with no count limit. Targets
                    // must have an executable extension, sit in a user directory and not be
                    // excluded.
                    foreach (string lnk in Directory.GetFiles(recent, "*.lnk"))
                    {
                        string tgt = ResolveLnk(lnk);
                        if (string.IsNullOrEmpty(tgt)) continue;
                        if (!IsExec(Path.GetExtension(tgt).ToLowerInvariant())) continue;
                        if (!Trust.InUserDir(tgt)) continue;
                        if (Trust.IsExcludedName(tgt)) continue;
                        Finding f = New(Risk.Info, Mod.Artifact, "recent", "Son kullanılan çalıştırılabilir", tgt,
                            "Son kullanılan kısayollar arasında çalıştırılabilir var. Zayıf sinyal.", 16);
                        f.Evidence.Add(new Evidence("kaynak", "Recent"));
                        AddFinding(f);
                    }
                }
            }
            catch { }
        }

        private static bool IsSuspiciousPrefetch(string upperName)
        {
            for (int i = 0; i < CheatTokens.Length; i++)
            {
                // Tokens are uppercased here because Prefetch names are compared in uppercase.
                if (upperName.Contains(CheatTokens[i].ToUpperInvariant())) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // FiveM logları
        // ---------------------------------------------------------------
        private void ScanFivemLogs()
        {
            try
            {
                string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dirs = new List<string>();
                // AddIf keeps only existing log folders, so a machine without FiveM yields no
                // directories and no findings.
                AddIf(dirs, Path.Combine(la, "FiveM", "logs"));
                AddIf(dirs, Path.Combine(la, "FiveM.app", "logs"));
                AddIf(dirs, Path.Combine(la, "FiveM", "data", "logs"));
                foreach (string d in dirs)
                {
                    foreach (string log in Directory.GetFiles(d, "*.log"))
                    {
                        AnalyzeFivemLog(log);
                    }
                }
            }
            catch { }
        }

        private void AnalyzeFivemLog(string logPath)
        {
            try
            {
                string[] lines = File.ReadAllLines(logPath);
                List<string> hits = new List<string>();
                foreach (string ln in lines)
                {
                    string u = ln.ToLowerInvariant();
                    // Matching is by case-insensitive substring, so any line containing "crash" or
                    // "blocked" counts as a hit even without cheat wording.
                    if (u.Contains("inject") || u.Contains("cheat") || u.Contains("exploit") || u.Contains("crash") || u.Contains("detected") || u.Contains("blocked"))
                    {
                        hits.Add(ln.Trim());
                    }
                }
                if (hits.Count > 0)
                {
                    Finding f = New(Risk.Medium, Mod.Logs, "fivem-log", "FiveM logunda şüpheli kayıt", logPath,
                        "FiveM logunda enjeksiyon/hile/crash ipucu içeren kayıtlar var. Log kaydı tek başına kanıt değildir; diğer bulgularla güçlenir.", Math.Min(65, 35 + hits.Count * 6));
                    int k = 0;
                    // At most 6 hit lines become evidence, each cut to 140 characters plus an
                    // ellipsis. The total count follows them.
                    foreach (string h in hits) { if (k++ >= 6) break; f.Evidence.Add(new Evidence("log", Trunc(h, 140))); }
                    f.Evidence.Add(new Evidence("toplam", hits.Count + " kayıt"));
                    AddFinding(f);
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // USB / harici depolama
        // ---------------------------------------------------------------
        private void ScanUsb()
        {
            try
            {
                using (RegistryKey usbStor = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USBSTOR"))
                {
                    if (usbStor == null) return;
                    foreach (string dev in usbStor.GetSubKeyNames())
                    {
                        using (RegistryKey d = usbStor.OpenSubKey(dev))
                        {
                            if (d == null) continue;
                            string friendly = null;
                            DateTime firstConn = DateTime.MinValue;
                            string[] subs = d.GetSubKeyNames();
                            if (subs.Length == 0) continue;
                            // Only the first instance subkey of each device is read, so a device
                            // with several instances is reported once.
                            using (RegistryKey inst = d.OpenSubKey(subs[0]))
                            {
                                if (inst != null)
                                {
                                    object fn = inst.GetValue("FriendlyName"); if (fn != null) friendly = fn.ToString();
                                    using (RegistryKey prop = inst.OpenSubKey("Device Parameters"))
                                    {
                                        if (prop != null)
                                        {
                                            object ic = prop.GetValue("InstallDate");
                                            // InstallDate is read as a FILETIME. When the value is
                                            // missing or its conversion fails, firstConn stays
                                            // MinValue and the device is not reported.
                                            if (ic != null) { try { firstConn = DateTime.FromFileTimeUtc(Convert.ToInt64(ic)); } catch { } }
                                        }
                                    }
                                }
                            }
                            if (firstConn != DateTime.MinValue)
                            {
                                Finding f = New(Risk.Info, Mod.Usb, "usb", "Harici depolama takılmış", null,
                                    "Harici USB depolama cihazı sisteme takılmış. FiveM hileleri USB ile taşınabilir; tek başına kanıt değildir.", 15);
                                f.Evidence.Add(new Evidence("cihaz", Trunc(friendly ?? dev, 60)));
                                f.Evidence.Add(new Evidence("ilk-takma", firstConn.ToString("yyyy-MM-dd HH:mm:ss")));
                                AddFinding(f);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Korelasyon: aynı dosyaya birden fazla bağımsız kanıt gelirse güven artar
        // ---------------------------------------------------------------
        private void Correlate()
        {
            // dosya yoluna göre kategori sayıları
            Dictionary<string, HashSet<string>> catsByPath = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Finding> findingByPath = new Dictionary<string, Finding>(StringComparer.OrdinalIgnoreCase);
            foreach (Finding f in _findings)
            {
                // Findings without a path share one key per category, so for example all USB
                // findings collapse under "__mod__usb", and only the highest-confidence one can
                // receive a bonus.
                string key = f.Path ?? ("__mod__" + f.Category);
                if (!catsByPath.ContainsKey(key)) catsByPath[key] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                catsByPath[key].Add(f.Category);
                Finding prev;
                // Strictly greater keeps the earlier finding on ties, so it is the one that
                // receives timeline evidence and any bonus.
                if (!findingByPath.TryGetValue(key, out prev) || f.Confidence > prev.Confidence) findingByPath[key] = f;
            }
            // FiveM zaman penceresi: FiveM başlangıcına yakın oluşturulmuş yürütülebilir dosyalar
            if (_fivemLaunch.HasValue)
            {
                DateTime launch = _fivemLaunch.Value;
                foreach (FileRecord rec in _files)
                {
                    if (!rec.IsExec) continue;
                    if (!rec.FromUserDir) continue;
                    double mins = (rec.Created - launch).TotalMinutes;
                    // Executable user-directory files created within 20 minutes either side of the
                    // latest FiveM launch gain a "timeline" category. A path with no finding gains
                    // only the category, which the bonus loop then ignores.
                    if (Math.Abs(mins) <= 20)
                    {
                        string key = rec.Path;
                        if (!catsByPath.ContainsKey(key)) catsByPath[key] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        catsByPath[key].Add("timeline");
                        Finding f;
                        if (findingByPath.TryGetValue(key, out f))
                        {
                            // Example: a file created 3 minutes before launch gets evidence
                            // reading "FiveM baslangicina -3 dk".
                            f.Evidence.Add(new Evidence("zaman", "FiveM baslangicina " + (mins >= 0 ? "+" : "") + mins.ToString("0.#") + " dk"));
                        }
                    }
                }
            }
            // birden çok bağımsız kanıt içeren yollarda confidence artır
            foreach (KeyValuePair<string, HashSet<string>> kv in catsByPath)
            {
                Finding f;
                if (!findingByPath.TryGetValue(kv.Key, out f)) continue;
                int strong = 0;
                foreach (string c in kv.Value)
                {
                    // USN, USB, Prefetch, Amcache and Recent categories are not counted. Example:
                    // file, naming and timeline on one path give strong = 3, a bonus of 28
                    // (raising 32 to 60), and a risk of at least High.
                    if (c == "blacklist" || c == "injection" || c == "process" || c == "persistence" || c == "fivem-log" || c == "timeline" || c == "naming" || c == "file") strong++;
                }
                if (strong >= 2)
                {
                    int bonus = (strong - 1) * 14;
                    f.Confidence = Math.Min(95, f.Confidence + bonus);
                    f.Evidence.Add(new Evidence("korelasyon", strong + " bağımsız kanıt birleşti"));
                    // These comparisons treat Risk as ordered with greater values more severe, and
                    // they only ever raise a finding's risk, never lower it.
                    if (strong >= 4 && f.Risk < Risk.Critical) f.Risk = Risk.Critical;
                    else if (strong == 3 && f.Risk < Risk.High) f.Risk = Risk.High;
                    else if (strong == 2 && f.Risk < Risk.Medium) f.Risk = Risk.Medium;
                }
            }
        }

        // ---------------------------------------------------------------
        // Yardımcılar
        // ---------------------------------------------------------------
        private Finding New(Risk risk, string module, string category, string title, string path, string reason, int confidence)
        {
            // The finding is appended to _findings and counted before the caller adds its
            // evidence. Later additions still show up because the same object is held.
            Finding f = new Finding();
            f.Risk = risk;
            f.Module = module;
            f.Category = category;
            f.Title = title;
            f.Path = path;
            f.Reason = reason;
            f.Confidence = confidence;
            _findings.Add(f);
            Bump(module);
            return f;
        }

        private void AddFinding(Finding f)
        {
            // Only the path index is updated. The finding already belongs to _findings through
            // New, so it reaches Finalize whether or not this is called.
            if (!string.IsNullOrEmpty(f.Path) && !_byPath.ContainsKey(f.Path))
                _byPath[f.Path] = f;
        }

        private static bool HasExecExt(string path)
        {
            // Path.GetExtension can throw on paths with invalid characters, and such paths are
            // treated as non-executable.
            try { return IsExec(Path.GetExtension(path).ToLowerInvariant()); } catch { return false; }
        }

        private static string ExtractExe(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return null;
            string t = cmd.Trim();
            // A quoted program path ends at its closing quote; what follows are its arguments.
            if (t.StartsWith("\"")) { int e = t.IndexOf('"', 1); if (e > 1) return t.Substring(1, e - 1).Trim(); }
            string u = t.Trim('"');
            int q1 = u.IndexOf('"'); int q2 = u.LastIndexOf('"');
            // A quoted section later in the command is taken whole. Example: cmd /c "C:\x\a.bat"
            // returns C:\x\a.bat.
            if (q1 >= 0 && q2 > q1) { return u.Substring(q1 + 1, q2 - q1 - 1).Trim(); }
            // tırnak yoksa: çalıştırılabilir uzantı içeren ilk token ve "/" ile başlamayan devamı
            string[] parts = u.Split(' ');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].ToLowerInvariant();
                // Without quotes, the first token containing one of these extensions starts the
                // path. Following tokens are appended until one starts with "/". Example:
                // C:\Tools\a.exe /silent returns C:\Tools\a.exe.
                if (p.Contains(".exe") || p.Contains(".dll") || p.Contains(".bat") || p.Contains(".ps1") || p.Contains(".cmd"))
                {
                    StringBuilder sb = new StringBuilder(parts[i]);
                    for (int j = i + 1; j < parts.Length && !parts[j].StartsWith("/"); j++) sb.Append(" ").Append(parts[j]);
                    return sb.ToString().Trim().Trim('"');
                }
            }
            return null;
        }

        private static string ExtractUserExe(string csvLine)
        {
            // schtasks CSV: alanlar tırnaklı
            foreach (string f in SplitQuoted(csvLine))
            {
                string c = f.Trim();
                // Fields shorter than 5 characters cannot hold a usable path and are skipped.
                if (c.Length < 5) continue;
                string l = c.ToLowerInvariant();
                if (!l.Contains(".exe") && !l.Contains(".dll") && !l.Contains(".bat") && !l.Contains(".ps1")) continue;
                if (l.Contains(@"\appdata\") || l.Contains(@"\temp\") || l.Contains(@"\downloads\") || l.Contains(@"\desktop\")) return c;
            }
            return null;
        }

        // .lnk → hedefi çöz (Shell COM, bağımlılıksız)
        private static string ResolveLnk(string lnkPath)
        {
            object shell = null;
            try
            {
                // The Shell object is created late-bound, which avoids a compile-time COM
                // reference. The link target is reached as
                // NameSpace(folder).Items().Item(name).GetLink.Path.
                Type shellApp = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                shell = Activator.CreateInstance(shellApp);
                object folder = shellApp.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { Path.GetDirectoryName(lnkPath) });
                object item = folder.GetType().InvokeMember("Items", System.Reflection.BindingFlags.InvokeMethod, null, folder, new object[0]);
                object fitem = item.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, item, new object[] { Path.GetFileName(lnkPath) });
                object link = fitem.GetType().InvokeMember("GetLink", System.Reflection.BindingFlags.GetProperty, null, fitem, new object[0]);
                object pathObj = link.GetType().InvokeMember("Path", System.Reflection.BindingFlags.GetProperty, null, link, new object[0]);
                // Any failure along the chain, such as a missing item or an item that is not a
                // shortcut, returns null through the catch. Only the top-level Shell object is
                // released explicitly.
                return pathObj as string;
            }
            catch { return null; }
            finally { try { if (shell != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(shell); } catch { } }
        }

        private static List<string> ParseCsv(string line)
        {
            List<string> o = new List<string>();
            if (string.IsNullOrEmpty(line)) return o;
            bool inQ = false; StringBuilder cur = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Quotes toggle quoted mode and are not kept, so a doubled quote inside a field
                // disappears. Example: a,"b,c",d splits into a, b,c and d.
                if (c == '"') { inQ = !inQ; }
                else if (c == ',' && !inQ) { o.Add(cur.ToString()); cur.Length = 0; }
                else cur.Append(c);
            }
            // Empty fields are kept, so field positions stay fixed, which AddUsn relies on when it
            // reads fields 6 and 10.
            o.Add(cur.ToString());
            return o;
        }

        private static List<string> SplitQuoted(string line)
        {
            List<string> o = new List<string>();
            if (string.IsNullOrEmpty(line)) return o;
            bool inQ = false; StringBuilder cur = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') { inQ = !inQ; }
                else if (c == ',' && !inQ) { if (cur.Length > 0) o.Add(cur.ToString()); cur.Length = 0; }
                else cur.Append(c);
            }
            if (cur.Length > 0) o.Add(cur.ToString());
            return o;
        }

        private static string Trunc(string s, int n)
        {
            if (s == null) return "";
            // The result can be one character longer than n, because an ellipsis is appended after
            // the cut.
            return s.Length <= n ? s : s.Substring(0, n) + "…";
        }

        // ---------------------------------------------------------------
        // Son: tekilleştir, sırala, risk/güven hesapla, dosya örneği topla
        // ---------------------------------------------------------------
        private void Finalize(ScanResult r)
        {
            // aynı yol için tekrarlı bulguları birleştir
            Dictionary<string, Finding> dedup = new Dictionary<string, Finding>(StringComparer.OrdinalIgnoreCase);
            List<Finding> keepNulls = new List<Finding>();
            foreach (Finding f in _findings)
            {
                // Pathless findings such as USN and USB summaries bypass merging and are kept one
                // by one.
                if (string.IsNullOrEmpty(f.Path)) { keepNulls.Add(f); continue; }
                Finding existing;
                // The first finding for a path stays as the base, keeping its title, module and
                // category, and later ones fold into it. ReferenceEquals guards against the same
                // object appearing twice.
                if (dedup.TryGetValue(f.Path, out existing) && !ReferenceEquals(existing, f))
                {
                    // yüksek risk kazanır, evidence toplanır, güvene tekrar bonusu eklenir
                    if (f.Risk > existing.Risk) existing.Risk = f.Risk;
                    // Only the part of the other finding's confidence above 50 adds, divided by 3
                    // with integer division. Example: base 32 merged with 74 gives 32 + 24 / 3 =
                    // 40, and the total never exceeds 95.
                    existing.Confidence = Math.Min(95, existing.Confidence + Math.Max(0, f.Confidence - 50) / 3);
                    foreach (Evidence e in f.Evidence) existing.Evidence.Add(e);
                    if (existing.Hash == null) existing.Hash = f.Hash;
                }
                else
                {
                    dedup[f.Path] = f;
                }
            }
            List<Finding> merged = new List<Finding>();
            foreach (KeyValuePair<string, Finding> kv in dedup) merged.Add(kv.Value);
            merged.AddRange(keepNulls);

            // Önem sıralaması: önce risk, sonra güven
            merged.Sort((a, b) =>
            {
                // Sorting puts higher risk first and, within equal risk, higher confidence first.
                // Top findings therefore survive the later cut to 80.
                if (a.Risk != b.Risk) return b.Risk.CompareTo(a.Risk);
                return b.Confidence.CompareTo(a.Confidence);
            });

            // Risk yalnız yeterli güvenle yükselir; zayıf sinyaller Low.
            double weighted = 0;
            foreach (Finding f in merged) weighted += f.Confidence * RiskUtil.Mul(f.Risk);
            // Confidences weighted by RiskUtil.Mul are summed, and the square root is scaled by 6
            // and capped at 95. Example: a weighted sum of 100 gives 60, and 400 gives 120, capped
            // to 95.
            int overall = (int)Math.Min(95, Math.Round(Math.Sqrt(weighted) * 6.0));
            Risk maxRisk = Risk.Info;
            foreach (Finding f in merged)
            {
                // A Critical finding with confidence at least 70 decides the overall risk at once.
                // High needs 60 and Medium needs 50. Any other finding, such as a High one at
                // confidence 55, lifts the level only to Low.
                if (f.Risk == Risk.Critical && f.Confidence >= 70) { maxRisk = Risk.Critical; break; }
                if (f.Risk == Risk.High && f.Confidence >= 60 && maxRisk < Risk.High) maxRisk = Risk.High;
                else if (f.Risk == Risk.Medium && f.Confidence >= 50 && maxRisk < Risk.Medium) maxRisk = Risk.Medium;
                else if (maxRisk < Risk.Low) maxRisk = Risk.Low;
            }
            if (merged.Count == 0) maxRisk = Risk.Info;

            int limit = Math.Min(merged.Count, 80);
            List<Finding> take = new List<Finding>();
            for (int i = 0; i < limit; i++)
            {
                // IDs follow the sorted order, so DET-0001 is the most severe kept finding.
                // Findings beyond the first 80 get no ID and are dropped from the result.
                merged[i].DetectionId = "DET-" + (i + 1).ToString("D4");
                take.Add(merged[i]);
            }
            r.Findings = take;
            r.Summary.TotalFiles = _files.Count;
            // TotalFiles counts recorded files, and TotalScanned counts every distinct file
            // enumerated, including those filtered out.
            r.Summary.TotalScanned = _scanned;
            r.Summary.Detections = take.Count;
            r.Summary.Risk = RiskUtil.Name(maxRisk);
            r.Summary.Confidence = overall;
            // Sampling uses only the kept findings, so files behind dropped findings are not
            // favoured in the sample.
            r.SampleFiles = BuildSample(take);
        }

        private List<FileRecord> BuildSample(List<Finding> hits)
        {
            List<FileRecord> o = new List<FileRecord>();
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Finding f in hits)
            {
                // Tier caps are totals of the sample so far: 60 for finding files, then fill to 30
                // with unsigned user-directory executables, to 45 with FiveM files, and to 60 by
                // even spacing. A tier adds nothing when an earlier one already reached its cap.
                if (o.Count >= 60) break;
                if (string.IsNullOrEmpty(f.Path)) continue;
                for (int i = 0; i < _files.Count; i++)
                {
                    // Paths are matched with ordinal ==, which is case-sensitive, while added
                    // ignores case.
                    if (_files[i].Path == f.Path && added.Add(_files[i].Path)) { o.Add(_files[i]); break; }
                }
            }
            // imzasız, çalıştırılabilir, kullanıcı dizinindeki örnekler
            foreach (FileRecord x in _files)
            {
                if (o.Count >= 30) break;
                if (added.Contains(x.Path)) continue;
                // A record never checked for a signature has SigValid false too, so it qualifies
                // here alongside files found to be unsigned.
                if (x.IsExec && x.FromUserDir && !x.SigValid) { added.Add(x.Path); o.Add(x); }
            }
            // FiveM dizinindeki örnekler
            foreach (FileRecord x in _files)
            {
                if (o.Count >= 45) break;
                if (added.Contains(x.Path)) continue;
                if (x.FromFiveM) { added.Add(x.Path); o.Add(x); }
            }
            // representative sample: eşit aralıkla kalanlar (büyük taramalarda örnek kalitesi)
            int remaining = _files.Count - o.Count;
            if (remaining > 0)
            {
                int want = 60 - o.Count;
                // Example: 1000 records with 45 already sampled give remaining 955 and want 15, so
                // step is about 63.7 and indices 0, 63, 127 and so on are read. When the sample is
                // already full, the o.Count check ends the loop before any read.
                double step = (double)remaining / want;
                double pos = 0;
                while (o.Count < 60 && pos < remaining)
                {
                    FileRecord x = _files[(int)pos]; pos += step;
                    // A record already in the sample still moves pos forward, so fewer than want
                    // records may be added from the spaced picks.
                    if (x == null || added.Contains(x.Path)) continue;
                    added.Add(x.Path); o.Add(x);
                }
            }
            return o;
        }
    }
}
