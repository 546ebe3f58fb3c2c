/*
 * Entry point of an updater that runs in the client folder. It may first run a separate legacy
 * updater, then install a payload of .spr files into the client's Sprite index/pak archive pairs.
 * Apply checks every payload file against a SHA-256 table and finds each file's records in the
 * indexes. It appends mismatched data to the .pak files and swaps in rewritten indexes, then reads
 * everything back to confirm it. On failure it restores the original indexes and truncates the
 * paks to their old lengths. Only after Apply succeeds does Main rename the payload folder to an
 * "installed" name and log the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class Install
{
    /// <summary>
    /// Expected SHA-256 per payload file, as uppercase hex with no dashes. The keys are also the
    /// sprite names searched for in the indexes, matched case-insensitively, and each key must be
    /// found in at least one index.
    /// </summary>
    private static readonly Dictionary<string, string> Digests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        { "25033-0.spr", "215C7582C8563A79CAF3B197D308EE397A5072060F914EFB37A82584A1801CE7" },
        { "25033-1.spr", "684A94349D71D5A57599091776FB32E951B22CECAB3D9B4589D1ABD4BC8CF03D" },
        { "25033-10.spr", "8470E34826052E278E4464B9AA9C2906BB66D664681C0E89E4CB695FC5051B7F" },
        { "25033-11.spr", "C856A09675F6F92C7A25EC67664A991BE1E8BF9BC3C003B810FCBBA511C1DFFE" },
        { "25033-12.spr", "2989E2B9C79DE29B2EB3A5FE96AAF898C037F8FA2077967D6ECE88FF93936654" },
        { "25033-13.spr", "3970E5E3BF3E87A9447ACB5267E9F491824415DAB43DF095421BE6F6345888E0" },
        { "25033-14.spr", "6709EE434A804D2C96CC6EE0A8CC0F15463DF7542D4BC77583590E8DDDC5AF35" },
        { "25033-15.spr", "9BD11DF9E1563A9ED664BCFE7C2544EDCFDE149D9B3237A6DB59867CD9CF1E9E" },
        { "25033-16.spr", "B42021E04F60271DD1D877CBD356B418353C02BA721CA899CC2D9268AB7F2598" },
        { "25033-17.spr", "D6A90428C002AEB5E5B7A32DFA9AD69ACA718AD9CEC5F6698CB436B77A5192E4" },
        { "25033-18.spr", "BAFED9215ABB1E026B87A034830FA5538E38D14F272E0323A9B89410897532D5" },
        { "25033-19.spr", "610517E84D11EF62561D5E827B820376A02992D646DED190AFA870B88A539143" },
        { "25033-2.spr", "4491010827D9BAC2C5C249F39F3594ED4CB84D5723E266C01C284DC5EA100928" },
        { "25033-20.spr", "BF7FCFAB8169A17A971B921EDA631EA38ADBD0D19000B4CB49A380B73C7E6CDC" },
        { "25033-21.spr", "9BB120EC1D7D6C6E05DC3DA88B05E6613B0AA2BFE0DD440C474672FBA2DE7377" },
        { "25033-22.spr", "230350DCC785AAE9EA0FE678581EFDCA8F5EC06F520BC8CDF9F406EC6EA34BD6" },
        { "25033-23.spr", "0075A13BE0E5AE48A9A048A8276708A7D0BA17063020185CF2A00A2E656B6F00" },
        { "25033-24.spr", "78963D8CFB587CE44D39E42464A6F061FF0F64F313BDD163A3E8EBE9BB3038C6" },
        { "25033-25.spr", "5C896470B8AC7CB4A892050FB6FADB6D7118C10A312316B1152D190E67A99504" },
        { "25033-26.spr", "E8D8930B24BFB8F9B733B74BF90A2D935FCEE4D161C2B122FD4D85529D478B11" },
        { "25033-27.spr", "C5970FD3BD6032C55C0FEDAEA192DB6680F90E09FA2349B08BEEB70B48750ECB" },
        { "25033-28.spr", "B91C37D0C0BD5C9E985AF79C0596E960FDEB01EC0B2E4D6F310852B0FF2D32AC" },
        { "25033-29.spr", "2B2264FEEB047796A41D6E61717376CB31BF36AA91E8EE45A003708B07C84D5F" },
        { "25033-3.spr", "B70B14715AB80B88C8F13F04B968E3D81B7B8CE1E569F8BCE8FC9A306782EA94" },
        { "25033-30.spr", "0E1FDE80C8719467A6BCAD2D0347F6F9AD7FA4F11B365E5BBBDC1B1BA1570B71" },
        { "25033-31.spr", "271DDF0F37954F4704B647D362CF82E40802E71506D698C6206A5040C122D861" },
        { "25033-32.spr", "B81224C0186F416E8FFD52AB3FDF8DC100767275D6EEFB9916768B6DE3344F88" },
        { "25033-33.spr", "44FD6EAEBEE13540245720901A32068170E5DFA28ADBFC71C491705C4E661F7F" },
        { "25033-34.spr", "ED804687157915A5C5BE3847F1DD55F4C87EBAF130077F1EE99BD68D3C6F2FF7" },
        { "25033-35.spr", "609580182A19621671FC6910D6E121BC36E0E50FE1311D0D123BA60E3DAEF16A" },
        { "25033-36.spr", "D08DD538E78F0AC323B47B29231C42679089E6A03410BD09A6D92A9297C3EC11" },
        { "25033-37.spr", "3D1863B526A1EFD5317402A7939CA1FF1BF608C69000E43F4DD53A569C596221" },
        { "25033-38.spr", "C13F7E7AA3E1BF1BEB286CD73C0DDC455BD20E856FC6D24069C6416FC29942CC" },
        { "25033-39.spr", "9620DCF54DAF831CD019B39B4179DF7C8657C966A2ED97047D70E0D39B6FDB69" },
        { "25033-4.spr", "3B6F622853BF426668D8E2B46F33E0DB5C9A6DD570EA14815620686808794603" },
        { "25033-40.spr", "0CF354A07A21FA461143E261F631D8793E39E0B0F490B414DCABDDB29BE4F3DF" },
        { "25033-41.spr", "FD4614B1E3278640AB213F3A32CD6DF562BD214E13DC28DCC617D88A9AB817DD" },
        { "25033-42.spr", "2FEAF7B8CCAC2F5C6517252E7E47F505EA5E5FA842C52EE04A4062F1F3C0BC9B" },
        { "25033-43.spr", "809B933C8BFC98B2D7D1B28EF38FE44F18A349A83EFB94A5A5CB8E2D3C45F80C" },
        { "25033-44.spr", "35D0076858668E4EEC8BD424537ED201E12774345C04510B9EFC8742AC90C7A5" },
        { "25033-45.spr", "F9CD7DD390665143A3ED5D8771624710B510A7AB9729DF55D3E468CE2712383F" },
        { "25033-46.spr", "E6A8CBE3934F28A426F8218DB73FD0F2392C14B0F96817E642194B844CB71B23" },
        { "25033-47.spr", "BB655FB52F7E0C87767B052C2D15F9FC4F9EC6B074CA05A1415C11DC5AF0ADDD" },
        { "25033-5.spr", "C06B7C94E7FB5798425A3A43710E0FEE4B6BCF2B13CEADCEE45AF53F6BC34EBF" },
        { "25033-6.spr", "267FFE5E9D4132E51BBCF4CD80DF42C2F43965A88DEAF100E95158268072188A" },
        { "25033-7.spr", "382E359B1DFEF25223A3DBB2E7C34E8A5D3278A98499DCF92E3DEC54C8EDF3DB" },
        { "25033-8.spr", "D775FAE2177E3AAC30F11FE6B36E801BB7D357E8F2389BB98BD3178ECF56AAB2" },
        { "25033-9.spr", "3952BAA81C43CF532ADF332DD3002D688167CF5C2983BC0992F3283296B9B146" },
        { "25035-0.spr", "1110586FA6D8DCA13D23568DB01B2F9FBB6397FFADAE312D7795BBEC76EFA8AB" },
        { "25035-1.spr", "79B6C998C6F54D88F8046F000C4A57CD37EE7C798810929B5DECEFD38E6FCA1F" },
        { "25035-10.spr", "7B33BDEB56F53D1C05A914753C0B8ED8DC8E8E28AA76C6ACA9861159370B224D" },
        { "25035-11.spr", "89D8D04F2478BD37C9B9AB6201103BC8C313287C3582CD52B639531F1F8775F1" },
        { "25035-12.spr", "6B422FDF7F6BF0C2194098C707A71427FFCD1C7E0B23B66654D678E723C2E98D" },
        { "25035-13.spr", "B371F06C02BDBA462B0A5F6A564C275A5990517853E741146368D710FF6DEFC7" },
        { "25035-14.spr", "93BC9E66B6F2C51AF5D23616C0A24C43F59F3129DC8319311344C31A27FD619D" },
        { "25035-15.spr", "57E050A9F0E203ED45DD6A821B4F2D4B1206B88322BAEA2452D0F0829E87FF82" },
        { "25035-16.spr", "275E064F21ABE4A98FE68F5B304562FD7E94EFE9424AEEC7E19BFF3871CF0D37" },
        { "25035-17.spr", "D2BD9F2AE79F458197312396F99FA6014D6ADAAECC34E6677F7F492BEF7AA6AD" },
        { "25035-18.spr", "C5D4DEFE6BA4538A8C743C5CC40E9459863A113BBC549B1F273FBB2921A5E146" },
        { "25035-19.spr", "162BF8434BD5C0E00655FF0D51C6F328E86D1C80C9BDE20FFB7AFC8EAFE0C600" },
        { "25035-2.spr", "29DB536CD97F86E59C8BE6206660192EFD1A7C33125CFEED80F727A9FC5A9D33" },
        { "25035-20.spr", "FD9441FAC24E8A025A46F0C8B1DF3F8F52D29FDC20EB8F538CEFDC1F05BD0EED" },
        { "25035-21.spr", "B49BF366742A91225CEB01B96411C1CDA7C1EAA76BFFD9ABA1488FA4509E3EA9" },
        { "25035-22.spr", "CB45E06F5344FECD0934FA48E00D3662D0F089EB4E62E196A2004B0CC4561684" },
        { "25035-23.spr", "CA549BC4DECFA40E8B0BED01C417EC95B7E1571E1D8DA5B7C7C2BED1993FACEE" },
        { "25035-24.spr", "44F39CE371D45C77D8DBD1A87B75A9C8164C59395EF6CF0CEADA1E0CA0B5639C" },
        { "25035-25.spr", "E4B8F5BE11CB4984DA32FD5ACF030611AC56C104FFBE5EAE1FACBA4669D9FC91" },
        { "25035-26.spr", "3690FE03AD06503F95B390B08C201ED249880DD318D2EA1FAEB389096D4FA9E5" },
        { "25035-27.spr", "3C19457D44D87BDEBBECDE64EFB7BF1C22FADD13D833996404FF189C062BF83E" },
        { "25035-28.spr", "714ACD12190F0CED9CC4010565489C94790AFD2C0149C95A12974678244550AA" },
        { "25035-29.spr", "8C84AFECA5DE9E7C2BF7FE5F1442CCFC1BC2A073D460508FFBC6D1B0C04F9855" },
        { "25035-3.spr", "AFC9F49113E32353ACB882322DF9883CEC5455E2C9A6B322866486616FAC6E90" },
        { "25035-30.spr", "C1B7A7279E68D5D4C73B799CA58A1C80969C138FF99A1CF72283086185AB2580" },
        { "25035-31.spr", "62BA93329DD20453BD86DF9A53882B47BD8B5EB52D9E6B371004DE71EFAA9303" },
        { "25035-32.spr", "3C258F124E10A0D1B877CB6551AB8A78A8E01F06BF80A540839C295C24B19E81" },
        { "25035-33.spr", "CB0B6CE2E37E0518D9EFB78325E900E46D729166C58DDBDEBD3596D095434492" },
        { "25035-34.spr", "7482E06A465C477E1CC01D8A33ADFC20CE722F10BF3D0072A933C2A44D2AE764" },
        { "25035-35.spr", "502FE522ED7B2589A022D9DD23FF9D4F05C64B05C288E067ECCBF95006305248" },
        { "25035-36.spr", "68BA7E69339380B3CCB26AC28867D90F701CDDACDD9058F3E65CF48A91B3BD60" },
        { "25035-37.spr", "990E78E57781EA1B9E29F81D18E1CB32FFC0807DE1D7E48ED976DCE002C12071" },
        { "25035-38.spr", "50215C0073B6B19106B8658263CEF6460B2F51E61709F857543AD7F8BE519CDC" },
        { "25035-39.spr", "383F47F2AA885A1190ACCE98EC9823543C883FC6DEB99ABEC0BDF5A0851DC080" },
        { "25035-4.spr", "1F84550DF61E710F4170C36290BA1996FE418FEA813418BA504ADB7E72A43C9E" },
        { "25035-40.spr", "E3588CFFD0A046C7D88F9961CBF8B00982FE19E47B36D96D9301A4E9F1045CDC" },
        { "25035-41.spr", "739393684CCFB9BF039D3088538AE385D5B5DECF52157FCCE3172A2CC1459506" },
        { "25035-42.spr", "C00A817167B0780C6AF189F83183F14235C687DBAF1141ABE9ABCD09AC7C578D" },
        { "25035-43.spr", "275C2FEB27ECC9874632AC80925DD5AFE22ED0228CE161BAA3B52DC4134C9233" },
        { "25035-44.spr", "4090775E3A6840644FF1474E695773DE550F3043685220E7A84840C57350DF75" },
        { "25035-45.spr", "74698838D49D399A69AD784776EB81847BAF2E7FEE87307351EC2FEEC07EEE85" },
        { "25035-46.spr", "F4243A6621F13F900DF009817D55CC4738F7A05592B42E7CF084B8A82450448B" },
        { "25035-47.spr", "09AC2381A1867FC6611B123DE6DECD2DF59794048CFC143AC245B05E1E87D3A5" },
        { "25035-5.spr", "6608BBD7938024D7B6C8D1FD901E0E623D13990F5C5279FF63B0DA0456F87941" },
        { "25035-6.spr", "928276343490B521F3E4FAC4FF208B3453083277582E3F5FBC67A645AA70273A" },
        { "25035-7.spr", "1FDD0ECF7336C181B1B6D2734B3550BDF4C6360AA7E77F7DBDFF8FC52E1F455B" },
        { "25035-8.spr", "E275F655DB81DEC5AFBF8B05F09A0ABB5D9745183FF9E9C3AA99049700F85519" },
        { "25035-9.spr", "0D86220BF70F017A0354F548F0EACB8637A4503241AC9B325E69F080D5468AF9" }
    };
    /// <summary>
    /// An index file is a 4-byte record count followed by 28-byte records. Each record holds a
    /// 4-byte pak offset at 0, a NUL-padded 20-byte ASCII name at 4, and a 4-byte size at 24.
    /// </summary>
    private const int RecordSize = 28;

    /// <summary>
    /// Returns 0 on success or when there is nothing to do, the legacy updater's exit code when
    /// that is nonzero, and 1 when any exception is caught.
    /// </summary>
    private static int Main(string[] args)
    {
        // The updater's own folder is treated as the client folder.
        string client = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            string payload = Path.Combine(client, "evbevel-morph-v19");
            string update = Path.Combine(client, "evbevel-update");
            bool hasPayload = Directory.Exists(payload);
            // An update folder counts only when it holds at least one entry.
            bool bundleHasUpdate = Directory.Exists(update) &&
                Directory.EnumerateFileSystemEntries(update).Any();
            // A folder matching this pattern is left by the Directory.Move below after an earlier
            // successful install.
            bool alreadyApplied = Directory.EnumerateDirectories(client,
                "evbevel-morph-installed-v19-*").Any();

            // The legacy updater runs when the bundle has update content, or when there is neither
            // a payload nor an earlier install. For example, with a payload, no earlier install
            // and an empty update folder, it is skipped and Apply runs. With no payload, an
            // earlier install and no update content, nothing runs and 0 is returned.
            if (bundleHasUpdate || (!hasPayload && !alreadyApplied))
            {
                int legacy = RunLegacy(client);
                if (legacy != 0)
                    return legacy;
            }
            if (!hasPayload)
                return 0;

            // Apply throws on any failure, which skips the rename, so the payload folder stays in
            // place and the next run tries again.
            string result = Apply(client, payload);
            string installed = Path.Combine(client,
                "evbevel-morph-installed-v19-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            // The rename happens only after Apply returns, so alreadyApplied becomes true only for
            // a completed install.
            Directory.Move(payload, installed);
            File.AppendAllText(Path.Combine(client, "evbevel-update-result.log"),
                "Morph v19: " + result + Environment.NewLine, Encoding.UTF8);
            return 0;
        }
        catch (Exception exception)
        {
            // A failure to write the error log is swallowed so that the exit code 1 is still
            // returned.
            try
            {
                File.AppendAllText(Path.Combine(client, "evbevel-update-error.log"),
                    "Morph v19: " + exception.Message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
            return 1;
        }
    }

    private sealed class Entry
    {
        /// <summary>
        /// Byte offset of the 28-byte record inside the index file's bytes.
        /// </summary>
        public int Position;
        public string Name;
    }

    /// <summary>
    /// State for one index/pak pair. Original keeps the index as first read, for backup and
    /// rollback. Updated is a copy that gets the rewritten records. Length is the pak length before
    /// install, which rollback truncates back to.
    /// </summary>
    private sealed class Archive
    {
        public string IndexPath, PakPath, PendingPath;
        public byte[] Original, Updated;
        public long Length;
        public bool Changed;
        public List<Entry> Entries = new List<Entry>();
    }

    /// <summary>
    /// Starts the legacy executable without a window and blocks until it exits. If the executable
    /// cannot be started, the exception reaches Main's catch and the run returns 1.
    /// </summary>
    private static int RunLegacy(string client)
    {
        ProcessStartInfo start = new ProcessStartInfo();
        start.FileName = Path.Combine(client, "eat-morph-legacy.exe");
        start.WorkingDirectory = client;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Returns a summary text for the log. Any failure throws, and after writing has begun the
    /// catch block undoes the index and pak changes first.
    /// </summary>
    private static string Apply(string client, string payload)
    {
        if (!File.Exists(Path.Combine(client, "Sprite.idx")) ||
            !File.Exists(Path.Combine(client, "Sprite.pak")))
            throw new IOException("找不到 Sprite.idx 或 Sprite.pak，請選擇正確的 3.81 客戶端資料夾。");
        // The running-client check comes before any payload read or archive write.
        GameClientProcess.RequireClosed(client);

        Dictionary<string, byte[]> resources = new Dictionary<string, byte[]>(
            StringComparer.OrdinalIgnoreCase);
        // Every payload file is read and hashed before any archive is touched. A missing file
        // throws, so a partial payload never gets as far as writing.
        foreach (KeyValuePair<string, string> item in Digests)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(payload, item.Key));
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter.ToString gives uppercase pairs joined by dashes, such as "AB-CD";
                // removing the dashes matches the table's format with an ordinal string compare.
                if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") != item.Value)
                    throw new InvalidDataException("更新包資源驗證失敗 " + item.Key);
            }
            resources.Add(item.Key, bytes);
        }

        List<Archive> found = new List<Archive>();
        HashSet<string> matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting by name makes the order of archive processing, backups and rollback the same on
        // every run.
        foreach (string index in Directory.GetFiles(client, "Sprite*.idx")
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            string name = Path.GetFileNameWithoutExtension(index);
            // Accepts "Sprite" itself, or 8-character names whose 7th character is 0 or 1 and
            // whose 8th is a digit. For example, Sprite07 and Sprite13 pass, while Sprite25 or
            // SpriteAB are skipped.
            if (!name.Equals("Sprite", StringComparison.OrdinalIgnoreCase) &&
                (name.Length != 8 || name[6] < '0' || name[6] > '1' || !char.IsDigit(name[7])))
                continue;
            Archive archive = new Archive();
            archive.IndexPath = index;
            archive.PakPath = Path.ChangeExtension(index, ".pak");
            archive.Original = File.ReadAllBytes(index);
            int count = archive.Original.Length >= 4 ?
                BitConverter.ToInt32(archive.Original, 0) : -1;
            // The size must be exactly the header plus count records. For example, count 3 needs 4
            // + 3 × 28 = 88 bytes. The long arithmetic keeps a large count from overflowing.
            if (count < 0 || 4L + count * (long)RecordSize != archive.Original.Length)
                throw new InvalidDataException("不支援的資源索引 " + name);
            // FileInfo.Length throws if the matching .pak file is missing.
            archive.Length = new FileInfo(archive.PakPath).Length;
            for (int position = 4; position < archive.Original.Length; position += RecordSize)
            {
                // The name field is cut at its first NUL.
                string sprite = Encoding.ASCII.GetString(archive.Original, position + 4, 20)
                    .Split('\0')[0];
                if (!resources.ContainsKey(sprite)) continue;
                long offset = BitConverter.ToUInt32(archive.Original, position);
                long size = BitConverter.ToUInt32(archive.Original, position + 24);
                // A zero size, or data running past the end of the pak, is rejected before
                // anything is written.
                if (size < 1 || offset + size > archive.Length)
                    throw new InvalidDataException("資源位置無效 " + name + " / " + sprite);
                // One sprite name may occur in several records or archives, and each occurrence
                // gets its own entry and is updated.
                archive.Entries.Add(new Entry { Position = position, Name = sprite });
                matched.Add(sprite);
            }
            if (archive.Entries.Count > 0) found.Add(archive);
        }
        // Every payload name must have been found in some index; otherwise the method stops before
        // creating backups or writing.
        if (!matched.SetEquals(resources.Keys))
            throw new InvalidDataException("客戶端缺少變身資源。請先完成 V18 資源更新。");

        // The backup folder is created up front and deleted in finally if it stays empty, which
        // happens when no archive needs changes.
        string backup = Path.Combine(client, "evbevel-morph-backup-" +
            DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(backup);
        List<Archive> changed = new List<Archive>();
        int verified = 0;
        Dictionary<Archive, FileStream> streams = new Dictionary<Archive, FileStream>();
        try
        {
            foreach (Archive archive in found)
            {
                // All paks are opened with FileShare.None before any write and stay locked until
                // finally.
                FileStream stream = new FileStream(archive.PakPath, FileMode.Open,
                    FileAccess.ReadWrite, FileShare.None);
                streams.Add(archive, stream);
                // Checks that neither the pak length nor the index bytes changed since the scan
                // above.
                if (stream.Length != archive.Length ||
                    !File.ReadAllBytes(archive.IndexPath).SequenceEqual(archive.Original))
                    throw new IOException("安裝前資源庫已被修改 " + archive.IndexPath);
            }

            foreach (Archive archive in found)
            {
                FileStream stream = streams[archive];
                // Records are rewritten in a clone, so Original stays intact for the backup and
                // for rollback.
                archive.Updated = (byte[])archive.Original.Clone();
                foreach (Entry entry in archive.Entries)
                {
                    byte[] expected = resources[entry.Name];
                    // Entries whose current size and bytes already equal the payload are left
                    // alone. An archive with no mismatches is never added to changed and gets no
                    // backup.
                    if (Matches(stream, archive.Original, entry.Position, expected)) continue;
                    // On the first mismatch in an archive, its original index and pak length are
                    // saved to the backup folder and the archive joins the rollback list.
                    if (!archive.Changed)
                    {
                        File.WriteAllBytes(Path.Combine(backup,
                            Path.GetFileName(archive.IndexPath)), archive.Original);
                        File.AppendAllText(Path.Combine(backup, "archive-lengths.tsv"),
                            Path.GetFileName(archive.PakPath) + "\t" + archive.Length +
                            Environment.NewLine);
                        changed.Add(archive);
                        archive.Changed = true;
                    }
                    // New data is always appended at the end of the pak. The old bytes stay in
                    // place but are no longer referenced once the index is swapped.
                    long offset = stream.Seek(0, SeekOrigin.End);
                    // Offsets are stored as uint, so the appended data must end at or below
                    // 4,294,967,295. For example, a pak of 4,294,000,000 bytes plus a
                    // 1,000,000-byte resource is refused.
                    if (offset + expected.Length > uint.MaxValue)
                        throw new IOException("資源庫超過 4 GB 索引上限。");
                    stream.Write(expected, 0, expected.Length);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)offset), 0, archive.Updated,
                        entry.Position, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)expected.Length), 0, archive.Updated,
                        entry.Position + 24, 4);
                }
                if (archive.Changed)
                {
                    // The appended data is flushed to disk before the index that points to it is
                    // written.
                    stream.Flush(true);
                    // The pending index sits next to the real one, which File.Replace needs
                    // because it works within one volume.
                    archive.PendingPath = archive.IndexPath + ".morph-" + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(archive.PendingPath, archive.Updated);
                }
            }

            // Indexes are swapped only after every pak has been written and flushed. No replaced
            // copy is kept, since the backup folder already holds the original.
            foreach (Archive archive in changed)
                File.Replace(archive.PendingPath, archive.IndexPath, null, true);
            // Read-back covers unchanged archives too; for them, Updated equals Original.
            foreach (Archive archive in found)
            {
                byte[] index = File.ReadAllBytes(archive.IndexPath);
                if (!index.SequenceEqual(archive.Updated))
                    throw new IOException("索引讀回核對失敗。");
                foreach (Entry entry in archive.Entries)
                {
                    // Each entry is checked through the index just read from disk, using the
                    // still-open pak stream.
                    if (!Matches(streams[archive], index, entry.Position, resources[entry.Name]))
                        throw new IOException("資源讀回核對失敗 " + entry.Name);
                    // This counts entries, not names, so it can exceed the number of payload files
                    // when a name appears more than once.
                    verified++;
                }
            }
        }
        catch
        {
            // Only archives that reached the changed list are undone, in reverse order. An index
            // is rewritten through a temporary file only if it differs from Original.
            foreach (Archive archive in changed.AsEnumerable().Reverse())
            {
                if (!File.ReadAllBytes(archive.IndexPath).SequenceEqual(archive.Original))
                {
                    string rollback = archive.IndexPath + ".morph-restore-" + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(rollback, archive.Original);
                    File.Replace(rollback, archive.IndexPath, null, true);
                }
                // Truncating to the recorded pre-install length removes every appended byte. The
                // streams are still open here because finally runs after this block.
                streams[archive].SetLength(archive.Length);
                streams[archive].Flush(true);
            }
            // The exception is rethrown so that Main logs it and returns 1.
            throw;
        }
        finally
        {
            foreach (FileStream stream in streams.Values) stream.Dispose();
            // After a successful File.Replace the pending file no longer exists, so this only
            // removes files left by a failed run.
            foreach (Archive archive in found)
                if (archive.PendingPath != null && File.Exists(archive.PendingPath))
                    File.Delete(archive.PendingPath);
            if (Directory.Exists(backup) && !Directory.EnumerateFileSystemEntries(backup).Any())
                Directory.Delete(backup);
        }
        // The summary shows the number of payload files and the number of entries read back, then
        // either the backup path or a note that nothing needed changing.
        return "已核對 " + resources.Count + " 個 SPR，讀回 " + verified + " 筆資源。" +
            Environment.NewLine + (changed.Count == 0 ?
            "客戶端已有完整更新。" : "備份位置 " + backup);
    }

    /// <summary>
    /// Returns false at once when the record's size field differs from the expected length.
    /// Otherwise it reads exactly that many bytes from the record's offset and compares them.
    /// </summary>
    private static bool Matches(FileStream stream, byte[] index, int pos, byte[] expected)
    {
        if (BitConverter.ToUInt32(index, pos + 24) != expected.Length) return false;
        stream.Position = BitConverter.ToUInt32(index, pos);
        byte[] current = new byte[expected.Length];
        // A loop is needed because Read can return fewer bytes than asked for. Hitting end of file
        // first throws, and inside Apply that aborts the install.
        for (int read = 0; read < current.Length;)
        {
            int size = stream.Read(current, read, current.Length - read);
            if (size == 0) throw new EndOfStreamException();
            read += size;
        }
        return current.SequenceEqual(expected);
    }
}
