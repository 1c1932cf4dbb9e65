/*
 * Defines the data a scan produces (options, findings with evidence, per-module status, a summary
 * and file, process and USB records), plus a small JSON writer and two lenient JSON readers that
 * have no external dependency. Trust combines several checks to decide whether a file should be
 * treated as trusted: SHA-256 block and allow lists, an exclusion list of file names, whole-word
 * publisher names, path prefixes and user-folder tests. SignatureChecker runs WinTrust
 * Authenticode verification on a background thread with a 2.5 s limit and caches each path's
 * result in a shared, locked dictionary. Trust keeps its lists in static sets that stay null until
 * Trust.Load runs, so hash and name lookups answer false before that call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MellaNex
{
    // ==================== CONFIG / MODULES ====================
    public class ScanOptions
    {
        public bool FullDisk;         // all fixed drives, longer
        public bool SkipFileWalk;     // use memory hints only
        public bool NoContentCheck;   // skip sha256
        /// <summary>
        /// The L suffix makes the product a long, so it is 134,217,728 bytes.
        /// </summary>
        public long MaxHashBytes = 128L * 1024 * 1024; // 128 MB cap
        public int MaxFiles = 12000;
        /// <summary>
        /// 150000 ms is 150 seconds.
        /// </summary>
        public int MaxDurationMs = 150000;
        public ScanOptions() { }
        /// <summary>
        /// Passing true raises the time limit from 150 s to 900000 ms, which is 15 minutes. Passing
        /// false leaves every default as it is.
        /// </summary>
        public ScanOptions(bool fullDisk) { FullDisk = fullDisk; if (fullDisk) MaxDurationMs = 900000; }
    }

    /// <summary>
    /// Holds one key/value fact attached to a Finding, with K as the key and V as the value.
    /// </summary>
    public class Evidence { public string K; public string V; public Evidence(string k, string v){ K=k; V=v; } }

    /// <summary>
    /// One detection. Risk, Confidence and Weight are kept separately so that a verdict step can
    /// combine them, for example with RiskUtil.Mul.
    /// </summary>
    public class Finding
    {
        public string DetectionId;
        public Risk Risk;
        public string Category;
        public string Title;
        public string Path;
        public string Hash;
        public string Reason;
        public int Confidence;        // 0-100
        public string Module;
        public List<Evidence> Evidence = new List<Evidence>();
        public double Weight = 1;     // used in verdict
    }

    public class ModuleStatus
    {
        public string Id, Name;
        public string State;   // pending running done
        public int Found;
        public string Detail;
        /// <summary>
        /// A module always starts as "pending" with zero results. The caller moves State through
        /// the values listed on the State field.
        /// </summary>
        public ModuleStatus(string id, string name){ Id=id; Name=name; State="pending"; Found=0; }
    }

    public class ScanSummary
    {
        public long TotalFiles, TotalScanned;
        public int Detections;
        public string Risk;     // Clean Low Medium High Critical
        public int Confidence;
        public long DurationMs;
        public string ScanMode;
        public int ModulesDone, ModulesTotal;
        /// <summary>
        /// Copied from Program.VERSION when the summary is constructed.
        /// </summary>
        public string ScannerVersion = Program.VERSION;
        /// <summary>
        /// A summary counts as a quick scan unless the caller changes ScanMode.
        /// </summary>
        public ScanSummary(){ ScanMode="quick"; }
    }

    public class ScanResult
    {
        public string ScanKey;
        public string LicenseKey;
        public string Status;   // done error
        public ScanSummary Summary = new ScanSummary();
        public Dictionary<string,string> Os = new Dictionary<string,string>();
        public DateTime StartedAt, FinishedAt;
        public List<Finding> Findings = new List<Finding>();
        public List<ModuleStatus> Modules = new List<ModuleStatus>();
        public List<FileRecord> SampleFiles = new List<FileRecord>();
        /// <summary>
        /// A result starts with Status "done". The caller has to set "error" itself.
        /// </summary>
        public ScanResult(){ Status = "done"; }
    }

    public static class RiskUtil
    {
        /// <summary>
        /// Gives the lowercase enum name, for example Risk.High gives "high", which Parse reads
        /// back.
        /// </summary>
        public static string Name(Risk r){ return r.ToString().ToLowerInvariant(); }
        /// <summary>
        /// The match ignores case. Null, empty or unknown text becomes Risk.Info, so "HIGH" parses
        /// as High and "severe" parses as Info.
        /// </summary>
        public static Risk Parse(string s)
        {
            string x=(s??"").ToLowerInvariant();
            switch(x){ case "critical": return Risk.Critical; case "high": return Risk.High; case "medium": return Risk.Medium; case "low": return Risk.Low; default: return Risk.Info; }
        }
        /// <summary>
        /// Maps a risk to a weight multiplier. Critical gets 1.3, High 1.0, Medium 0.6 and Low 0.3,
        /// and every other value, including Info, gets 0.1.
        /// </summary>
        public static double Mul(Risk r)
        {
            switch(r){ case Risk.Critical: return 1.3; case Risk.High: return 1.0; case Risk.Medium: return 0.6; case Risk.Low: return 0.3; default: return 0.1; }
        }
    }

    public class FileRecord
    {
        public string Path;
        public long Size;
        public DateTime Created, Modified, Accessed;
        public string Sha256;
        public bool SigValid;
        public bool SigChecked;   // Authenticode denendi mi (cache'ten bile olsa true)
        public string SigSubject;
        public string Ext = "";
        public bool IsExec;
        public bool FromFiveM;
        public bool FromUserDir;
        public string ProcessName;
    }

    public class ProcessRecord
    {
        public int Pid;
        public string Name;
        public string Path;
        public string Sha256;
        public bool SigValid;
        public string SigSubject;
        public DateTime StartTime;
        public List<string> Modules = new List<string>();
    }

    public class UsbRecord
    {
        public string Device;
        public string Serial;
        public DateTime FirstInstall, LastInstall;
        public string Vendor;
    }

    // =======================================================
    // Minimal JSON writer  (no external library - works on .NET Framework 4)
    // Produces valid JSON objects and arrays.
    // =======================================================
    public class JsonWriter
    {
        /// <summary>
        /// The single buffer everything is appended to. ToString returns it as it stands, with no
        /// check that brackets are balanced.
        /// </summary>
        private StringBuilder _sb = new StringBuilder();
        public JsonWriter Obj(){ _sb.Append('{'); return this; }
        /// <summary>
        /// Each KV call leaves a trailing comma, and this removes it before closing. For example,
        /// Obj().KV("a",1).KV("b","x").EndObj() builds {"a":1,"b":"x"}.
        /// </summary>
        public JsonWriter EndObj(){ TrimComma(); _sb.Append('}'); return this; }
        public JsonWriter Arr(){ _sb.Append('['); return this; }
        public JsonWriter EndArr(){ TrimComma(); _sb.Append(']'); return this; }
        public JsonWriter Key(string k){ _sb.Append('"').Append(Escape(k)).Append("\":"); return this; }
        public JsonWriter Str(string v){ _sb.Append('"').Append(Escape(v)).Append('"'); return this; }
        /// <summary>
        /// Uses the invariant culture so that no locale can put group separators into numbers.
        /// </summary>
        public JsonWriter Int(long v){ _sb.Append(v.ToString(System.Globalization.CultureInfo.InvariantCulture)); return this; }
        /// <summary>
        /// The format keeps at most three decimals with no trailing zeros and uses '.' as the
        /// decimal mark: 1.23456 becomes "1.235" and 2.0 becomes "2".
        /// </summary>
        public JsonWriter Num(double v){ _sb.Append(v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)); return this; }
        public JsonWriter Bool(bool v){ _sb.Append(v?"true":"false"); return this; }
        public JsonWriter Null(){ _sb.Append("null"); return this; }
        /// <summary>
        /// Appends already-serialized JSON as given, for example another writer's ToString(). Null
        /// becomes the literal null.
        /// </summary>
        public JsonWriter Raw(string rawJson){ if (rawJson!=null) _sb.Append(rawJson); else Null(); return this; }

        // typed key+val
        public JsonWriter KV(string k,string v){ Key(k); if(v==null) Null(); else Str(v); Comma(); return this; }
        /// <summary>
        /// Like every KV overload, this writes the key, the value and then a comma that the next
        /// EndObj or EndArr trims.
        /// </summary>
        public JsonWriter KV(string k,long v){ Key(k); Int(v); Comma(); return this; }
        public JsonWriter KV(string k,int v){ Key(k); Int(v); Comma(); return this; }
        public JsonWriter KV(string k,double v){ Key(k); Num(v); Comma(); return this; }
        public JsonWriter KV(string k,bool v){ Key(k); Bool(v); Comma(); return this; }
        public JsonWriter KVRaw(string k,string rawJson){ Key(k); Raw(rawJson); Comma(); return this; }

        private void Comma(){ _sb.Append(','); }
        /// <summary>
        /// Removes only a single trailing comma, and only when the buffer ends with one.
        /// </summary>
        private void TrimComma(){ if(_sb.Length>0 && _sb[_sb.Length-1]==',') _sb.Length--; }
        public override string ToString(){ return _sb.ToString(); }

        /// <summary>
        /// Escapes a string for use inside JSON quotes. Null gives "", so Str(null) writes "" while
        /// KV(k, null) writes null.
        /// </summary>
        public static string Escape(string s)
        {
            if(s==null) return "";
            StringBuilder sb=new StringBuilder();
            for(int i=0;i<s.Length;i++){
                char c=s[i];
                switch(c){
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if(c < 0x20) { sb.Append("\\u"); sb.Append(((int)c).ToString("x4")); }
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }

    // Minimal JSON *reader* for flat objects (used for server responses).
    public static class JsonMini
    {
        /// <summary>
        /// True only when the raw value is the bare literal true. A quoted "true" or a missing key
        /// gives false.
        /// </summary>
        public static bool GetBool(string json, string key)
        {
            string v = GetValue(json,key);
            return v!=null && v.Trim()=="true";
        }
        /// <summary>
        /// A quoted value has its outer quotes removed and is unescaped. A bare null gives null.
        /// Any other bare token, such as a number, is returned as trimmed text.
        /// </summary>
        public static string GetString(string json, string key)
        {
            string v = GetValue(json,key);
            if(v==null) return null;
            v = v.Trim();
            if(v.Length>=2 && v[0]=='"') return Unescape(v.Substring(1,v.Length-2));
            if(v=="null") return null;
            return v;
        }
        // handles flat "key": value pairs and nested raw objects
        private static string GetValue(string json, string key)
        {
            if(json==null) return null;
            // Searches for the quoted key with ordinal, case-sensitive matching and uses the first
            // place it appears.
            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.Ordinal);
            if(i<0) return null;
            // Skips to the next ':' after the key, then past whitespace, to reach the start of the
            // value.
            i = json.IndexOf(':', i+pat.Length);
            if(i<0) return null;
            i++;
            while(i<json.Length && (json[i]==' '||json[i]=='\t'||json[i]=='\r'||json[i]=='\n')) i++;
            if(i>=json.Length) return null;
            // For a string value it returns the whole quoted text, quotes included. A backslash
            // skips the next character, so an escaped quote does not end the string.
            if(json[i]=='"'){
                int start=i+1; int end=start;
                while(end<json.Length){ if(json[end]=='\\'){end+=2;continue;} if(json[end]=='"')break; end++; }
                // If no closing quote is found, the value is cut off at the end of the input.
                if(end>=json.Length) end=json.Length-1;
                return json.Substring(i,end-i+1);
            }
            // until comma or closing brace/bracket
            int e2=i;
            while(e2<json.Length && json[e2]!=',' && json[e2]!='}' && json[e2]!=']') e2++;
            // For a bare value it returns everything up to the first ',', '}' or ']'. For example,
            // "n": 42} gives "42".
            return json.Substring(i,e2-i);
        }
        private static string Unescape(string s)
        {
            if(s==null) return null;
            var sb = new StringBuilder();
            for(int i=0;i<s.Length;i++)
            {
                // One pass, so the backslash of an escaped backslash never starts another escape.
                int k = s[i]=='\\' && i+1<s.Length ? "\"\\nrt".IndexOf(s[i+1]) : -1;
                if(k<0) sb.Append(s[i]); else { sb.Append("\"\\\n\r\t"[k]); i++; }
            }
            return sb.ToString();
        }
    }

    // Minimal JSON parser for flat objects / arrays
    public static class Parser
    {
        /// <summary>
        /// Parses from the first non-whitespace character. Null input gives null, and input that
        /// does not start with '{' also gives null.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            if(json==null) return null;
            int i=0; SkipWs(json, ref i);
            return Obj(json, ref i);
        }
        /// <summary>
        /// Gives a list of the array's object elements. Input that does not start with '[' gives an
        /// empty list, not null.
        /// </summary>
        public static List<Dictionary<string, object>> ParseArray(string json)
        {
            if(json==null) return null;
            int i=0; SkipWs(json, ref i);
            return Arr(json, ref i);
        }
        /// <summary>
        /// Recursive-descent parse of one object, moving the shared index i past everything it
        /// reads. Nested objects become dictionaries, and nested arrays become lists of their
        /// object elements.
        /// </summary>
        static Dictionary<string, object> Obj(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            SkipWs(s, ref i); if(i>=s.Length || s[i]!='{') return null; i++;
            while(true)
            {
                // Stops at '}' or at end of input, so unterminated input still returns what was
                // parsed so far.
                SkipWs(s, ref i); if(i>=s.Length || s[i]=='}'){ i++; break; }
                // If a key is not a quoted string, parsing stops and returns the pairs read before
                // it.
                string key = Str(s, ref i); if(key==null) break;
                SkipWs(s, ref i); if(i<s.Length && s[i]==':') i++;
                object val = null;
                if(i<s.Length && s[i]=='{') val = Obj(s, ref i);
                else if(i<s.Length && s[i]=='[') val = Arr(s, ref i);
                else if(i<s.Length && s[i]=='"') val = Str(s, ref i);
                else val = Prim(s, ref i);
                // If a key appears twice, the later value wins.
                d[key] = val;
                SkipWs(s, ref i); if(i<s.Length && s[i]==',') i++;
            }
            return d;
        }
        /// <summary>
        /// Elements that are not objects are stepped over with SkipVal and left out of the list.
        /// </summary>
        static List<Dictionary<string, object>> Arr(string s, ref int i)
        {
            var l = new List<Dictionary<string, object>>();
            SkipWs(s, ref i); if(i>=s.Length || s[i]!='[') return l; i++;
            while(true)
            {
                SkipWs(s, ref i); if(i>=s.Length || s[i]==']'){ i++; break; }
                if(s[i]=='{') { var o = Obj(s, ref i); if(o!=null) l.Add(o); }
                else { SkipVal(s,ref i); }
                SkipWs(s, ref i); if(i<s.Length && s[i]==',') i++;
            }
            return l;
        }
        /// <summary>
        /// Reads a quoted string and leaves i after the closing quote. \n and \t become newline and
        /// tab. Any other escaped character, such as \" or \\, is kept as the character after the
        /// backslash.
        /// </summary>
        static string Str(string s, ref int i)
        {
            SkipWs(s, ref i); if(i>=s.Length || s[i]!='"') return null; i++;
            var sb = new StringBuilder();
            while(i<s.Length){
                char c = s[i];
                if(c=='\\' && i+1<s.Length){ char e=s[i+1]; if(e=='n') sb.Append('\n'); else if(e=='t') sb.Append('\t'); else sb.Append(e); i+=2; continue; }
                if(c=='"'){ i++; break; }
                sb.Append(c); i++;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Reads a bare token up to ',', '}' or ']' and trims it.
        /// </summary>
        static object Prim(string s, ref int i)
        {
            SkipWs(s, ref i);
            int start = i;
            while(i<s.Length && s[i]!=',' && s[i]!='}' && s[i]!=']') i++;
            string t = s.Substring(start, i-start).Trim();
            if(t=="null") return null;
            if(t=="true") return true;
            if(t=="false") return false;
            // Numbers are not converted: 12.5 comes back as the string "12.5", while true, false
            // and null become bool or null.
            return t;
        }
        /// <summary>
        /// Steps over one value of any kind so that Arr can ignore it.
        /// </summary>
        static void SkipVal(string s, ref int i)
        {
            SkipWs(s, ref i);
            if(i<s.Length && s[i]=='"'){ Str(s,ref i); return; }
            if(i<s.Length && s[i]=='{'){ Obj(s,ref i); return; }
            if(i<s.Length && s[i]=='['){ Arr(s,ref i); return; }
            while(i<s.Length && s[i]!=',' && s[i]!=']') i++;
        }
        /// <summary>
        /// Only space, tab, CR and LF count as whitespace.
        /// </summary>
        static void SkipWs(string s, ref int i){ while(i<s.Length && (s[i]==' '||s[i]=='\n'||s[i]=='\r'||s[i]=='\t')) i++; }
    }

    // =======================================================
    // Trust / signature / path / hash checks
    // =======================================================
    public static class Trust
    {
        /// <summary>
        /// Lowercase names looked for in certificate subjects. TrustedPublisher accepts a name only
        /// where it stands as a whole word.
        /// </summary>
        static readonly string[] Publishers = {
            "microsoft","windows","rockstar","rockstar games","take-two",
            "nvidia","intel","advanced micro devices","amd","google","mozilla","discord",
            "valve","steam","realtek","adobe","oracle","java","apple","symantec","mcafee",
            "kaspersky","eset","avast","avg","bitdefender","malwarebytes",
            "7-zip","winrar","notepad++","visual studio","dotnet","jetbrains",
            "vmware","virtualbox","citrix","logitech","razer","corsair","asus","asustek","msi","gigabyte",
            "dell","hp","lenovo","sony","epic games","ubisoft","electronic arts","ea",
            "activision","blizzard","battlenet","itch.io","overwolf","razer","wireguard","openvpn","cloudflare","github","electron"
        };

        // Güvenilir dizin önekleri
        static readonly string[] TrustedRoots = {
            "\\windows\\system32","\\windows\\syswow64","\\windows\\winsxs","\\windows\\microsoft.net",
            "\\windows\\appreadiness","\\windows\\security","\\program files\\","\\program files (x86)\\",
            "\\programdata\\microsoft","\\programdata\\package cache","\\windows.old\\"
        };

        static HashSet<string> _blacklistHashes;      // bilinen kötü sha256
        static HashSet<string> _whitelistHashes;      // bilinen iyi sha256
        static HashSet<string> _whitelistNames;       // taramadan hariç dosya isimleri

        /// <summary>
        /// Loads all three lists from files next to the executable and replaces any sets loaded
        /// before. Until this runs, the lookups below return false.
        /// </summary>
        public static void Load()
        {
            _blacklistHashes = LoadHashes("blacklist.txt");
            _whitelistHashes = LoadHashes("whitelist.txt");
            _whitelistNames = LoadNames("excludefromscan.txt");
        }

        /// <summary>
        /// A missing or unreadable file gives an empty set, because errors are swallowed.
        /// </summary>
        static HashSet<string> LoadHashes(string file)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                if(File.Exists(p))
                    foreach(var line in File.ReadAllLines(p))
                    {
                        string v=(line??"").Trim().ToLowerInvariant();
                        // Keeps only lines that are exactly 64 characters after trimming, which is
                        // the length of a hex SHA-256, and stores them in lowercase.
                        if(v.Length==64) set.Add(v);
                    }
            }
            catch{}
            return set;
        }
        static HashSet<string> LoadNames(string file)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                if(File.Exists(p))
                    foreach(var line in File.ReadAllLines(p))
                    {
                        // Any non-empty trimmed line becomes an entry, matched ignoring case.
                        string v=(line??"").Trim(); if(v.Length>0) set.Add(v);
                    }
            }
            catch{}
            return set;
        }

        public static bool IsBlacklistedHash(string sha256)
        {
            // The hash is lowercased before lookup. The set also ignores case, so either case of
            // hex matches.
            return _blacklistHashes!=null && sha256!=null && _blacklistHashes.Contains(sha256.ToLowerInvariant());
        }
        public static bool IsWhitelistedHash(string sha256)
        {
            return _whitelistHashes!=null && sha256!=null && _whitelistHashes.Contains(sha256.ToLowerInvariant());
        }
        public static bool IsExcludedName(string fileName)
        {
            // Only the final file-name part of the argument is compared, so "C:\x\foo.exe" is
            // looked up as "foo.exe".
            return _whitelistNames!=null && fileName!=null && _whitelistNames.Contains(Path.GetFileName(fileName));
        }

        // Authenticode imzalayan güven listesi (subject içinde aranır)
        public static bool TrustedPublisher(string subject)
        {
            if(string.IsNullOrEmpty(subject)) return false;
            string s = subject.ToLowerInvariant();
            // A name counts only as a whole word of the lowercased subject. For example, "CN=Microsoft
            // Corporation" matches "microsoft", while "CN=Steamy" does not match "steam".
            for(int i=0;i<Publishers.Length;i++)
            {
                string p = Publishers[i];
                // Walks every occurrence of the name, not just the first. In "cn=steamy, o=steam",
                // the first "steam" fails the boundary test and the second one passes.
                for(int k=s.IndexOf(p,StringComparison.Ordinal); k>=0; k=s.IndexOf(p,k+1,StringComparison.Ordinal))
                    if((k==0 || !char.IsLetterOrDigit(s[k-1])) && (k+p.Length==s.Length || !char.IsLetterOrDigit(s[k+p.Length]))) return true;
            }
            return false;
        }

        /// <summary>
        /// Lowercases the path and turns '/' into '\' so that prefixes can be compared in one form.
        /// </summary>
        public static bool TrustedPath(string p)
        {
            if(string.IsNullOrEmpty(p)) return false;
            string l = p.ToLowerInvariant().Replace('/','\\');
            // Any path containing \fivem\ is decided here and never reaches the root checks. It is
            // trusted unless it also contains \plugins\ or \data\cache\.
            if(l.IndexOf("\\fivem\\",StringComparison.Ordinal)>=0)
                return l.IndexOf("\\plugins\\",StringComparison.Ordinal)<0 &&
                       l.IndexOf("\\data\\cache\\",StringComparison.Ordinal)<0; // sunucu eklentileri hariç
            // Roots count only right after the drive letter, on any drive, so D:\Program Files\...
            // also counts but ...\Downloads\Program Files\... does not.
            for(int i=0;i<TrustedRoots.Length;i++) if(l.IndexOf(TrustedRoots[i],StringComparison.Ordinal)==2) return true;
            return false;
        }

        /// <summary>
        /// Unlike TrustedPath, this checks only the C: drive, by plain prefix.
        /// </summary>
        public static bool IsSystemPath(string p)
        {
            if(string.IsNullOrEmpty(p)) return false;
            string l = p.ToLowerInvariant().Replace('/','\\');
            return l.StartsWith("c:\\windows\\") || l.StartsWith("c:\\program files") || l.StartsWith("c:\\programdata\\microsoft");
        }

        // İmzalı + yayıncı/yol güvenilir => "tam güvenilir": yalnızca isim eşleşmesiyle işaretlenmez
        public static bool FullyTrusted(bool sigValid, string subject, string path, string sha256)
        {
            // Checks run in order. A known-good hash is enough on its own, even for an unsigned
            // file. Otherwise a valid signature is needed, so an unsigned file in System32 gives
            // false.
            if(IsWhitelistedHash(sha256)) return true;       // bilinen iyi hash
            if(sigValid && TrustedPublisher(subject)) return true; // imzalı VE bilinen yayıncı
            if(sigValid && TrustedPath(path)) return true;   // veya sistem yolu
            return false;
        }

        // === Kullanıcı dizinleri: LocalAppData, Roaming, Temp, Downloads, Desktop, Documents, Startup ===
        // FiveM eklentileri genellikle şuralarda bulunur:
        //   C:\Users\<user>\AppData\Local\FiveM\FiveM.app\plugins\...
        //   C:\Users\<user>\AppData\Roaming\FiveM\...
        // Bu yüzden sabit önekler yerine kullanıcı dizinleri Environment.SpecialFolder ile türetilir.
        static string[] _userBases;
        static string _baseTmp, _baseDl, _baseDesk, _baseStartup;
        /// <summary>
        /// Works out the user folders once, on first use. If that fails, the list is left empty, so
        /// InUserDir returns false for every path.
        /// </summary>
        static void EnsureUserBases()
        {
            if(_userBases!=null) return;
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string temp = Path.GetTempPath();
                string dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string mydocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // The per-user Startup folder is built under Roaming.
                string startup = Path.Combine(roaming,"Microsoft\\Windows\\Start Menu\\Programs\\Startup");
                // These four prefixes are the set that InDropZone checks. Documents and the other
                // AppData roots count only for InUserDir.
                _baseTmp = Pre(temp); _baseDl = Pre(dl); _baseDesk=Pre(desk); _baseStartup=Pre(startup);
                string[] roots = {local, roaming, temp, dl, desk, mydocs, startup};
                var list = new List<string>();
                for(int i=0;i<roots.Length;i++)
                {
                    string r = Pre(roots[i]);
                    // Empty folder paths are skipped, and a folder that appears twice, for example
                    // if Temp equals one of the others, is kept once.
                    if(r!=null && !list.Contains(r)) list.Add(r);
                }
                _userBases = list.ToArray();
            }
            catch { _userBases = new string[0]; }
        }
        static string Pre(string s){ if(string.IsNullOrEmpty(s)) return null; return s.TrimEnd('\\').ToLowerInvariant()+"\\"; }

        /// <summary>
        /// True when the lowercased path starts with any of the user-folder prefixes, compared
        /// ordinally.
        /// </summary>
        public static bool InUserDir(string p)
        {
            if(string.IsNullOrEmpty(p)) return false;
            EnsureUserBases();
            string l = p.ToLowerInvariant();
            for(int i=0;i<_userBases.Length;i++) if(l.StartsWith(_userBases[i],StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// True only for paths under Temp, Downloads, Desktop or Startup.
        /// </summary>
        public static bool InDropZone(string p)
        {
            if(string.IsNullOrEmpty(p)) return false;
            EnsureUserBases();
            string l = p.ToLowerInvariant();
            return (_baseTmp!=null && l.StartsWith(_baseTmp,StringComparison.Ordinal))
                || (_baseDl!=null && l.StartsWith(_baseDl,StringComparison.Ordinal))
                || (_baseDesk!=null && l.StartsWith(_baseDesk,StringComparison.Ordinal))
                || (_baseStartup!=null && l.StartsWith(_baseStartup,StringComparison.Ordinal));
        }
    }

    public static class SignatureChecker
    {
        /// <summary>
        /// The outcome of checking one path. Subject, Issuer, Timestamp and Trusted are filled in
        /// only when the signature is valid.
        /// </summary>
        public class SigInfo
        {
            public bool Valid;
            public bool TimedOut;
            public string Subject;
            public string Issuer;
            public string Status = "bilinmiyor";   // geçerli | geçersiz/imzasız | doğrulanamadı | bilinmiyor (süre aşımı)
            public bool Trusted;   // güvenilir sistem yolu
            public DateTime? Timestamp;
        }
        static readonly object _cacheLock = new object();
        /// <summary>
        /// Keyed by path, ignoring case, and shared by all callers. A timed-out or failed result is
        /// cached too, so later calls for that path get it without checking again.
        /// </summary>
        static readonly Dictionary<string, SigInfo> _cache = new Dictionary<string, SigInfo>(StringComparer.OrdinalIgnoreCase);

        public static SigInfo Check(string path)
        {
            // An empty path returns a fresh, unverified SigInfo without caching it.
            if(string.IsNullOrEmpty(path)) return new SigInfo();
            // Paths that pass TrustedPath are verified like any other, and are marked trusted only
            // once their signature is valid. The lock is held only for the lookup, so two threads
            // may verify the same path at once. The later write wins.
            lock(_cacheLock) { SigInfo cached; if(_cache.TryGetValue(path,out cached)) return cached; }

            var info = new SigInfo();
            // The thread writes only to result, so if it finishes after the timeout, it cannot
            // change the info that was already returned and cached.
            SigInfo result = new SigInfo();
            // Her dosya için ayrı thread — timeout sözleşmesi bozulmasın.
            var t = new System.Threading.Thread(()=>{ try
            {
                uint rc = VerifyTrust(path);
                // Only a return code of zero counts as a valid signature.
                result.Valid = (rc == ERROR_SUCCESS);
                result.Status = result.Valid ? "geçerli" : "geçersiz/imzasız";
            }
            catch { result.Valid=false; result.Status="doğrulanamadı"; }});
            t.IsBackground = true; t.Start();
            // Waits up to 2500 ms. Because the thread is a background thread, one that is still
            // running does not keep the process alive.
            if(!t.Join(2500)) { info.Valid=false; info.TimedOut=true; info.Status="bilinmiyor (süre aşımı)"; }
            else
            {
                info = result;
                if(info.Valid)
                {
                    // sadece imzası doğrulanan dosyalarda X509 subject/timestamp okunur
                    try
                    {
                        // Reads the certificate embedded in the signed file to get its subject and
                        // issuer.
                        var cert = new X509Certificate2(path);
                        info.Subject = cert.Subject;
                        info.Issuer  = cert.Issuer;
                        // Timestamp holds the certificate's NotBefore value.
                        try { info.Timestamp = cert.NotBefore; } catch {}
                    }
                    catch { }
                    // Set only here, so Trusted is true only for a valid signature on a path that
                    // TrustedPath accepts.
                    info.Trusted = Trust.TrustedPath(path);
                }
            }
            // Once the cache holds 20000 paths, new results are still returned but no longer
            // stored.
            lock(_cacheLock) { if(_cache.Count<20000) _cache[path]=info; }
            return info;
        }

        // --- Authenticode (WinTrust) interop ---
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        /// <summary>
        /// Identifies the generic Authenticode verification action passed to WinVerifyTrust.
        /// </summary>
        private static readonly Guid ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint ERROR_SUCCESS = 0;

        /// <summary>
        /// Returns zero on success, and otherwise a status code, which Check treats as not valid.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        static extern uint WinVerifyTrust(IntPtr hwnd, IntPtr pgActionID, IntPtr pWinTrustData);

        /// <summary>
        /// Describes the file to verify. cbStruct is filled with the marshalled size before the
        /// struct is copied out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WTD_FILE_INFO { public uint cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }

        /// <summary>
        /// Laid out sequentially to match the native trust-data block. dwStateAction and
        /// hWVTStateData connect the verify call to the close call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WTD_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// Builds unmanaged copies of the file info, trust data and action GUID, verifies, and then
        /// closes. The nested finally blocks free the three buffers in reverse order of allocation.
        /// </summary>
        static uint VerifyTrust(string filePath)
        {
            var fi = new WTD_FILE_INFO(); fi.cbStruct=(uint)Marshal.SizeOf(typeof(WTD_FILE_INFO));
            fi.pcwszFilePath = filePath;
            // pFile in the trust data points at this unmanaged copy, so it must stay allocated
            // until both WinVerifyTrust calls have returned.
            IntPtr pFi = Marshal.AllocHGlobal(Marshal.SizeOf(fi));
            try
            {
                Marshal.StructureToPtr(fi, pFi, false);
                var wd = new WTD_DATA();
                wd.cbStruct = (uint)Marshal.SizeOf(typeof(WTD_DATA));
                wd.dwUIChoice = WTD_UI_NONE;
                wd.fdwRevocationChecks = WTD_REVOKE_NONE;
                wd.dwUnionChoice = WTD_CHOICE_FILE;
                wd.pFile = pFi;
                wd.dwStateAction = WTD_STATEACTION_VERIFY;
                wd.dwProvFlags = 0x00000010; // WTD_REVOCATION_CHECK_NONE
                IntPtr pWd = Marshal.AllocHGlobal(Marshal.SizeOf(wd));
                try
                {
                    Marshal.StructureToPtr(wd, pWd, false);
                    Guid action = ACTION_GENERIC_VERIFY_V2;
                    IntPtr pAction = Marshal.AllocHGlobal(Marshal.SizeOf(action));
                    try
                    {
                        Marshal.StructureToPtr(action, pAction, false);
                        // The verify call fills hWVTStateData in the unmanaged block.
                        uint rc = WinVerifyTrust(IntPtr.Zero, pAction, pWd);
                        // freigeben - close
                        wd = (WTD_DATA)Marshal.PtrToStructure(pWd, typeof(WTD_DATA));
                        wd.dwStateAction = WTD_STATEACTION_CLOSE;
                        Marshal.StructureToPtr(wd, pWd, false);
                        // The close call releases the state data. Its own return value is ignored.
                        WinVerifyTrust(IntPtr.Zero, pAction, pWd);
                        // Returns the code from the verify call, not from the close call.
                        return rc;
                    }
                    finally { Marshal.FreeHGlobal(pAction); }
                }
                finally { Marshal.FreeHGlobal(pWd); }
            }
            finally { Marshal.FreeHGlobal(pFi); }
        }
    }
}
