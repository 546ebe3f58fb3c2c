/*
 * Tests each built Install.exe against a temporary client folder filled with Sprite .idx/.pak
 * archive pairs, payload folders, queue folders and importer stubs. Archive, Index and Payload lay
 * out the inputs, and Run loads one part's exe into a fresh AppDomain whose base directory is that
 * folder. Inside the domain, Runner refills the digest table and calls Main. Results are read back
 * through Records, Bytes snapshots, the log files and the names of the folders left behind. Each
 * test gets its own client folder and list of started processes, and Dispose removes both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Runs a built Install.exe's real Main in an AppDomain whose base directory is the client folder,
/// after filling the digest table it needs with the digests of the files that a test made.
/// </summary>
public sealed class Runner : MarshalByRefObject
{
    /// <summary>
    /// Loads the exe from its path, refills the named static table when digests are given, then
    /// returns Main's exit code. A null digests leaves the table exactly as the exe built it, which
    /// the chain and importer tests rely on.
    /// </summary>
    public int Run(string exe, string table, Dictionary<string, string> digests)
    {
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
        Type install = Assembly.LoadFrom(exe).GetType("Install");
        if (digests != null)
        {
            // The entries are replaced inside the existing dictionary rather than by assigning a
            // new one, so the field keeps the same instance that Main reads.
            var target = (Dictionary<string, string>)install.GetField(table, flags).GetValue(null);
            target.Clear();
            foreach (var item in digests) target.Add(item.Key, item.Value);
        }
        // Main is invoked with an empty argument array, and its return value is cast to int as the
        // process exit code.
        return (int)install.GetMethod("Main", flags).Invoke(null, new object[] { new string[0] });
    }
}

public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// Prefix names the payload, installed, backup, update-queue folders and log files; Payload
    /// gives the payload folder name, e.g. "atu" and "v23" make "atu-morph-v23".
    /// </summary>
    sealed class Part
    {
        public string Prefix, Version, Table;
        public string Payload { get { return Prefix + "-morph-" + Version; } }
    }

    // 003's plain payload is v26; v25 and v28 have tests of their own.
    static readonly Dictionary<string, Part> Parts = new Dictionary<string, Part>
    {
        { "001", new Part { Prefix = "evbevel", Version = "v19", Table = "Digests" } },
        { "002", new Part { Prefix = "atu", Version = "v23", Table = "Digests" } },
        { "003", new Part { Prefix = "atu", Version = "v26", Table = "UpdatedFlightDigests" } },
        { "004", new Part { Prefix = "atu", Version = "v24", Table = "Digests" } },
    };
    /// <summary>
    /// First throws if the test assembly lacks a "Root" metadata entry, so every test in the class
    /// then fails at type initialization.
    /// </summary>
    static readonly string Root = Metadata("Root");
    static readonly string Importer = Path.Combine(Root, "stubs", "importer.sh");
    static readonly string DamagePages = Path.Combine(Root, "003_part", "atu-damage-v28");

    /// <summary>
    /// A GUID-named folder per instance keeps tests from sharing archives, logs or folders, since
    /// xUnit builds a new instance for each test.
    /// </summary>
    readonly string client = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> clients = new List<Process>();

    public static IEnumerable<object[]> AllParts
    {
        get { return Parts.Keys.Select(part => new object[] { part }); }
    }

    /// <summary>
    /// The cross product of four parts and five rules gives twenty cases.
    /// </summary>
    public static IEnumerable<object[]> Refusals
    {
        get
        {
            return from part in Parts.Keys
                   from rule in new[] { "digest", "unindexed", "index size", "zero size", "past end" }
                   select new object[] { part, rule };
        }
    }

    public InstallTests()
    {
        Directory.CreateDirectory(client);
    }

    /// <summary>
    /// Clearing IMPORTER_EXIT stops ImporterFailureStopsRun's exit code from reaching later tests
    /// in the same process; the folder is deleted recursively with all its contents.
    /// </summary>
    public void Dispose()
    {
        EndClients();
        Environment.SetEnvironmentVariable("IMPORTER_EXIT", null);
        Directory.Delete(client, true);
    }

    [Theory, MemberData(nameof(AllParts))]
    public void InstallsPayload(string part)
    {
        Part info = Parts[part];
        // The Sprite pak is "old a.sprold other.spr", which puts a.spr at 0 with 9 bytes and
        // other.spr at 9 with 13 bytes.
        Archive("Sprite", "a.spr", "other.spr");
        Archive("Sprite01", "a.spr");
        byte[] original = File.ReadAllBytes(In("Sprite.idx"));

        Assert.Equal(0, Run(part, Payload(info.Payload, "a.spr")));

        // "new a.spr" is appended at the old pak length, 9 + 13 = 22, and other.spr keeps its
        // offset. In Sprite01 the append lands at 9.
        Assert.Equal(new[] { "a.spr@22=new a.spr", "other.spr@9=old other.spr" }, Records("Sprite"));
        Assert.Equal(new[] { "a.spr@9=new a.spr" }, Records("Sprite01"));
        Assert.False(Directory.Exists(In(info.Payload)));
        // The payload folder is expected to be renamed into a single installed folder, and the
        // backup holds the index as it was before the run.
        Assert.Single(Directory.GetDirectories(client, info.Prefix + "-morph-installed-" + info.Version + "-*"));
        string backup = Assert.Single(Directory.GetDirectories(client, info.Prefix + "-morph-backup-*"));
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(backup, "Sprite.idx")));
        Assert.StartsWith("Morph " + info.Version + ": 已核對 1 個 SPR，讀回 2 筆資源。", Log(part, "result"));
    }

    [Fact]
    public void V25KeepsCustomMorphFile()
    {
        Archive("Sprite", "a.spr");
        File.WriteAllText(In("TW13081901.pak"), "custom");

        // The v25 payload is checked against the "Digests" table instead of 003's usual
        // "UpdatedFlightDigests".
        Assert.Equal(0, Run("003", Payload("atu-morph-v25", "a.spr"), "Digests"));

        Assert.Equal("custom", File.ReadAllText(In("TW13081901.pak")));
        Assert.Equal(new[] { "a.spr@9=new a.spr" }, Records("Sprite"));
        Assert.EndsWith(" 已保留自訂的變身設定檔。" + Environment.NewLine, Log("003", "result"));
        Assert.Single(Directory.GetDirectories(client, "atu-morph-installed-v25-*"));
    }

    [Fact]
    public void V28RepointsAndAddsDamagePages()
    {
        // damage-1.spr falls in bucket Sprite00; damage-2.spr falls in Sprite01, which is absent.
        Archive("Sprite", "damage-0.spr", "x.spr");
        // Sprite pak is 16 + 9 = 25 bytes and Sprite00 pak is 9 + 11 = 20 bytes, which are where
        // the new pages are expected to start.
        Archive("Sprite00", "a.spr", "zzz.spr");
        CopyDamagePages();

        Assert.Equal(0, Run("003"));

        // damage-2.spr at 51 means it follows damage-0.spr in the same pak, 25 plus the length of
        // page 0. The expected order shows records kept sorted by name.
        Assert.Equal(new[] { "damage-0.spr@25=" + Page(0), "damage-2.spr@51=" + Page(2), "x.spr@16=old x.spr" },
            Records("Sprite"));
        Assert.Equal(new[] { "a.spr@0=old a.spr", "damage-1.spr@20=" + Page(1), "zzz.spr@9=old zzz.spr" },
            Records("Sprite00"));
        // No Sprite01 archive is created for damage-2.spr; it goes into Sprite instead.
        Assert.False(File.Exists(In("Sprite01.idx")));
        Assert.Single(Directory.GetDirectories(client, "atu-morph-installed-v28-*"));
    }

    [Fact]
    public void V28RollsBackWhenAddedPagePassesLimit()
    {
        // Sprite.pak is appended first; damage-1.spr's bucket Sprite00.pak then has no room left under 4 GB.
        Archive("Sprite", "damage-0.spr");
        Archive("Sprite00", "a.spr");
        // uint.MaxValue - 2 leaves only two bytes below the 4 GB limit, so any added page passes
        // it.
        using (FileStream pak = File.OpenWrite(In("Sprite00.pak"))) pak.SetLength(uint.MaxValue - 2L);
        CopyDamagePages();
        // The snapshot is taken after setup, so equality afterwards proves the earlier Sprite.pak
        // append was undone.
        string before = Bytes("Sprite.idx", "Sprite.pak", "Sprite00.idx");

        Assert.Equal(1, Run("003"));

        Assert.Contains("資源庫超過 4 GB 索引上限。", Log("003", "error"));
        Assert.Equal(before, Bytes("Sprite.idx", "Sprite.pak", "Sprite00.idx"));
        Assert.Equal(uint.MaxValue - 2L, new FileInfo(In("Sprite00.pak")).Length);
    }

    [Fact]
    public void RecoversV27QueueBeforeImporter()
    {
        // With no names, Archive writes an empty pak and an index holding only a zero count.
        Archive("Sprite");
        CopyDamagePages();
        Make("atu-update/");
        // The queued damage-0.spr matches the v28 page byte for byte, while damage-1.spr differs,
        // so only the first is expected to be recovered.
        File.Copy(Path.Combine(DamagePages, "damage-0.spr"), In("atu-update/damage-0.spr"));
        File.WriteAllText(In("atu-update/damage-1.spr"), "older page");
        LayImporters();

        Assert.Equal(0, Run("003"));

        string recovered = Assert.Single(Directory.GetDirectories(client, "atu-damage-recovered-v27-*"));
        Assert.Equal(Page(0), File.ReadAllText(Path.Combine(recovered, "damage-0.spr")));
        Assert.Equal(new[] { In("atu-update/damage-1.spr") }, Directory.GetFiles(In("atu-update")));
        // The page left in the queue still starts the importer.
        Assert.Single(ImporterLog());

        // A queue that the recovery empties starts no importer.
        File.Delete(In("atu-update/damage-1.spr"));
        // In the second round the only queued page is one the recovery takes, leaving the queue
        // empty.
        File.Copy(Path.Combine(DamagePages, "damage-2.spr"), In("atu-update/damage-2.spr"));
        CopyDamagePages();
        Assert.Equal(0, Run("003"));
        Assert.Empty(Directory.GetFiles(In("atu-update")));
        // Still a single line, so the second run started no importer.
        Assert.Single(ImporterLog());
    }

    [Theory, MemberData(nameof(Refusals))]
    public void RefusesBadPayloadOrArchive(string part, string rule)
    {
        Part info = Parts[part];
        Dictionary<string, string> digests = Payload(info.Payload, "a.spr");
        // For "unindexed", the archive holds only other.spr, so the payload's a.spr has no record
        // to replace.
        Archive("Sprite", rule == "unindexed" ? "other.spr" : "a.spr");
        // This message is the default, and the "zero size" and "past end" cases keep it.
        string message = "資源位置無效 Sprite / a.spr";
        switch (rule)
        {
            case "digest":
                digests["a.spr"] = Sha("other bytes");
                message = "更新包資源驗證失敗 a.spr";
                break;
            case "unindexed":
                message = "客戶端缺少變身資源。請先完成 V18 資源更新。";
                break;
            case "index size":
                // One extra byte makes the index length 4 + 28 + 1, which no record count can
                // match.
                File.AppendAllText(In("Sprite.idx"), "x");
                message = "不支援的資源索引 Sprite";
                break;
            case "zero size":
                // Rewrites the index with one record for a.spr whose size is 0.
                Index("Sprite", 1, (0, "a.spr", 0));
                break;
            case "past end":
                // Ten bytes from offset 0 run one byte past the 9-byte "old a.spr" pak.
                Index("Sprite", 1, (0, "a.spr", 10));
                break;
        }
        string before = Bytes("Sprite.idx", "Sprite.pak");

        Assert.Equal(1, Run(part, digests));

        Assert.Contains(message, Log(part, "error"));
        Assert.Equal(before, Bytes("Sprite.idx", "Sprite.pak"));
        Assert.True(File.Exists(Path.Combine(In(info.Payload), "a.spr")));
        // No backup folder is expected, because refusal comes before any archive write.
        Assert.Empty(Directory.GetDirectories(client, "*-backup-*"));
    }

    [Theory, MemberData(nameof(AllParts))]
    public void SecondRunChangesNothing(string part)
    {
        Part info = Parts[part];
        Archive("Sprite", "a.spr");
        Dictionary<string, string> digests = Payload(info.Payload, "a.spr");
        Assert.Equal(0, Run(part, digests));
        string installed = Assert.Single(Directory.GetDirectories(client, info.Prefix + "-morph-installed-*"));
        string before = Bytes("Sprite.idx", "Sprite.pak");

        // Moving the installed folder back as the payload makes the second run meet the same files
        // again. It must then report the client already complete and make no second backup.
        Directory.Move(installed, In(info.Payload));
        Assert.Equal(0, Run(part, digests));

        Assert.EndsWith("客戶端已有完整更新。" + Environment.NewLine, Log(part, "result"));
        Assert.Single(Directory.GetDirectories(client, info.Prefix + "-morph-backup-*"));
        Assert.Equal(before, Bytes("Sprite.idx", "Sprite.pak"));
    }

    [Theory, MemberData(nameof(AllParts))]
    public void RollsBackWhenLaterAppendFails(string part)
    {
        Archive("Sprite", "a.spr");
        Archive("Sprite01", "a.spr");
        // Sprite.pak is appended first; Sprite01.pak then has no room left under 4 GB.
        using (FileStream pak = File.OpenWrite(In("Sprite01.pak"))) pak.SetLength(uint.MaxValue - 2L);
        string before = Bytes("Sprite.idx", "Sprite.pak", "Sprite01.idx");

        Assert.Equal(1, Run(part, Payload(Parts[part].Payload, "a.spr")));

        Assert.Contains("資源庫超過 4 GB 索引上限。", Log(part, "error"));
        Assert.Equal(before, Bytes("Sprite.idx", "Sprite.pak", "Sprite01.idx"));
        Assert.Equal(uint.MaxValue - 2L, new FileInfo(In("Sprite01.pak")).Length);
    }

    [Theory, MemberData(nameof(AllParts))]
    public void RefusesWhileClientRunsFromThisFolder(string part)
    {
        Part info = Parts[part];
        Archive("Sprite", "a.spr");
        Dictionary<string, string> digests = Payload(info.Payload, "a.spr");
        string before = Bytes("Sprite.idx", "Sprite.pak");
        // A process named like the client runs from the client folder itself, which is expected to
        // block the update.
        StartClient(client);

        Assert.Equal(1, Run(part, digests));

        Assert.Contains("這個遊戲資料夾的客戶端仍在執行，請關閉後再更新。", Log(part, "error"));
        Assert.Equal(before, Bytes("Sprite.idx", "Sprite.pak"));
        Assert.True(File.Exists(Path.Combine(In(info.Payload), "a.spr")));

        // The same client running from another folder does not block the update.
        EndClients();
        StartClient(In("other"));
        Assert.Equal(0, Run(part, digests));
        Assert.Equal(new[] { "a.spr@9=new a.spr" }, Records("Sprite"));
    }

    /// <summary>
    /// Each case pairs the entries Make creates with the importer expected to start, or null for
    /// none. An empty queue folder alone never starts one.
    /// </summary>
    [Theory]
    [InlineData("001", "evbevel-update/x.spr evbevel-morph-installed-v19-1/", "eat-morph-legacy.exe")]
    [InlineData("001", "", "eat-morph-legacy.exe")]
    [InlineData("001", "evbevel-update/ evbevel-morph-installed-v19-1/", null)]
    [InlineData("002", "atu-update/x.spr", "eat-v22-original.exe")]
    [InlineData("002", "atu-morph-v19/", "eat-v19-original.exe")]
    [InlineData("002", "atu-update/", null)]
    [InlineData("004", "atu-morph-v23/", "eat-v23-original.exe")]
    [InlineData("004", "atu-morph-v19/", "eat-v23-original.exe")]
    [InlineData("004", "atu-update/x.spr", "eat-v23-original.exe")]
    [InlineData("004", "atu-update/", null)]
    [InlineData("003", "atu-morph-v24/", "eat-v24-original.exe")]
    [InlineData("003", "atu-morph-v23/", "eat-v24-original.exe")]
    [InlineData("003", "atu-morph-v19/", "eat-v24-original.exe")]
    [InlineData("003", "atu-update/x.spr", "eat-v24-original.exe")]
    [InlineData("003", "atu-update/", null)]
    public void StartsImporterWhenNeeded(string part, string entries, string importer)
    {
        Make(entries);
        LayImporters();

        Assert.Equal(0, Run(part));

        // The expected log line is the started importer's name followed by the client folder path.
        Assert.Equal(importer == null ? new string[0] : new[] { importer + " " + client }, ImporterLog());
    }

    [Theory]
    [InlineData("001", "evbevel-update/x.spr")]
    [InlineData("002", "atu-update/x.spr")]
    [InlineData("003", "atu-morph-v24/")]
    [InlineData("004", "atu-morph-v23/")]
    public void ImporterFailureStopsRun(string part, string trigger)
    {
        Part info = Parts[part];
        Archive("Sprite", "a.spr");
        Dictionary<string, string> digests = Payload(info.Payload, "a.spr");
        Make(trigger);
        LayImporters();
        // The stub importer's exit code comes from this variable, and Run is expected to return
        // that same 3 without touching the payload or archives.
        Environment.SetEnvironmentVariable("IMPORTER_EXIT", "3");
        string before = Bytes("Sprite.idx", "Sprite.pak");

        Assert.Equal(3, Run(part, digests));

        Assert.Single(ImporterLog());
        Assert.True(File.Exists(Path.Combine(In(info.Payload), "a.spr")));
        Assert.Equal(before, Bytes("Sprite.idx", "Sprite.pak"));
    }

    [Fact]
    public void ChainRunsThroughOlderReleases()
    {
        Archive("Sprite", "a.spr");
        // The copies are renamed so that 003 starts 004's exe, 004 starts 002's exe, and 002
        // starts the importer stub. One importer line then proves the whole chain ran.
        File.Copy(Exe("004"), In("eat-v24-original.exe"));
        File.Copy(Exe("002"), In("eat-v23-original.exe"));
        File.Copy(Importer, In("eat-v22-original.exe"));
        Make("atu-update/page.spr");

        Assert.Equal(0, Run("003"));
        Assert.Equal(new[] { "eat-v22-original.exe " + client }, ImporterLog());

        // 002 fails on an empty v23 payload, and its exit code comes back through 004.
        Make("atu-morph-v23/");
        Assert.Equal(1, Run("003"));
        Assert.Contains("Morph v23: ", Log("002", "error"));
    }

    static string Metadata(string key)
    {
        return typeof(InstallTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(item => item.Key == key).Value;
    }

    static string Exe(string part)
    {
        // Builds the path Root/<part>_part/bin/<Configuration>/net48/Install.exe from the build
        // configuration stored in the assembly metadata.
        return Path.Combine(Root, part + "_part", "bin", Metadata("Configuration"), "net48", "Install.exe");
    }

    static string Sha(string text)
    {
        // Hashes the UTF-8 bytes and gives 64 uppercase hex digits without dashes.
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
    }

    static string Page(int number)
    {
        return File.ReadAllText(Path.Combine(DamagePages, "damage-" + number + ".spr"));
    }

    string In(string name)
    {
        return Path.Combine(client, name);
    }

    int Run(string part, Dictionary<string, string> digests = null, string table = null)
    {
        // ApplicationBase makes the client folder the base directory the program works in.
        AppDomain domain = AppDomain.CreateDomain(part, null, new AppDomainSetup { ApplicationBase = client });
        try
        {
            var runner = (Runner)domain.CreateInstanceFromAndUnwrap(typeof(Runner).Assembly.Location, typeof(Runner).FullName);
            // The table defaults to the part's own, and an explicit table overrides it.
            return runner.Run(Exe(part), table ?? Parts[part].Table, digests);
        }
        finally
        {
            // Unloading discards the loaded exe and its statics, so the next Run starts with fresh
            // state even for the same part.
            AppDomain.Unload(domain);
        }
    }

    string Log(string part, string kind)
    {
        return File.ReadAllText(In(Parts[part].Prefix + "-update-" + kind + ".log"));
    }

    string[] ImporterLog()
    {
        // A missing log means no importer ran, and an empty array is returned instead of throwing.
        return File.Exists(In("importer.log")) ? File.ReadAllLines(In("importer.log")) : new string[0];
    }

    string Bytes(params string[] files)
    {
        // Base64 strings joined with "|" make a single value that can be compared before and after
        // a run. A missing file throws.
        return string.Join("|", files.Select(file => Convert.ToBase64String(File.ReadAllBytes(In(file)))));
    }

    /// <summary>
    /// Makes each space-separated entry: a folder where it ends in '/', else a small file.
    /// </summary>
    void Make(string entries)
    {
        // Empty entries are dropped, so "" creates nothing. For "atu-update/", GetDirectoryName
        // drops the trailing separator and the folder itself is created.
        foreach (string entry in entries.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(In(entry)));
            if (!entry.EndsWith("/")) File.WriteAllText(In(entry), "x");
        }
    }

    void LayImporters()
    {
        // Every importer name gets the same stub, so the log shows which name was started.
        foreach (string name in new[] { "eat-morph-legacy.exe", "eat-v19-original.exe", "eat-v22-original.exe", "eat-v23-original.exe", "eat-v24-original.exe" })
            File.Copy(Importer, In(name));
    }

    void CopyDamagePages()
    {
        Directory.CreateDirectory(In("atu-damage-v28"));
        foreach (string page in Directory.GetFiles(DamagePages))
            File.Copy(page, Path.Combine(In("atu-damage-v28"), Path.GetFileName(page)));
    }

    /// <summary>
    /// Writes each file as "new " + its name and returns the digests of what it wrote.
    /// </summary>
    Dictionary<string, string> Payload(string folder, params string[] names)
    {
        Directory.CreateDirectory(In(folder));
        var digests = new Dictionary<string, string>();
        foreach (string name in names)
        {
            File.WriteAllText(Path.Combine(In(folder), name), "new " + name);
            digests.Add(name, Sha("new " + name));
        }
        return digests;
    }

    /// <summary>
    /// Writes stem.pak holding "old " + name for each name, and stem.idx with a record for each.
    /// </summary>
    void Archive(string stem, params string[] names)
    {
        // For names a.spr and other.spr the pak is "old a.sprold other.spr". That gives records
        // (0, a.spr, 9) and (9, other.spr, 13), since each size is 4 plus the name length.
        string pak = string.Concat(names.Select(name => "old " + name));
        File.WriteAllText(In(stem + ".pak"), pak);
        Index(stem, names.Length, names.Select(name =>
            ((uint)pak.IndexOf("old " + name, StringComparison.Ordinal), name, (uint)(4 + name.Length))).ToArray());
    }

    /// <summary>
    /// The layout is a 4-byte count followed by 28-byte records: a 4-byte offset, the name padded
    /// with NULs to 20 bytes, and a 4-byte size. The count is passed separately from the records.
    /// </summary>
    void Index(string stem, int count, params (uint Offset, string Name, uint Size)[] records)
    {
        var index = new List<byte>(BitConverter.GetBytes(count));
        foreach (var record in records)
        {
            index.AddRange(BitConverter.GetBytes(record.Offset));
            index.AddRange(Encoding.ASCII.GetBytes(record.Name.PadRight(20, '\0')));
            index.AddRange(BitConverter.GetBytes(record.Size));
        }
        File.WriteAllBytes(In(stem + ".idx"), index.ToArray());
    }

    /// <summary>
    /// Each record of stem.idx as name@offset=the pak bytes it points at, after checking that the
    /// index size agrees with its count.
    /// </summary>
    string[] Records(string stem)
    {
        byte[] index = File.ReadAllBytes(In(stem + ".idx"));
        byte[] pak = File.ReadAllBytes(In(stem + ".pak"));
        // Fails the test when the file length is not 4 + 28 × count, for example 32 for one
        // record.
        Assert.Equal(4 + BitConverter.ToInt32(index, 0) * 28, index.Length);
        var records = new List<string>();
        for (int position = 4; position < index.Length; position += 28)
        {
            uint offset = BitConverter.ToUInt32(index, position);
            // The padded name is trimmed of NULs. The pak bytes at offset for size are decoded as
            // UTF-8, so the result can be compared with "old …" or "new …" text.
            records.Add(Encoding.ASCII.GetString(index, position + 4, 20).TrimEnd('\0') + "@" + offset + "=" +
                Encoding.UTF8.GetString(pak, (int)offset, (int)BitConverter.ToUInt32(index, position + 24)));
        }
        return records.ToArray();
    }

    void StartClient(string folder)
    {
        Directory.CreateDirectory(folder);
        // The process only needs the client's file name, so /bin/sleep copied under that name
        // stands in for it. Running with 60 keeps it alive for the whole test.
        string exe = Path.Combine(folder, "TW13081901.exe");
        File.Copy("/bin/sleep", exe);
        Process process = Process.Start(exe, "60");
        clients.Add(process);
        // The program looks for the client by name, which the child has only once it has exec'd.
        while (!File.ReadAllText("/proc/" + process.Id + "/comm").StartsWith("TW13081901")) Thread.Sleep(10);
    }

    void EndClients()
    {
        foreach (Process process in clients)
        {
            // Each process is killed and waited for, so none is still running when the next Run
            // starts or the folder is deleted.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
        // Clearing the list lets Dispose run after a test's own EndClients without killing the
        // same processes twice.
        clients.Clear();
    }
}
