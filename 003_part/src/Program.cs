/*
 * Patches a game client folder in place from payload directories found next to the executable, by
 * appending verified sprite assets to its Sprite*.pak archives and rewriting the matching 28-byte
 * index records. Main checks which payload folders exist and requires that no client process runs
 * from this folder. It may run an importer executable, then applies each payload with its own
 * digest table and renames the payload folder to mark it done. Apply hashes every asset, finds its
 * records across the indexes, locks the paks, appends changed bytes and swaps in new index files.
 * It then reads everything back, and on failure restores the indexes and truncates the paks to
 * their recorded lengths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

static class Install
{
    /// <summary>
    /// Each index record is a 4-byte offset, a 20-byte NUL-padded ASCII name and a 4-byte length,
    /// read with BitConverter. A 4-byte record count comes first, so a valid index is exactly 4 +
    /// 28 * count bytes long; for example, 3 records make 88 bytes.
    /// </summary>
    const int RecordSize = 28;

    /// <summary>
    /// SHA-256 digests in uppercase hex without dashes, the same form Sha produces, used for the
    /// v25 payload. Keys match file names case-insensitively, and Apply requires every key to be
    /// present in the payload.
    /// </summary>
    static readonly Dictionary<string, string> Digests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "25033-0.spr", "3761D7D9E2AD03F5B1E83D4346030177143ADBF9B2A38528B7E76DD1D1825DB8" },
        { "25033-1.spr", "3A7F7CE0E028D62FCD5940119FAFA5F98BABEF68BF7E7751CC1D2A3619CD8935" },
        { "25033-2.spr", "C1447019E887A991240861562D8548E40BCA6D2D2A9BB5B5B8ECD64EC01E0288" },
        { "25033-3.spr", "10BBDE1CD5865BC95641984CFE17548C3282713767E4A71ECA3CA68A3FB625A2" },
        { "25033-4.spr", "09BEAF715F6DC0DD3FA2AAECCA024567AB8D74AE014C4A2C6E18628DD11A9514" },
        { "25033-5.spr", "A1EDA15A03E139CFBE2EF9B27F2C40CE5001F67685CDEB57926A708E39A17A1E" },
        { "25033-6.spr", "56AAA7DD6CEE890FF532363CCDBA0F8D7ED826ECC556A3A2D185EA407B2E3BBE" },
        { "25033-7.spr", "955189180DD66056D682A3A0D1BC0713A3BD979495B873B9BAF0C0D964985368" },
        { "25035-0.spr", "B67D866B67E51225F477B617EAFDE6709D6D349104F7C8A483D91F50E18DA59C" },
        { "25035-1.spr", "0CA293B8CEAF83EC6B9A25996EDA8E1DC6B831012F8AAF507E1E902CFF9075C6" },
        { "25035-2.spr", "C7BEB5DA71795C60FD86ECD35EDE299EB29329943766B67B285CC28DB1F5652D" }
    };

    /// <summary>
    /// Digest table for the v26 payload, in the same form. Its keys are exactly the files Apply
    /// reads and verifies from that folder.
    /// </summary>
    static readonly Dictionary<string, string> UpdatedFlightDigests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "25033-0.spr", "2D22EFCD636816A64F8D3C338BE94B59AA768C29DAC33B9566CA645377589A12" },
        { "25033-1.spr", "80EA71D02F410F929788151EE5DA039F3C64FB7E68552E540DA86AEE7E5DFA9A" },
        { "25033-2.spr", "86EB9BEED8E8EF138269C53879E748D30F605CB58FFCC1AF1EC7947C8059CE16" },
        { "25033-3.spr", "17BB414821CE6889D40D49AEF594CDEE10E9B00AD970D19F253D6CEA8D9CD9B9" },
        { "25033-4.spr", "9C1B605668AFE349A358B545C1C234C863A5C57B7C9E36F9D515C6D938197AF4" },
        { "25033-5.spr", "7A890CDBE636421CA82C08BD9F656A32F45E3F7FB850D90859236A8F6CD6B9FC" },
        { "25033-6.spr", "FAC08C2595FDCFED0F50337AFF0115B4FF1D8561BDD41F32D6C8A20EB8977720" },
        { "25033-7.spr", "6CB7950F1405E84E86BDA0F31A2B80C155612E110C89B11018E5A96B0E04D761" },
        { "25035-0.spr", "647F99E016D84542DADAE60A1DDAD9D3C2C87E2FB6AACB131E19D3BDE81A6780" },
        { "25035-1.spr", "B6A8F920A516C7CDDC6F644787558FD9A672CF6462806C3887038F01FF748B23" },
        { "25035-2.spr", "DE7948FDD0A8F115827D3C14394A450E90574561B7C1DE2998F7924304D83654" },
        { "25035-3.spr", "D97393180D59D4B2C34E32A78812BB7021FA4CDF3F25C4B5962C05AF6F89E97E" },
        { "25035-4.spr", "AEE9BC967376BA990AD2764A4B10D9254154156B1C6BEF49A4537E3CAFD5BAE4" },
        { "25035-5.spr", "363A659973E62BFA162BB0F68C41D8C48F636C019025C1048C493106760B7580" },
        { "25035-6.spr", "3B88632E1D8A235FF6DEEC8A55404A9107365175E4A5961AE89DF4380DC6B568" },
        { "25035-7.spr", "BE4AEF2823F69E703461A4AA63F9871F574352D5CA161F55C91BF624EC11BFC5" }
    };

    /// <summary>
    /// Byte offset of one index record inside the working index array, and the name that record
    /// holds.
    /// </summary>
    sealed class Entry { public int Position; public string Name; }
    /// <summary>
    /// State for one index/pak pair during a single Apply. Original is the index as first read and
    /// Updated is the working copy. Length is the pak size before any write, used for truncation on
    /// rollback. Changed is set once the archive is backed up.
    /// </summary>
    sealed class Archive
    {
        public string IndexPath;
        public string PakPath;
        public string PendingPath;
        public byte[] Original;
        public byte[] Updated;
        public long Length;
        public bool Changed;
        public List<Entry> Entries = new List<Entry>();
        public List<string> Additions = new List<string>();
    }

    /// <summary>
    /// Returns 0 when there is nothing to do or every step succeeded, and the importer's exit code
    /// if that is nonzero. Any exception returns 1 after its message is appended to the error log.
    /// </summary>
    static int Main(string[] args)
    {
        string client = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            string payload = Path.Combine(client, "atu-morph-v25");
            string v26Payload = Path.Combine(client, "atu-morph-v26");
            string legacyQueue = Path.Combine(client, "atu-update");
            string v28Payload = Path.Combine(client, "atu-damage-v28");
            // With a v28 payload present, matching legacy queue files are moved away before
            // hasImporters is computed. Pages moved this way therefore no longer count toward the
            // non-empty legacy queue check.
            bool hasV28Payload = Directory.Exists(v28Payload);
            if (hasV28Payload)
            {
                GameClientProcess.RequireClosed(client);
                RecoverLegacyDamageQueue(client, legacyQueue);
            }
            bool hasImporters = Directory.Exists(Path.Combine(client, "atu-morph-v24"))
                || Directory.Exists(Path.Combine(client, "atu-morph-v23"))
                || Directory.Exists(Path.Combine(client, "atu-morph-v19"))
                || (Directory.Exists(legacyQueue) && Directory.EnumerateFileSystemEntries(legacyQueue).Any());
            bool hasV25 = Directory.Exists(payload);
            bool hasV26 = Directory.Exists(v26Payload);
            // Nothing to install: exit without scanning processes.
            if (!hasImporters && !hasV25 && !hasV26 && !hasV28Payload) return 0;

            GameClientProcess.RequireClosed(client);
            if (hasImporters)
            {
                // The importer runs before any payload, and a nonzero exit stops the run.
                int importerExitCode = RunImporter(client, "eat-v24-original.exe");
                if (importerExitCode != 0) return importerExitCode;
            }
            if (hasV25)
            {
                // Payloads apply in order v25, v26, v28. A failure throws before
                // RecordInstallation moves that folder, so the folder stays in place and a later
                // run retries it; later payloads are not attempted.
                RecordInstallation(client, payload, "v25", ApplyWithMorph(client, payload));
            }
            if (hasV26)
            {
                RecordInstallation(client, v26Payload, "v26", Apply(client, v26Payload, UpdatedFlightDigests));
            }
            if (hasV28Payload)
            {
                // Only v28 passes allowMissing, so its assets that no index names are inserted as
                // new records instead of failing the run.
                RecordInstallation(client, v28Payload, "v28", Apply(client, v28Payload, DamageV28.Digests, true));
            }
            return 0;
        }
        catch (Exception error)
        {
            // A failure while logging is swallowed so the exit code stays 1.
            try
            {
                File.AppendAllText(Path.Combine(client, "atu-update-error.log"), "Morph v25/v26: " + error.Message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// Moves each top-level *.spr in the legacy queue whose name and SHA-256 both match the v28
    /// table. Other files stay where they are.
    /// </summary>
    static void RecoverLegacyDamageQueue(string client, string legacyQueue)
    {
        if (!Directory.Exists(legacyQueue)) return;

        // Older loose pages are moved, not copied, and only after their
        // exact bytes match v28.
        string recoveryBackup = Path.Combine(client, "atu-damage-recovered-v27-" + Guid.NewGuid().ToString("N"));
        foreach (string path in Directory.GetFiles(legacyQueue, "*.spr"))
        {
            string expected;
            if (!DamageV28.Digests.TryGetValue(Path.GetFileName(path), out expected)
                || Sha(path) != expected) continue;
            // Created only on the first match, so a run with no matches leaves no empty folder
            // behind.
            Directory.CreateDirectory(recoveryBackup);
            File.Move(path, Path.Combine(recoveryBackup, Path.GetFileName(path)));
        }
    }

    /// <summary>
    /// Renames the payload folder to a millisecond-timestamped name so later runs no longer see it,
    /// then appends the result line. Directory.Move throws if that name already exists.
    /// </summary>
    static void RecordInstallation(string client, string pending, string version, string result)
    {
        string completed = Path.Combine(client, "atu-morph-installed-" + version + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.Move(pending, completed);
        File.AppendAllText(Path.Combine(client, "atu-update-result.log"), "Morph " + version + ": " + result + Environment.NewLine, Encoding.UTF8);
    }

    /// <summary>
    /// Starts the executable in the client folder without a shell or window and blocks until it
    /// exits.
    /// </summary>
    static int RunImporter(string client, string executable)
    {
        var start = new System.Diagnostics.ProcessStartInfo
        {
            FileName = Path.Combine(client, executable),
            WorkingDirectory = client,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using (var importer = System.Diagnostics.Process.Start(start))
        {
            importer.WaitForExit();
            return importer.ExitCode;
        }
    }

    /// <summary>
    /// Produces 64 uppercase hex characters with the dashes removed, comparable to the digest
    /// tables.
    /// </summary>
    static string Sha(string file)
    {
        using (var digest = SHA256.Create())
        using (var input = File.OpenRead(file))
            return BitConverter.ToString(digest.ComputeHash(input)).Replace("-", "");
    }

    /// <summary>
    /// Compares the target pak's hash with two known source hashes and two known result hashes. If
    /// it already equals a result hash, only the sprites are applied. If it equals neither source,
    /// the file is left untouched and a note is appended. Otherwise the matching replacement is
    /// verified and swapped in with a backup, then checked before the sprites are applied.
    /// </summary>
    static string ApplyWithMorph(string client, string payload)
    {
        string target = Path.Combine(client, "TW13081901.pak");
        string hash = Sha(target);
        if (hash == "79F76CE7FCD8332401569919DC2C893B1101FC6343F037486E0771D172080BFA" ||
            hash == "9F593E82E1FB51FD55196810DE987EF7950952B9F6D7A078674C30C871B646AE")
            return Apply(client, payload, Digests);

        bool official = hash == "D54490646A586E50EFF0CA0D63504CFE82F441D2D07DC3A8BFCA8DD292514FE4";
        bool local = hash == "1C76C24AE4A6189BCAB6752E334F3F0E0ECE60F312BD84ED2AF0CF7225A2A84E";
        if (!official && !local)
            return Apply(client, payload, Digests) + " 已保留自訂的變身設定檔。";

        // The official source maps to morph-official.pak and the first result hash; the local
        // source maps to the second.
        string morph = Path.Combine(payload, official ? "morph-official.pak" : "morph-local.pak");
        string expected = official
            ? "79F76CE7FCD8332401569919DC2C893B1101FC6343F037486E0771D172080BFA"
            : "9F593E82E1FB51FD55196810DE987EF7950952B9F6D7A078674C30C871B646AE";
        if (Sha(morph) != expected) throw new InvalidDataException("變身設定檔驗證失敗。");

        // Staging beside the target keeps File.Replace on one volume, and the GUID keeps the
        // staged name unique.
        string staged = target + ".v25-" + Guid.NewGuid().ToString("N");
        string backup = staged + ".bak";
        try
        {
            File.Copy(morph, staged);
            // Re-hashing after the copy catches a change to the target made since the first hash.
            if (Sha(target) != hash) throw new IOException("變身設定檔已被其他程式更動。");
            // Swaps the staged file in and keeps the previous target as the backup, so the staged
            // file no longer exists afterward.
            File.Replace(staged, target, backup);
            try
            {
                if (Sha(target) != expected) throw new IOException("變身設定檔讀回驗證失敗。");
                return Apply(client, payload, Digests) + " 變身設定備份 " + backup;
            }
            catch
            {
                // If read-back verification or Apply fails, the backup is put back over the target
                // before rethrowing.
                File.Replace(backup, target, null);
                throw;
            }
        }
        finally
        {
            // The staged file remains only if the swap never happened.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    /// <summary>
    /// Apply runs in phases: verify payload bytes, scan the indexes, optionally place missing
    /// names, then lock, write, swap and read back. allowMissing lets assets that no index names be
    /// added as new records.
    /// </summary>
    static string Apply(string client, string payload, Dictionary<string, string> expectedDigests, bool allowMissing = false)
    {
        if (!File.Exists(Path.Combine(client, "Sprite.idx")) || !File.Exists(Path.Combine(client, "Sprite.pak")))
            throw new IOException("找不到 Sprite.idx 或 Sprite.pak，請選擇正確的 3.81 客戶端資料夾。");
        // The process check is repeated right before any file is read.
        GameClientProcess.RequireClosed(client);

        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Every key must exist in the payload folder. A missing file throws, and a digest mismatch
        // throws InvalidDataException.
        foreach (KeyValuePair<string, string> expected in expectedDigests)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(payload, expected.Key));
            using (var digest = SHA256.Create())
                if (BitConverter.ToString(digest.ComputeHash(bytes)).Replace("-", "") != expected.Value)
                    throw new InvalidDataException("更新包資源驗證失敗 " + expected.Key);
            assets.Add(expected.Key, bytes);
        }

        var archives = new List<Archive>();
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting puts Sprite.idx before Sprite00.idx, because '.' sorts before '0'.
        foreach (string indexPath in Directory.GetFiles(client, "Sprite*.idx").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            string stem = Path.GetFileNameWithoutExtension(indexPath);
            // Besides Sprite itself, only 8-character stems with 0 or 1 then a digit in the last
            // two places pass. For example, Sprite07 and Sprite19 are kept, while Sprite20 and
            // Sprite7 are skipped.
            if (!stem.Equals("Sprite", StringComparison.OrdinalIgnoreCase) &&
                (stem.Length != 8 || stem[6] < '0' || stem[6] > '1' || !char.IsDigit(stem[7])))
                continue;

            var archive = new Archive { IndexPath = indexPath, PakPath = Path.ChangeExtension(indexPath, ".pak"), Original = File.ReadAllBytes(indexPath) };
            // Files shorter than 4 bytes get count -1 and are rejected. The long arithmetic keeps
            // a large count from overflowing the size check.
            int count = archive.Original.Length >= 4 ? BitConverter.ToInt32(archive.Original, 0) : -1;
            if (count < 0 || 4L + count * (long)RecordSize != archive.Original.Length)
                throw new InvalidDataException("不支援的資源索引 " + stem);
            archive.Length = new FileInfo(archive.PakPath).Length;
            for (int pos = 4; pos < archive.Original.Length; pos += RecordSize)
            {
                // The name is the 20-byte field cut at its first NUL.
                string name = Encoding.ASCII.GetString(archive.Original, pos + 4, 20).Split('\0')[0];
                if (!assets.ContainsKey(name)) continue;
                long offset = BitConverter.ToUInt32(archive.Original, pos);
                long byteLength = BitConverter.ToUInt32(archive.Original, pos + 24);
                // Offset and length are read unsigned, so only zero length or a span past the
                // pak's end can fail here.
                if (byteLength < 1 || offset + byteLength > archive.Length)
                    throw new InvalidDataException("資源位置無效 " + stem + " / " + name);
                // A name found in several records or archives adds one Entry for each record;
                // found only tracks that it occurred.
                archive.Entries.Add(new Entry { Position = pos, Name = name });
                found.Add(name);
            }
            // Without allowMissing, archives holding no payload names are dropped. With it, all
            // are kept so any of them can receive additions.
            if (allowMissing || archive.Entries.Count > 0) archives.Add(archive);
        }

        if (allowMissing)
        {
            foreach (string name in assets.Keys.Where(name => !found.Contains(name)))
            {
                // Bucket is the sum of character codes mod 16; for the name "ab", 97 + 98 = 195
                // and 195 % 16 = 3, giving Sprite03. If that archive is absent, plain Sprite is
                // used, and First throws if neither exists.
                int bucket = name.Sum(c => (int)c) % 16;
                string target = "Sprite" + bucket.ToString("00");
                Archive archive = archives.FirstOrDefault(item =>
                    string.Equals(Path.GetFileNameWithoutExtension(item.IndexPath), target, StringComparison.OrdinalIgnoreCase))
                    ?? archives.First(item => string.Equals(
                        Path.GetFileNameWithoutExtension(item.IndexPath), "Sprite", StringComparison.OrdinalIgnoreCase));
                archive.Additions.Add(name);
                found.Add(name);
            }

            // Archives that receive neither updates nor additions are dropped before locking.
            archives.RemoveAll(archive => archive.Entries.Count == 0 && archive.Additions.Count == 0);
        }

        // Every payload asset must be located, or placed, in some archive.
        if (!found.SetEquals(assets.Keys)) throw new InvalidDataException("客戶端缺少變身資源。請先完成 V18 資源更新。");
        // The backup folder is deleted in finally if nothing was backed up.
        string backup = Path.Combine(client, "atu-morph-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(backup);
        var changed = new List<Archive>();
        var pakStreams = new Dictionary<Archive, FileStream>();

        try
        {
            // Each pak is opened exclusively first. Its length and its index bytes are then
            // rechecked against the scan to detect changes made in between.
            foreach (Archive archive in archives)
            {
                var pakStream = new FileStream(archive.PakPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                pakStreams.Add(archive, pakStream);
                if (pakStream.Length != archive.Length || !File.ReadAllBytes(archive.IndexPath).SequenceEqual(archive.Original))
                    throw new IOException("安裝前資源庫已被修改 " + archive.IndexPath);
            }

            foreach (Archive archive in archives)
            {
                FileStream pak = pakStreams[archive];
                archive.Updated = (byte[])archive.Original.Clone();
                foreach (Entry entry in archive.Entries)
                {
                    byte[] bytes = assets[entry.Name];
                    // A record that already points at identical bytes is skipped, so a rerun on an
                    // updated client changes nothing.
                    if (Matches(pak, archive.Original, entry.Position, bytes)) continue;
                    BackUpArchive(archive, backup, changed);
                    // New bytes are always appended at the end; the old bytes stay in the pak
                    // unreferenced. The 32-bit record fields cap the end offset at 4 GB.
                    long offset = pak.Seek(0, SeekOrigin.End);
                    if (offset + bytes.Length > uint.MaxValue) throw new IOException("資源庫超過 4 GB 索引上限。");
                    pak.Write(bytes, 0, bytes.Length);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)offset), 0, archive.Updated, entry.Position, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)bytes.Length), 0, archive.Updated, entry.Position + 24, 4);
                }
                if (archive.Additions.Count > 0)
                {
                    BackUpArchive(archive, backup, changed);
                    AddMissingEntries(archive, pak, assets);
                }

                if (!archive.Changed) continue;
                // The pak is flushed to disk before its new index is written, so the index never
                // points at unflushed data.
                pak.Flush(true);
                archive.PendingPath = archive.IndexPath + ".morph-" + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(archive.PendingPath, archive.Updated);
            }

            // Index files are swapped only after every archive is prepared, in the order they were
            // first changed.
            foreach (Archive archive in changed) File.Replace(archive.PendingPath, archive.IndexPath, null, true);

            // Read-back covers every archive, changed or not. verified counts records, so it
            // exceeds the asset count when a name occurs more than once.
            int verified = 0;
            foreach (Archive archive in archives)
            {
                byte[] written = File.ReadAllBytes(archive.IndexPath);
                if (!written.SequenceEqual(archive.Updated)) throw new IOException("索引讀回核對失敗。");
                foreach (Entry entry in archive.Entries)
                {
                    if (!Matches(pakStreams[archive], written, entry.Position, assets[entry.Name]))
                        throw new IOException("資源讀回核對失敗 " + entry.Name);
                    verified++;
                }
            }

            return "已核對 " + assets.Count + " 個 SPR，讀回 " + verified + " 筆資源。" + Environment.NewLine +
                (changed.Count == 0 ? "客戶端已有完整更新。" : "備份位置 " + backup);
        }
        catch
        {
            // Rollback runs in reverse order of change. An index is rewritten only if it differs
            // from the original, and each pak is truncated to its recorded length, dropping the
            // appended bytes. The streams are still open here because finally runs after this
            // block.
            foreach (Archive archive in changed.AsEnumerable().Reverse())
            {
                if (!File.ReadAllBytes(archive.IndexPath).SequenceEqual(archive.Original))
                {
                    string restore = archive.IndexPath + ".morph-restore-" + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(restore, archive.Original);
                    File.Replace(restore, archive.IndexPath, null, true);
                }
                pakStreams[archive].SetLength(archive.Length);
                pakStreams[archive].Flush(true);
            }
            throw;
        }
        finally
        {
            // Closes the paks, removes leftover pending index files, and deletes the backup folder
            // only if it is empty.
            foreach (FileStream pak in pakStreams.Values) pak.Dispose();
            foreach (Archive archive in archives)
                if (archive.PendingPath != null && File.Exists(archive.PendingPath)) File.Delete(archive.PendingPath);
            if (Directory.Exists(backup) && !Directory.EnumerateFileSystemEntries(backup).Any())
                Directory.Delete(backup);
        }
    }

    /// <summary>
    /// Runs once per archive, guarded by Changed. It saves the original index bytes and appends the
    /// pak name and original length to archive-lengths.tsv, then enlists the archive for swap and
    /// rollback.
    /// </summary>
    static void BackUpArchive(Archive archive, string backup, List<Archive> changed)
    {
        if (archive.Changed) return;
        File.WriteAllBytes(Path.Combine(backup, Path.GetFileName(archive.IndexPath)), archive.Original);
        File.AppendAllText(
            Path.Combine(backup, "archive-lengths.tsv"),
            Path.GetFileName(archive.PakPath) + "\t" + archive.Length + Environment.NewLine);
        changed.Add(archive);
        archive.Changed = true;
    }

    /// <summary>
    /// Same name parsing as the index scan in Apply.
    /// </summary>
    static string RecordName(byte[] index, int pos)
    {
        return Encoding.ASCII.GetString(index, pos + 4, 20).Split('\0')[0];
    }

    /// <summary>
    /// Builds a larger index that inserts each addition before the first existing record whose name
    /// sorts after it, by ordinal order. Existing records are copied unchanged and in order.
    /// Entries is rebuilt because inserted records shift their positions.
    /// </summary>
    static void AddMissingEntries(Archive archive, FileStream pak, Dictionary<string, byte[]> assets)
    {
        // Checked arithmetic throws on overflow instead of allocating a wrapped size.
        byte[] updated = new byte[checked(archive.Updated.Length + RecordSize * archive.Additions.Count)];
        // The header is rewritten with the new record count.
        Buffer.BlockCopy(BitConverter.GetBytes((updated.Length - 4) / RecordSize), 0, updated, 0, 4);
        string[] additions = archive.Additions.OrderBy(name => name, StringComparer.Ordinal).ToArray();
        int sourceRecord = 4;
        int additionIndex = 0;
        archive.Entries.Clear();
        for (int targetRecord = 4; targetRecord < updated.Length; targetRecord += RecordSize)
        {
            string sourceName = sourceRecord < archive.Updated.Length ? RecordName(archive.Updated, sourceRecord) : null;
            // An addition is taken when no existing records remain or its name sorts first. With
            // existing [a, c] and addition [b], the result is a, b, c; on equal names the existing
            // record is copied first.
            if (additionIndex < additions.Length
                && (sourceName == null || string.CompareOrdinal(additions[additionIndex], sourceName) < 0))
            {
                string name = additions[additionIndex++];

                byte[] bytes = assets[name];
                long offset = pak.Seek(0, SeekOrigin.End);
                if (offset + bytes.Length > uint.MaxValue)
                    throw new IOException("資源庫超過 4 GB 索引上限。");
                pak.Write(bytes, 0, bytes.Length);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)offset), 0, updated, targetRecord, 4);
                // Only the name's own bytes are written; the rest of the 20-byte field stays zero
                // from allocation.
                Encoding.ASCII.GetBytes(name, 0, name.Length, updated, targetRecord + 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)bytes.Length), 0, updated, targetRecord + 24, 4);
                archive.Entries.Add(new Entry { Position = targetRecord, Name = name });
                continue;
            }

            Buffer.BlockCopy(archive.Updated, sourceRecord, updated, targetRecord, RecordSize);
            // Existing records naming payload assets are re-registered at their new position, so
            // read-back checks them.
            if (assets.ContainsKey(sourceName))
                archive.Entries.Add(new Entry { Position = targetRecord, Name = sourceName });
            sourceRecord += RecordSize;
        }
        archive.Updated = updated;
    }

    /// <summary>
    /// Returns false at once if the stored length differs. Otherwise it reads exactly that many
    /// bytes at the stored offset, looping because Read may return fewer. It throws
    /// EndOfStreamException if the pak ends early. Callers that append seek to the end afterward
    /// because this moves the stream position.
    /// </summary>
    static bool Matches(FileStream stream, byte[] index, int pos, byte[] expected)
    {
        if (BitConverter.ToUInt32(index, pos + 24) != expected.Length) return false;
        stream.Position = BitConverter.ToUInt32(index, pos);
        byte[] actual = new byte[expected.Length];
        int read = 0;
        while (read < actual.Length)
        {
            int chunk = stream.Read(actual, read, actual.Length - read);
            if (chunk == 0) throw new EndOfStreamException();
            read += chunk;
        }
        return actual.SequenceEqual(expected);
    }
}

static class GameClientProcess
{
    /// <summary>
    /// Limited query access is enough for QueryFullProcessImageName.
    /// </summary>
    const uint ProcessQueryLimitedInformation = 0x1000;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(Microsoft.Win32.SafeHandles.SafeProcessHandle process, int flags, System.Text.StringBuilder imagePath, ref int size);

    /// <summary>
    /// Throws IOException if any process whose name starts with the client prefix runs from exactly
    /// this folder, compared after normalization and ignoring case. Processes that exit mid-scan
    /// are skipped, and so are those whose image path cannot be read.
    /// </summary>
    internal static void RequireClosed(string clientDirectory)
    {
        string expected = NormalizeDirectory(clientDirectory);
        var processes = System.Diagnostics.Process.GetProcesses();
        try
        {
            foreach (System.Diagnostics.Process process in processes)
            {
                try
                {
                    if (!process.ProcessName.StartsWith("TW13081901", StringComparison.OrdinalIgnoreCase)) continue;
                    string path = ReadImagePath(process.Id);
                    if (path != null && string.Equals(NormalizeDirectory(Path.GetDirectoryName(path)), expected, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("這個遊戲資料夾的客戶端仍在執行，請關閉後再更新。");
                }
                catch (InvalidOperationException) { }
            }
        }
        finally
        {
            // Every Process object from GetProcesses is disposed, whether or not the check threw.
            foreach (System.Diagnostics.Process process in processes) process.Dispose();
        }
    }

    static string NormalizeDirectory(string directory)
    {
        // Trims trailing separators so a folder written with and without a final separator
        // compares equal.
        return Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    static string ReadImagePath(int processId)
    {
        using (var process = OpenProcess(ProcessQueryLimitedInformation, false, processId))
        {
            if (process.IsInvalid) return null;
            // Buffer of 32768 characters; size passes the capacity in and receives the written
            // length.
            var path = new System.Text.StringBuilder(32768);
            int size = path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString() : null;
        }
    }
}
