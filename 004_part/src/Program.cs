/*
 * Installs a set of replacement sprite files into the client's paired index and pak archives, then
 * moves the payload folder aside so the same payload is not applied again. Main may first run an
 * importer executable, and any non-zero exit code from it stops the install before Apply runs.
 * Apply checks every payload file against a fixed SHA-256 digest and finds every index record
 * naming those files. It appends new data to each pak, writes the updated indexes to temporary
 * files and swaps them in only after all paks are flushed. It then reads everything back, and on
 * any failure it restores the original indexes and pak lengths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

internal static class Install
{
    /// <summary>
    /// Each index record is 28 bytes: a uint32 pak offset at 0, a 20-byte NUL-padded ASCII name at
    /// 4 and a uint32 length at 24, after a 4-byte record count at the start of the file.
    /// </summary>
    private const int RecordSize = 28;

    /// <summary>
    /// Payload file name to expected SHA-256 in uppercase hex without dashes, matching the form
    /// built in Apply. The key set also fixes which names must be found in the client indexes.
    /// </summary>
    private static readonly Dictionary<string, string> Digests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "25033-0.spr", "7BC168C36DA846BD8A580AEB865ADF407EFDE8B476F0A8959E47BD067F609407" },
        { "25033-1.spr", "A3CB4CBFA3E0D1512AE139BE03FC28B0CD4A699371EA6D9BBB20D2FDFCE4678E" },
        { "25033-16.spr", "7E959616282DD29B11333064A87A6B21809FFD2C83A5FCA89F26CFCA5E2BEB52" },
        { "25033-17.spr", "952404068C3F8FF0B31AFF4F51E7B0BDB7C3DD0B7269A8BE7033DF691D77717B" },
        { "25033-18.spr", "35CE3BE7C130B5CCCD1FFBF196E7C2D006EF20572337441784F58948F25820B0" },
        { "25033-19.spr", "35315A22EE1448764219498972255204867BBFB4865A17F54C5B737D3BA7451D" },
        { "25033-2.spr", "129609E5ED64DC92ABFD922E6B33A127E6555536CBD48C045362FE5D0813CFFF" },
        { "25033-20.spr", "BF7FCFAB8169A17A971B921EDA631EA38ADBD0D19000B4CB49A380B73C7E6CDC" },
        { "25033-21.spr", "9BB120EC1D7D6C6E05DC3DA88B05E6613B0AA2BFE0DD440C474672FBA2DE7377" },
        { "25033-22.spr", "230350DCC785AAE9EA0FE678581EFDCA8F5EC06F520BC8CDF9F406EC6EA34BD6" },
        { "25033-23.spr", "311F1DD8169326EE46C1EC227E3BC23A357CFE9B0197F187DFF5FFB1CBEDA401" },
        { "25033-3.spr", "1DD2E15C7DBB0086516CEBCEC2EFFD8E68CCD87DC6543050CED0AC13A2374540" },
        { "25033-4.spr", "B878FCC09CF12DB1AAE6E681476B18585685426EE3E17AAD56495622579F3257" },
        { "25033-5.spr", "20C21E5EDE829EA9B5D5AF29CED42C36D3D1883683F2F39BA8B9BFEC15B12E9F" },
        { "25033-6.spr", "4B3882C8ADF6C94ACA8925AB7DF580860C135DBFD0058BDBFABA8097337D53D0" },
        { "25033-7.spr", "B8F5B258F68C59DE9DE01773D85C809BCAF50D028F80FC1249521424355082A8" },
        { "25035-0.spr", "A7F81E445AF089DDE957D32FBBF5B83BA33377875042DA995DB56CF8D0FC6DB8" },
        { "25035-1.spr", "61FFF69A1CC4494B54467F3B41A520B1C39ED0D0488E84275BC7D63F16349490" },
        { "25035-16.spr", "275E064F21ABE4A98FE68F5B304562FD7E94EFE9424AEEC7E19BFF3871CF0D37" },
        { "25035-17.spr", "D2BD9F2AE79F458197312396F99FA6014D6ADAAECC34E6677F7F492BEF7AA6AD" },
        { "25035-18.spr", "C5D4DEFE6BA4538A8C743C5CC40E9459863A113BBC549B1F273FBB2921A5E146" },
        { "25035-19.spr", "162BF8434BD5C0E00655FF0D51C6F328E86D1C80C9BDE20FFB7AFC8EAFE0C600" },
        { "25035-2.spr", "6A86AF200C6638D5F901B6C64609746B12F49D47FD7DFC0DD239E446CDCB4E79" },
        { "25035-20.spr", "FD9441FAC24E8A025A46F0C8B1DF3F8F52D29FDC20EB8F538CEFDC1F05BD0EED" },
        { "25035-21.spr", "B49BF366742A91225CEB01B96411C1CDA7C1EAA76BFFD9ABA1488FA4509E3EA9" },
        { "25035-22.spr", "CB45E06F5344FECD0934FA48E00D3662D0F089EB4E62E196A2004B0CC4561684" },
        { "25035-23.spr", "CA549BC4DECFA40E8B0BED01C417EC95B7E1571E1D8DA5B7C7C2BED1993FACEE" },
        { "25035-3.spr", "78367209AFA5371521294070672F8DEAEDC0274B1F82A37215DCA22F329A5C68" },
        { "25035-4.spr", "3983D9E75ADEC81EE8416CD820A851CE5E54C4667A12C19C967388F98F7655F1" },
        { "25035-5.spr", "22AA787C9944B9CCD6FEEA4C9A1DC08D2429D53F5C12EC722746C2B4ADC1E2D3" },
        { "25035-6.spr", "66D3B2A0E13B75CE7A04D8C227334DBDCE0100590CD75E99A10A0D544154A2B4" },
        { "25035-7.spr", "A775EB4975EA4BE8CEB147AE388EC0EA44328C3153D7808657AA8EE3E278639C" }
    };

    private static int Main(string[] args)
    {
        // The base directory is the client folder, so the tool must run from inside it.
        string client = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            string payload = Path.Combine(client, "atu-morph-v24");
            string drops = Path.Combine(client, "atu-update");
            // The importer runs when an older morph folder exists or the drop folder has any
            // entry. An empty drop folder alone does not trigger it.
            if (Directory.Exists(Path.Combine(client, "atu-morph-v23")) || Directory.Exists(Path.Combine(client, "atu-morph-v19")) ||
                (Directory.Exists(drops) && Directory.EnumerateFileSystemEntries(drops).Any()))
            {
                int importerResult = RunImporter(client, "eat-v23-original.exe");
                if (importerResult != 0) return importerResult;
            }
            // With no payload folder there is nothing to install, and the run counts as a success.
            if (!Directory.Exists(payload)) return 0;
            string result = Apply(client, payload);
            // The payload folder is renamed with a millisecond timestamp after a successful Apply,
            // so a later run finds no payload and exits with 0.
            string retired = Path.Combine(client, "atu-morph-installed-v24-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.Move(payload, retired);
            File.AppendAllText(Path.Combine(client, "atu-update-result.log"), "Morph v24: " + result + Environment.NewLine, Encoding.UTF8);
            return 0;
        }
        catch (Exception ex)
        {
            // The inner catch keeps a failure to write the error log from escaping Main, so the
            // exit code stays 1.
            try { File.AppendAllText(Path.Combine(client, "atu-update-error.log"), "Morph v24: " + ex.Message + Environment.NewLine, Encoding.UTF8); } catch { }
            return 1;
        }
    }

    /// <summary>
    /// Runs the executable from the client folder with no window and blocks until it exits,
    /// returning its exit code.
    /// </summary>
    private static int RunImporter(string client, string executable)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = Path.Combine(client, executable);
        startInfo.WorkingDirectory = client;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        using (Process process = Process.Start(startInfo))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Returns a summary for the result log and throws on any check failure. Every index and pak it
    /// changed is restored before the exception leaves.
    /// </summary>
    private static string Apply(string client, string payload)
    {
        if (!File.Exists(Path.Combine(client, "Sprite.idx")) || !File.Exists(Path.Combine(client, "Sprite.pak")))
            throw new IOException("找不到 Sprite.idx 或 Sprite.pak，請選擇正確的 3.81 客戶端資料夾。");

        // Checked before any archive is opened for writing, so a running client from this folder
        // stops the install with nothing changed.
        GameClientProcess.RequireClosed(client);

        Dictionary<string, byte[]> input = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> pair in Digests)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(payload, pair.Key));
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter.ToString gives uppercase pairs joined by dashes, and removing the
                // dashes yields the same form as the table values. The comparison is ordinal, so
                // table entries must stay uppercase.
                if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") != pair.Value)
                    throw new InvalidDataException("更新包資源驗證失敗 " + pair.Key);
            }
            input.Add(pair.Key, bytes);
        }

        var archives = new List<Archive>();
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting makes the archive order, and so the order of pak appends and index swaps, the
        // same on every run.
        foreach (string indexPath in Directory.GetFiles(client, "Sprite*.idx").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            string baseName = Path.GetFileNameWithoutExtension(indexPath);
            // Accepts "Sprite" itself, or an eight-character name whose seventh character is 0 or
            // 1 and whose eighth is a digit. For example, Sprite05 and Sprite17 pass but Sprite25
            // is skipped. The glob already ensures the Sprite prefix.
            if (!baseName.Equals("Sprite", StringComparison.OrdinalIgnoreCase) &&
                !(baseName.Length == 8 && baseName[6] >= '0' && baseName[6] <= '1' && char.IsDigit(baseName[7])))
                continue;
            Archive archive = new Archive { IndexPath = indexPath, PakPath = Path.ChangeExtension(indexPath, ".pak"), Original = File.ReadAllBytes(indexPath) };
            int count = archive.Original.Length >= 4 ? BitConverter.ToInt32(archive.Original, 0) : -1;
            // The file length must equal 4 plus count times 28. For example, a count of 3 needs
            // exactly 88 bytes, and a file shorter than 4 bytes gives -1 and is rejected.
            if (count < 0 || 4L + count * (long)RecordSize != archive.Original.Length)
                throw new InvalidDataException("不支援的資源索引 " + baseName);
            archive.Length = new FileInfo(archive.PakPath).Length;
            for (int position = 4; position < archive.Original.Length; position += RecordSize)
            {
                // Text after the first NUL is dropped, so a 20-byte field padded with zeros gives
                // the bare file name.
                string name = Encoding.ASCII.GetString(archive.Original, position + 4, 20).Split('\0')[0];
                if (!input.ContainsKey(name)) continue;
                long offset = BitConverter.ToUInt32(archive.Original, position);
                long length = BitConverter.ToUInt32(archive.Original, position + 24);
                // Each matching record must point to a non-empty range that lies fully inside the
                // pak's current length.
                if (length <= 0 || offset + length > archive.Length)
                    throw new InvalidDataException("資源位置無效 " + baseName + " / " + name);
                // The same name may appear in several records or archives, and every occurrence is
                // rewritten and verified.
                archive.Entries.Add(new Entry { Position = position, Name = name });
                found.Add(name);
            }
            // Archives with no matching record are never opened for writing or backed up.
            if (archive.Entries.Count > 0) archives.Add(archive);
        }
        // Every payload name must be present in at least one index. A client that lacks any of
        // them is rejected before any file is touched.
        if (!found.SetEquals(input.Keys)) throw new InvalidDataException("客戶端缺少變身資源。請先完成 V18 資源更新。");

        string backup = Path.Combine(client, "atu-morph-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(backup);
        var changed = new List<Archive>();
        int verified = 0;
        var streams = new Dictionary<Archive, FileStream>();
        try
        {
            foreach (Archive archive in archives)
            {
                // FileShare.None holds each pak exclusively from this check until the finally
                // block. The reread index and pak length catch any change made since the scan.
                FileStream stream = new FileStream(archive.PakPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                streams.Add(archive, stream);
                if (stream.Length != archive.Length || !File.ReadAllBytes(archive.IndexPath).SequenceEqual(archive.Original))
                    throw new IOException("安裝前資源庫已被修改 " + archive.IndexPath);
            }

            foreach (Archive archive in archives)
            {
                FileStream stream = streams[archive];
                archive.Updated = (byte[])archive.Original.Clone();
                foreach (Entry entry in archive.Entries)
                {
                    byte[] bytes = input[entry.Name];
                    // Records already pointing to identical bytes are left alone, so a rerun on an
                    // updated client writes nothing.
                    if (Matches(stream, archive.Original, entry.Position, bytes)) continue;
                    if (!archive.Changed)
                    {
                        // The original index and the pak's starting length are saved once per
                        // archive, before its first append. The starting length is the point the
                        // catch block truncates back to.
                        File.WriteAllBytes(Path.Combine(backup, Path.GetFileName(archive.IndexPath)), archive.Original);
                        File.AppendAllText(Path.Combine(backup, "archive-lengths.tsv"), Path.GetFileName(archive.PakPath) + "\t" + archive.Length + Environment.NewLine);
                        changed.Add(archive);
                        archive.Changed = true;
                    }
                    // New data always goes at the end of the pak. The old bytes stay in place and
                    // are simply no longer referenced by the updated record.
                    long newOffset = stream.Seek(0, SeekOrigin.End);
                    // Offsets are stored as uint32, so data must end at or below uint.MaxValue to
                    // stay addressable.
                    if (newOffset + bytes.Length > uint.MaxValue)
                        throw new IOException("資源庫超過 4 GB 索引上限。");
                    stream.Write(bytes, 0, bytes.Length);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)newOffset), 0, archive.Updated, entry.Position, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)bytes.Length), 0, archive.Updated, entry.Position + 24, 4);
                }
                if (archive.Changed)
                {
                    // The pak is flushed to disk before its new index exists, so no swapped-in
                    // index can point at data that was never written.
                    stream.Flush(true);
                    archive.PendingPath = archive.IndexPath + ".morph-" + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(archive.PendingPath, archive.Updated);
                }
            }

            // Indexes are swapped in only after every changed pak has been extended and flushed.
            // File.Replace uses no backup file here, because the backup folder already holds the
            // originals.
            foreach (Archive archive in changed)
                File.Replace(archive.PendingPath, archive.IndexPath, null, true);

            foreach (Archive archive in archives)
            {
                // Read-back runs over every archive, including unchanged ones, so verified counts
                // every matched record.
                byte[] now = File.ReadAllBytes(archive.IndexPath);
                if (!now.SequenceEqual(archive.Updated)) throw new IOException("索引讀回核對失敗。");
                foreach (Entry entry in archive.Entries)
                {
                    if (!Matches(streams[archive], now, entry.Position, input[entry.Name]))
                        throw new IOException("資源讀回核對失敗 " + entry.Name);
                    verified++;
                }
            }
        }
        catch
        {
            // Restore already-replaced indexes from memory, so an early write failure cannot strand a player.
            foreach (Archive archive in changed.AsEnumerable().Reverse())
            {
                // Any changed index that no longer matches its original bytes is rewritten through
                // a temporary file and File.Replace.
                if (!File.ReadAllBytes(archive.IndexPath).SequenceEqual(archive.Original))
                {
                    string temp = archive.IndexPath + ".morph-restore-" + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(temp, archive.Original);
                    File.Replace(temp, archive.IndexPath, null, true);
                }
                // Truncating to the recorded length removes everything this run appended.
                streams[archive].SetLength(archive.Length);
                streams[archive].Flush(true);
            }
            throw;
        }
        finally
        {
            foreach (FileStream stream in streams.Values) stream.Dispose();
            foreach (Archive archive in archives)
                if (archive.PendingPath != null && File.Exists(archive.PendingPath)) File.Delete(archive.PendingPath);
            // The backup folder is kept only if some archive was backed up.
            if (Directory.Exists(backup) && !Directory.EnumerateFileSystemEntries(backup).Any()) Directory.Delete(backup);
        }
        return "已核對 " + input.Count + " 個 SPR，讀回 " + verified + " 筆資源。" + Environment.NewLine +
            (changed.Count == 0 ? "客戶端已有完整更新。" : "備份位置 " + backup);
    }

    /// <summary>
    /// Compares the record's stored length first and reads nothing on a mismatch. Otherwise it
    /// seeks to the stored offset and reads until the buffer is full, throwing if the pak ends
    /// early.
    /// </summary>
    private static bool Matches(FileStream stream, byte[] index, int pos, byte[] expected)
    {
        if (BitConverter.ToUInt32(index, pos + 24) != expected.Length) return false;
        stream.Position = BitConverter.ToUInt32(index, pos);
        byte[] actual = new byte[expected.Length];
        int offset = 0;
        while (offset < actual.Length)
        {
            int read = stream.Read(actual, offset, actual.Length - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
        return actual.SequenceEqual(expected);
    }

    /// <summary>
    /// Position is the byte offset of a record within the index file, so it points at that record's
    /// offset field.
    /// </summary>
    private sealed class Entry { public int Position; public string Name; }
    private sealed class Archive
    {
        /// <summary>
        /// PendingPath stays null unless the archive was changed.
        /// </summary>
        public string IndexPath, PakPath, PendingPath;
        /// <summary>
        /// Original is the index as first read, and Updated is a copy with rewritten offset and
        /// length fields.
        /// </summary>
        public byte[] Original, Updated;
        /// <summary>
        /// The pak length seen during the scan, used for range checks, the pre-write check and the
        /// rollback truncation.
        /// </summary>
        public long Length;
        public bool Changed;
        public List<Entry> Entries = new List<Entry>();
    }
}

// Refuse to modify archives while the client from this folder is still running.
internal static class GameClientProcess
{
    private const uint ProcessQueryLimitedInformation = 0x1000;

    internal static void RequireClosed(string clientDirectory)
    {
        // Trailing separators are removed, so paths with and without a final slash compare equal.
        string clientPath = NormalizeDirectory(clientDirectory);
        Process[] processes = Process.GetProcesses();
        try
        {
            foreach (Process process in processes)
            {
                string imagePath;
                try
                {
                    // Only processes whose name starts with the given prefix are inspected.
                    // Reading ProcessName or the image path can fail once the process has exited.
                    if (!process.ProcessName.StartsWith("TW13081901", StringComparison.OrdinalIgnoreCase)) continue;
                    imagePath = ReadImagePath(process.Id);
                }
                catch (InvalidOperationException)
                {
                    continue; // Exited between enumeration and inspection.
                }
                // A null path means the process could not be opened or queried, and that process
                // is skipped.
                if (imagePath == null) continue;
                if (string.Equals(NormalizeDirectory(Path.GetDirectoryName(imagePath)), clientPath, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("這個遊戲資料夾的客戶端仍在執行，請關閉後再更新。");
            }
        }
        finally
        {
            foreach (Process process in processes) process.Dispose();
        }
    }

    private static string NormalizeDirectory(string directory)
    {
        // Path.GetFullPath also resolves relative segments, so two different spellings of the same
        // folder match.
        return Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static string ReadImagePath(int processId)
    {
        using (SafeProcessHandle process = OpenProcess(ProcessQueryLimitedInformation, false, processId))
        {
            if (process.IsInvalid) return null;
            // The buffer holds 32768 characters. size carries that capacity in and the written
            // length out.
            StringBuilder path = new StringBuilder(32768);
            int size = path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString() : null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, int flags, StringBuilder imagePath, ref int size);
}
