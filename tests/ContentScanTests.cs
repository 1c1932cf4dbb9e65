/*
 * Builds one shared content scan as an xUnit class fixture and checks how the hash lists, the
 * exclude list, signatures and the path and publisher rules shape its findings, while the later
 * tests call the static Trust rules directly on sample paths. The fixture writes the list files,
 * runs Scanner and DebugTargets, and then blanks the lists in a finally block, so they hold
 * entries only while those two calls run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace MellaNex.Tests {
    /// <summary>
    /// One content-checked scan in this process over files of its own under the real FiveM folder,
    /// with the hash and name lists written beside the test assembly for the scan's length.
    /// </summary>
    public class ContentScan : IDisposable {
        public static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// The GUID gives each run its own folder, which Dispose removes together with everything
        /// written under it.
        /// </summary>
        readonly string _top = Path.Combine(LocalData, "FiveM", "test-" + Guid.NewGuid().ToString("N"));
        public readonly string Excluded = "skip-" + Guid.NewGuid().ToString("N") + ".dll";
        public readonly Dictionary<string, string> Paths = new Dictionary<string, string>();
        public readonly ScanResult Result;
        public readonly List<string> Targets;
        public string WhiteHash;

        public ContentScan() {
            string dir = Path.Combine(_top, "plugins");
            Directory.CreateDirectory(dir);
            var hash = new Dictionary<string, string>();
            foreach (string n in new[] { "cheat.dll", "black.dll", "white.dll", "other.dll", Excluded }) {
                Paths[n] = Path.Combine(dir, n);
                // Appending the unique folder path to the name makes each file's bytes, and so its
                // SHA-256, different per file and per run.
                File.WriteAllText(Paths[n], n + _top);
                // Hashes are uppercase hex; one trust test passes the whitelisted hash in
                // lowercase and still expects a match.
                using (var sha = SHA256.Create())
                    hash[n] = string.Concat(sha.ComputeHash(File.ReadAllBytes(Paths[n])).Select(b => b.ToString("X2")));
            }
            WhiteHash = hash["white.dll"];
            // The leading space before the blacklist hash checks that list entries are trimmed,
            // since black.dll must still be reported.
            var lists = new Dictionary<string, string> { { "fivem_cheats.txt", hash["cheat.dll"] }, { "blacklist.txt", " " + hash["black.dll"] },
                { "whitelist.txt", WhiteHash }, { "excludefromscan.txt", Excluded } };
            try {
                foreach (var kv in lists) File.WriteAllText(Path.Combine(Sandbox.Bin, kv.Key), kv.Value + "\n");
                // MaxFiles is 5, exactly the number of files written, yet the summary must count
                // only four because the excluded file is skipped.
                Result = new Scanner().Run(null, new ScanOptions { MaxFiles = 5 });
                Targets = new Scanner().DebugTargets();
            } finally {
                // The lists are emptied rather than deleted, and even when the scan throws, so
                // later runs see no entries.
                foreach (var kv in lists) File.WriteAllText(Path.Combine(Sandbox.Bin, kv.Key), "");
            }
        }
        /// <summary>
        /// Cleanup errors are ignored so a locked or already removed folder does not fail the test
        /// run.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_top, true); } catch { } }
    }

    public class ContentScanTests : IClassFixture<ContentScan> {
        readonly ContentScan _s;
        public ContentScanTests(ContentScan s) { _s = s; }

        /// <summary>
        /// Returns null when no finding has that path and throws if two do.
        /// </summary>
        Finding At(string name) { return _s.Result.Findings.SingleOrDefault(f => f.Path == _s.Paths[name]); }

        [Fact]
        public void HashListsDecideTheFindings() {
            // An entry in the cheat list and an entry in the blacklist must give the same critical
            // blacklist finding at confidence 95.
            foreach (string n in new[] { "cheat.dll", "black.dll" }) {
                var f = At(n);
                Assert.Equal(new object[] { Risk.Critical, "blacklist", 95 }, new object[] { f.Risk, f.Category, f.Confidence });
                Assert.Equal(f.Hash, f.Evidence.Single(e => e.K == "sha256").V);
            }
            // The whitelisted file gives no finding, and the excluded file is left out of both the
            // findings and the sample files.
            Assert.Null(At("white.dll"));
            Assert.Null(At(_s.Excluded));
            Assert.DoesNotContain(_s.Result.SampleFiles, r => r.Path == _s.Paths[_s.Excluded]);
            Assert.Equal(4, _s.Result.Summary.TotalFiles);
            var other = At("other.dll");
            var sig = SignatureChecker.Check(other.Path);
            // other.dll is plain text with no signature, so it stays an info-level file finding
            // and the signature check reports it as not valid.
            Assert.Equal(new object[] { Risk.Info, "file", false, "doğrulanamadı" }, new object[] { other.Risk, other.Category, sig.Valid, sig.Status });
            Assert.Equal("critical", _s.Result.Summary.Risk);
        }

        [Fact]
        public void FindingsAreOrderedByRiskThenConfidence() {
            var f = _s.Result.Findings;
            // IDs are numbered DET-0001 upward in list order, with no gaps.
            Assert.Equal(Enumerable.Range(1, f.Count).Select(i => "DET-" + i.ToString("D4")), f.Select(x => x.DetectionId));
            // OrderBy is stable, so this equality holds only if the list is already sorted by
            // descending risk and then confidence.
            Assert.Equal(f.OrderByDescending(x => x.Risk).ThenByDescending(x => x.Confidence), f);
            Assert.Equal("blacklist", f[0].Category);
        }

        [Fact]
        public void DebugTargetsListsExistingFoldersFiveMFirst() {
            Assert.Equal(Path.Combine(ContentScan.LocalData, "FiveM"), _s.Targets[0]);
            Assert.All(_s.Targets, t => Assert.True(Directory.Exists(t)));
            // IndexOf returns -1 when absent, so this also requires LocalApplicationData itself to
            // be among the targets, somewhere after the first.
            Assert.True(_s.Targets.IndexOf(ContentScan.LocalData) > 0);
        }

        [Fact]
        public void FullyTrustedNeedsAWhitelistedHashOrASignatureWithTrustedPublisherOrPath() {
            // A whitelisted hash is enough without a valid signature or publisher; otherwise a
            // valid signature needs either an accepted publisher or a trusted path, and a
            // publisher name without a valid signature fails.
            Assert.True(Trust.FullyTrusted(false, null, "x.exe", _s.WhiteHash.ToLowerInvariant()));
            Assert.True(Trust.FullyTrusted(true, "CN=Microsoft Corporation", "x.exe", null));
            Assert.True(Trust.FullyTrusted(true, "CN=Evil", @"C:\Program Files\X\x.exe", null));
            Assert.False(Trust.FullyTrusted(false, "CN=Microsoft Corporation", @"C:\Program Files\X\x.exe", null));
            Assert.False(Trust.FullyTrusted(true, "CN=Evil", @"C:\Users\u\Downloads\x.exe", null));
        }

        [Fact]
        public void TrustedPathAndPublisher() {
            // Inside the app folder only some subfolders are trusted: citizen passes, while
            // plugins and data\cache do not.
            Assert.True(Trust.TrustedPath(@"C:\Users\u\AppData\Local\FiveM\FiveM.app\citizen\x.dll"));
            Assert.False(Trust.TrustedPath(@"C:\Users\u\AppData\Local\FiveM\FiveM.app\plugins\x.dll"));
            Assert.False(Trust.TrustedPath(@"C:\Users\u\AppData\Local\FiveM\FiveM.app\data\cache\x.dll"));
            // Program Files is accepted on any drive, and forward slashes are accepted like
            // backslashes.
            Assert.True(Trust.TrustedPath(@"D:\Program Files\X\x.exe"));
            Assert.True(Trust.TrustedPath("C:/Windows/System32/x.dll"));
            Assert.False(Trust.TrustedPath(@"C:\Users\u\Downloads\x.exe"));
            // A Program Files folder nested under Downloads does not count, so the match depends
            // on where that folder sits in the path, not on the name appearing anywhere.
            Assert.False(Trust.TrustedPath(@"C:\Users\u\Downloads\Program Files\x.exe"));
            Assert.True(Trust.TrustedPublisher("CN=NVIDIA Corporation, O=NVIDIA"));
            Assert.False(Trust.TrustedPublisher("CN=Unknown Soft"));
            // A publisher string is rejected when its CN is not an accepted one, and null is
            // rejected.
            Assert.False(Trust.TrustedPublisher("CN=Steamy Intelligent Tools"));
            Assert.False(Trust.TrustedPublisher(null));
        }

        [Fact]
        public void UserFoldersMatchOnlyFollowedByABackslash() {
            // GetTempPath already ends with a separator, so temp holds a doubled backslash before
            // x.exe and must still match.
            string local = ContentScan.LocalData + @"\x.exe", temp = Path.GetTempPath() + @"\x.exe";
            Assert.True(Trust.InUserDir(local));
            // A forward slash after the user folder does not count; only a backslash does.
            Assert.False(Trust.InUserDir(ContentScan.LocalData + "/x.exe"));
            Assert.False(Trust.InDropZone(local));
            Assert.True(Trust.InDropZone(temp));
            Assert.True(Trust.InUserDir(temp));
        }
    }
}
