/*
 * Sets up a private temp folder that stands in for a user's home, the registry, FiveM logs and
 * scheduled tasks, then runs Scanner.exe under mono against it and captures its output. Log, Reg,
 * Usb, Tasks and Env only record or write into Root, and Run reads all of it when it starts the
 * process, so they must come before Run. Run returns an Output whose helpers pick apart the
 * pipe-separated lines the scanner prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace MellaNex.Tests {
    /// <summary>
    /// One run of Scanner.exe under mono, as the front end starts it, with HOME, TMPDIR and the
    /// registry in a fresh folder, stubs/ on PATH and SCHTASKS_CSV set.
    /// </summary>
    class Sandbox : IDisposable {
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string TaskExe = @"C:\Users\u\AppData\Local\Temp\upd.exe";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new GUID per instance keeps parallel or repeated sandboxes from sharing files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Tasks = new List<string>();
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        public string Home { get { return Path.Combine(Root, "home"); } }
        /// <summary>
        /// Mono places LocalApplicationData at ~/.local/share when XDG_DATA_HOME is unset, which is
        /// why Run removes that variable.
        /// </summary>
        public string LocalData { get { return Path.Combine(Home, ".local", "share"); } }

        /// <summary>
        /// Only the TMPDIR variable is set here. The folder itself is created in Run.
        /// </summary>
        public Sandbox() { Directory.CreateDirectory(Home); Env["TMPDIR"] = Path.Combine(Root, "tmp"); }
        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }

        public void Log(string name, params string[] lines) {
            string d = Path.Combine(LocalData, "FiveM", "logs");
            Directory.CreateDirectory(d);
            File.WriteAllLines(Path.Combine(d, name), lines);
        }

        /// <summary>
        /// Writes a key as Mono keeps it: a folder a key, its values in values.xml, as name, type
        /// and value triples.
        /// </summary>
        public void Reg(bool hkcu, string key, params string[] values) {
            // HKCU goes under Mono's default ~/.mono/registry/CurrentUser, and HKLM under
            // Root/reg/LocalMachine, which Run points MONO_REGISTRY_PATH at. For example, RunKey
            // under HKCU becomes
            // home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run.
            string dir = Path.Combine(hkcu ? Path.Combine(Home, ".mono", "registry", "CurrentUser") : Path.Combine(Root, "reg", "LocalMachine"),
                key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            var xml = new StringBuilder("<values>");
            // Values come in name, type, value triples, and a count that is not a multiple of
            // three throws on the missing index. Only the name and the value are XML-escaped.
            for (int i = 0; i < values.Length; i += 3)
                xml.AppendFormat("<value name=\"{0}\" type=\"{1}\">{2}</value>", SecurityElement.Escape(values[i]), values[i + 1], SecurityElement.Escape(values[i + 2]));
            // The file is rewritten each time, so a second call for the same key replaces that
            // key's earlier values.
            File.WriteAllText(Path.Combine(dir, "values.xml"), xml.Append("</values>").ToString());
        }

        /// <summary>
        /// Writes a USBSTOR device key under HKLM. A null installDate skips the Device Parameters
        /// subkey entirely.
        /// </summary>
        public void Usb(string device, string installDate) {
            string inst = @"SYSTEM\CurrentControlSet\Enum\USBSTOR\" + device + @"\0001";
            Reg(false, inst, "FriendlyName", "string", device + " USB Device");
            if (installDate != null) Reg(false, inst + @"\Device Parameters", "InstallDate", "qword", installDate);
        }

        public Output Run(params string[] args) {
            string csv = Path.Combine(Root, "tasks.csv");
            // One header row plus one row per entry of Tasks, named \T0, \T1 and so on in list
            // order.
            File.WriteAllLines(csv, new[] { "\"HostName\",\"TaskName\",\"Status\",\"Task To Run\"" }
                .Concat(Tasks.Select((t, i) => "\"PC\",\"\\T" + i + "\",\"Ready\",\"" + t + "\"")));
            Directory.CreateDirectory(Env["TMPDIR"]);
            // Each argument is wrapped in double quotes, but quotes inside an argument are not
            // escaped.
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Bin, "Scanner.exe") }.Concat(args).Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.StandardOutputEncoding = Encoding.UTF8;
            var env = psi.EnvironmentVariables;
            // With the XDG variables gone, the scanner's data and config folders follow HOME.
            env.Remove("XDG_DATA_HOME"); env.Remove("XDG_CONFIG_HOME");
            env["HOME"] = Home; env["MONO_REGISTRY_PATH"] = Path.Combine(Root, "reg"); env["SCHTASKS_CSV"] = csv;
            // The stubs folder is searched first, so programs there are found before any of the
            // same name later on PATH.
            env["PATH"] = Path.Combine(RepoDir, "stubs") + ":" + env["PATH"];
            // Applied last, Env overrides any of the variables set above.
            foreach (var kv in Env) env[kv.Key] = kv.Value;
            using (var p = Process.Start(psi)) {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // stdout pipe.
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Empty lines are dropped and a trailing \r is trimmed, so Windows-style line
                // endings split the same way.
                return new Output { Code = p.ExitCode, Lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToList() };
            }
        }

        static readonly string RepoDir = FindRepoDir();
        static string FindRepoDir() {
            // Walks up from the build folder to the first ancestor that contains a stubs folder.
            string d = Bin; while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/')); return d;
        }
    }

    class Output {
        public int Code;
        public List<string> Lines;
        /// <summary>The fields of every line of one kind, the kind itself at index 0.</summary>
        public List<string[]> Of(string kind) { return Lines.Where(l => l.StartsWith(kind + "|")).Select(l => l.Split('|')).ToList(); }
        /// <summary>
        /// Single throws unless the output has exactly one WACEND line.
        /// </summary>
        public string[] End { get { return Of("WACEND").Single(); } }
        /// <summary>The Found count of each module's done line.</summary>
        public Dictionary<string, int> Found { get { return Of("WACM").Where(f => f[2] == "done").ToDictionary(f => f[1], f => int.Parse(f[3])); } }
    }
}
