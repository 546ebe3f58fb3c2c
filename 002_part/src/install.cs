/*
 * Patches sprite records in a game client's Sprite*.idx/.pak archive pairs with a fixed set of
 * replacement files, after first running up to two importer programs. Main runs the importers,
 * then calls Apply only when the payload folder exists, and renames that folder so a later run
 * skips it. Apply checks every payload file against its SHA-256 digest and confirms that no
 * matching client process is still running. It then appends new data to the pak files, swaps in
 * rewritten index files and reads everything back. On any failure it restores the saved indexes
 * and truncates each pak to its earlier length.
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

internal static class Install {
	/// <summary>
	/// Each index record is 28 bytes: a uint32 data offset at +0, a zero-padded 20-byte ASCII name
	/// at +4 and a uint32 data length at +24.
	/// </summary>
	private const int RecordSize = 28;

	/// <summary>
	/// Expected uppercase hex SHA-256 per payload file. The keys also decide which index records
	/// are patched, and every key must be found in at least one archive.
	/// </summary>
	private static readonly Dictionary<string, string> Digests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
		{ "25033-0.spr", "47C2A7578CC5979739D91E4FD5F32C5C5C82D00C72B7E500D09BF48996810C97" },
		{ "25033-1.spr", "0E6C469C38C6BC104AD60C0147B9E1BB8F277DD781F4154D7C9F20C24B25D7F0" },
		{ "25033-16.spr", "3A004D918EED8FB5FB3CCDC8EEF57A1EA24E43B6263A84642D5AC0428BE5D02C" },
		{ "25033-17.spr", "6A32886D39AB17438DB26A261596E204379F72A9833DF6DE9E5782556EB6C523" },
		{ "25033-18.spr", "AB00241C942086606D5267076DC065DE15A07B4614C78B9512293EB6B047ED8E" },
		{ "25033-19.spr", "63B3B0DB23DB58F6F39405B7488091F8B4DB148CD2287092009BA3CAEA522930" },
		{ "25033-2.spr", "B584D0D6C36A92E5DD0167A20B543C3A46271874618C423EE9ECC3BB54EED8A4" },
		{ "25033-20.spr", "5BA35D4FA8454145BC7F62720A828B0D3FE5DE9FAB521C0FD71BF2612DA1E0FD" },
		{ "25033-21.spr", "AEDD272F81E093F525D76568E919F12B7CAADB79BF22FE81C737605CAD214C6A" },
		{ "25033-22.spr", "1E7C4E2A8D134435EC9658E0F57DD23A65FB79F72BBA182437E41D3D7B4FA16D" },
		{ "25033-23.spr", "10334DAD7CCA3682469A250544641872ACBDE94082006DEE7BBAAFE473FC7BB7" },
		{ "25033-3.spr", "A0DF9136C127E1A733A25CC4B40C9A88FFAB04F51DECA75E98E6EDB4719CC921" },
		{ "25033-4.spr", "93AE5AC0E1FB62098B7FD9909106F18BB19EE1E9F131922CE1BA9FE61FE7E576" },
		{ "25033-5.spr", "F21A298F674F5150553CF78A3CE5D1BC7CCBF9611A5A461A2DB8C133A2A494D4" },
		{ "25033-6.spr", "C8D426558E336873A5178691F5B9A2C17A60AEA62CF08307E4A975CAF470D172" },
		{ "25033-7.spr", "A815516188811FBC8D6B54084722C8E260805A96A7E904287A06496EF8D4FAE4" },
		{ "25035-0.spr", "2EC9E28179402DE818E75106D07248E25F35EF0A13F17B76F40647F407926898" },
		{ "25035-1.spr", "4BECFA97D834D462B013D979CCDD77E6D72BBC44B773DE279DC4FE7CF86F17E4" },
		{ "25035-16.spr", "D3EE913C4B346D7C0A4522DC6FF73091A6C585315B4CAEE78A4EA92833326CFB" },
		{ "25035-17.spr", "081AF5AB2C472236514C7D1E4AC5D9E322664A0EA27D235A75AD19FCA5858039" },
		{ "25035-18.spr", "838E500682E2437375935EF0835EA507298160D968A6299DF2DE592BA22478C8" },
		{ "25035-19.spr", "621667F62216F6CE049D7C8E741BDBB76473315BE4FE2B3A8AF7D0A75BCAE7B2" },
		{ "25035-2.spr", "5756DDB4E181394946A37A5CCB8338157291D5D3FCBDE8D4A195DAFD1A5B223B" },
		{ "25035-20.spr", "77E2198570CD4CD7265EF85BB1573CC098E5EC3BF93F1D24ED665F1A8572D52C" },
		{ "25035-21.spr", "78505B5F9023619C8E6DE4FE02DD9E489A54C8C1667CD1F2135A03687EBE4C9E" },
		{ "25035-22.spr", "4E964FFE5043DF4769CB084B5D42E713D05BDC311F732DCFD93613CCCD6D884A" },
		{ "25035-23.spr", "3B874B763ACBA5032245F5C378EC7D482E160560EF686DB2EF5942E4846C80B0" },
		{ "25035-3.spr", "C20FF3CA77B4FAC19167DF5F1AAFB88198E9070C32EB8A874EC4F39DB730A3B8" },
		{ "25035-4.spr", "EABF82A50787E3FA7E15BE3CE5427AD9B827EC5210752FAA88A39B02D4603ECA" },
		{ "25035-5.spr", "5C423F34EF787D14FCFD93C9B2EF6A4764A0654005428A0F6C353B421659FBE4" },
		{ "25035-6.spr", "49838049A9F9F91D18206066B86B4B938FE2D19BA333947CBB0825A67B5C0F6D" },
		{ "25035-7.spr", "5093A4A43BEF2A1C756D1B77369E62B2682AA2002DC12A928A43D8B3E60392FA" }
	};

	private static int Main(string[] args) {
		var client = AppDomain.CurrentDomain.BaseDirectory;
		try {
			var payload = Path.Combine(client, "atu-morph-v23");
			var legacy = Path.Combine(client, "atu-morph-v19");
			var resources = Path.Combine(client, "atu-update");
			// The first importer runs only when the update folder exists and is not empty. Any
			// nonzero exit code is returned as this program's own, and the remaining steps are
			// skipped.
			if (Directory.Exists(resources) && Directory.EnumerateFileSystemEntries(resources).Any()) {
				var result = RunImporter(client, "eat-v22-original.exe");
				if (result != 0) {
					return result;
				}
			}
			if (Directory.Exists(legacy)) {
				var result = RunImporter(client, "eat-v19-original.exe");
				if (result != 0) {
					return result;
				}
			}
			if (!Directory.Exists(payload)) {
				return 0;
			}
			var message = Apply(client, payload);
			// Renaming the applied payload with a millisecond timestamp means the payload check
			// above returns 0 on the next run.
			var destination = Path.Combine(client, "atu-morph-installed-v23-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
			Directory.Move(payload, destination);
			File.AppendAllText(Path.Combine(client, "atu-update-result.log"), "Morph v23: " + message + Environment.NewLine, Encoding.UTF8);
			return 0;
		}
		catch (Exception error) {
			// Failure to write the error log is swallowed so that the exit code 1 still reaches
			// the caller.
			try {
				File.AppendAllText(Path.Combine(client, "atu-update-error.log"), "Morph v23: " + error.Message + Environment.NewLine, Encoding.UTF8);
			}
			catch {
			}
			return 1;
		}
	}

	private static int RunImporter(string client, string executable) {
		var startInfo = new ProcessStartInfo {
			FileName = Path.Combine(client, executable),
			WorkingDirectory = client,
			UseShellExecute = false,
			CreateNoWindow = true
		};
		// Blocks until the importer exits, with no timeout.
		using (var process = Process.Start(startInfo)) {
			process.WaitForExit();
			return process.ExitCode;
		}
	}

	private static string Apply(string client, string payload) {
		if (!File.Exists(Path.Combine(client, "Sprite.idx")) || !File.Exists(Path.Combine(client, "Sprite.pak"))) {
			throw new IOException("找不到 Sprite.idx 或 Sprite.pak，請選擇正確的 3.81 客戶端資料夾。");
		}
		// Throws when a matching client process is running from this folder, before any archive is
		// read or opened for writing.
		GameClientProcess.RequireClosed(client);
		var resources = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		// Every payload file is hashed before anything is touched, so one bad or missing file
		// stops the whole install. The comparison is case-sensitive and depends on BitConverter
		// producing uppercase hex.
		foreach (var expected in Digests) {
			var data = File.ReadAllBytes(Path.Combine(payload, expected.Key));
			using (var sha256 = SHA256.Create()) {
				var hash = BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", "");
				if (hash != expected.Value) {
					throw new InvalidDataException("更新包資源驗證失敗 " + expected.Key);
				}
			}
			resources.Add(expected.Key, data);
		}

		var archives = new List<Archive>();
		var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var indexPath in Directory.GetFiles(client, "Sprite*.idx").OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
			var name = Path.GetFileNameWithoutExtension(indexPath);
			// Only "Sprite" or an eight-character name whose last two characters are 0 or 1 and
			// then a digit is kept. For example "Sprite07" and "Sprite19" pass, while "Sprite25"
			// and "Sprite1" are skipped.
			if (!name.Equals("Sprite", StringComparison.OrdinalIgnoreCase) &&
				(name.Length != 8 || name[6] < '0' || name[6] > '1' || !char.IsDigit(name[7]))) {
				continue;
			}
			var archive = new Archive {
				IndexPath = indexPath,
				PakPath = Path.ChangeExtension(indexPath, ".pak"),
				Original = File.ReadAllBytes(indexPath)
			};
			var count = archive.Original.Length >= 4 ? BitConverter.ToInt32(archive.Original, 0) : -1;
			// The header count must account for the whole file exactly. For example, a count of 3
			// requires 4 + 3 × 28 = 88 bytes.
			if (count < 0 || 4L + count * (long)RecordSize != archive.Original.Length) {
				throw new InvalidDataException("不支援的資源索引 " + name);
			}
			archive.Length = new FileInfo(archive.PakPath).Length;
			for (var position = 4; position < archive.Original.Length; position += RecordSize) {
				var spriteName = Encoding.ASCII.GetString(archive.Original, position + 4, 20).Split('\0')[0];
				if (!resources.ContainsKey(spriteName)) {
					continue;
				}
				long offset = BitConverter.ToUInt32(archive.Original, position);
				long length = BitConverter.ToUInt32(archive.Original, position + 24);
				// Existing records must point inside the pak as measured now. The same length
				// later serves as the unchanged check and as the rollback truncation point.
				if (length < 1 || offset + length > archive.Length) {
					throw new InvalidDataException("資源位置無效 " + name + " / " + spriteName);
				}
				archive.Entries.Add(new Entry { Position = position, Name = spriteName });
				found.Add(spriteName);
			}
			if (archive.Entries.Count > 0) {
				archives.Add(archive);
			}
		}
		// A sprite found in several archives is patched in each one, but every payload name must
		// appear at least once.
		if (!found.SetEquals(resources.Keys)) {
			throw new InvalidDataException("客戶端缺少變身資源。請先完成 V18 資源更新。");
		}

		var backup = Path.Combine(client, "atu-morph-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
		Directory.CreateDirectory(backup);
		var changed = new List<Archive>();
		var verified = 0;
		var streams = new Dictionary<Archive, FileStream>();
		try {
			foreach (var archive in archives) {
				// FileShare.None locks each pak for the whole install. The second comparison
				// catches changes made by another writer between the scan and this point.
				var stream = new FileStream(archive.PakPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
				streams.Add(archive, stream);
				if (stream.Length != archive.Length || !File.ReadAllBytes(archive.IndexPath).SequenceEqual(archive.Original)) {
					throw new IOException("安裝前資源庫已被修改 " + archive.IndexPath);
				}
			}
			foreach (var archive in archives) {
				var stream = streams[archive];
				archive.Updated = (byte[])archive.Original.Clone();
				foreach (var entry in archive.Entries) {
					var replacement = resources[entry.Name];
					// A record whose current bytes already equal the replacement is left alone,
					// which makes a repeated run a no-op.
					if (Matches(stream, archive.Original, entry.Position, replacement)) {
						continue;
					}
					// On the first real change to an archive, its original index and pak length
					// are saved to the backup folder before anything is written.
					if (!archive.Changed) {
						File.WriteAllBytes(Path.Combine(backup, Path.GetFileName(archive.IndexPath)), archive.Original);
						File.AppendAllText(Path.Combine(backup, "archive-lengths.tsv"), Path.GetFileName(archive.PakPath) + "\t" + archive.Length + Environment.NewLine);
						changed.Add(archive);
						archive.Changed = true;
					}
					// Replacement data is always appended, and old data is never overwritten.
					// Truncating to the earlier length therefore undoes every pak write.
					var offset = stream.Seek(0, SeekOrigin.End);
					// Offsets are stored as uint32, so data that would end past 4 GB cannot be
					// indexed.
					if (offset + replacement.Length > uint.MaxValue) {
						throw new IOException("資源庫超過 4 GB 索引上限。");
					}
					stream.Write(replacement, 0, replacement.Length);
					Buffer.BlockCopy(BitConverter.GetBytes((uint)offset), 0, archive.Updated, entry.Position, 4);
					Buffer.BlockCopy(BitConverter.GetBytes((uint)replacement.Length), 0, archive.Updated, entry.Position + 24, 4);
				}
				if (archive.Changed) {
					// The pak data is flushed to disk before the new index that points at it is
					// written.
					stream.Flush(true);
					archive.PendingPath = archive.IndexPath + ".morph-" + Guid.NewGuid().ToString("N");
					File.WriteAllBytes(archive.PendingPath, archive.Updated);
				}
			}
			foreach (var archive in changed) {
				// Indexes are swapped only after every pak has been written, so a failure earlier
				// in the loop leaves all live indexes untouched.
				File.Replace(archive.PendingPath, archive.IndexPath, null, true);
			}
			// Each index, changed or not, must equal its Updated copy, and each patched record
			// must read back the exact payload bytes.
			foreach (var archive in archives) {
				var index = File.ReadAllBytes(archive.IndexPath);
				if (!index.SequenceEqual(archive.Updated)) {
					throw new IOException("索引讀回核對失敗。");
				}
				foreach (var entry in archive.Entries) {
					if (!Matches(streams[archive], index, entry.Position, resources[entry.Name])) {
						throw new IOException("資源讀回核對失敗 " + entry.Name);
					}
					verified++;
				}
			}
		}
		catch {
			// Rollback visits changed archives in reverse order. It rewrites an index through a
			// temporary file and Replace only when the index differs from the original, then cuts
			// the pak back to its scanned length.
			foreach (var archive in changed.AsEnumerable().Reverse()) {
				if (!File.ReadAllBytes(archive.IndexPath).SequenceEqual(archive.Original)) {
					var restore = archive.IndexPath + ".morph-restore-" + Guid.NewGuid().ToString("N");
					File.WriteAllBytes(restore, archive.Original);
					File.Replace(restore, archive.IndexPath, null, true);
				}
				streams[archive].SetLength(archive.Length);
				streams[archive].Flush(true);
			}
			throw;
		}
		finally {
			foreach (var stream in streams.Values) {
				stream.Dispose();
			}
			foreach (var archive in archives) {
				// After a successful Replace the pending file no longer exists. Anything left here
				// comes from a failed or skipped swap.
				if (archive.PendingPath != null && File.Exists(archive.PendingPath)) {
					File.Delete(archive.PendingPath);
				}
			}
			// When nothing was changed, the backup folder is empty and is removed.
			if (Directory.Exists(backup) && !Directory.EnumerateFileSystemEntries(backup).Any()) {
				Directory.Delete(backup);
			}
		}
		// Reports the number of checked payload files and read-back records, and gives the backup
		// path only when some archive was changed.
		return "已核對 " + resources.Count + " 個 SPR，讀回 " + verified + " 筆資源。" + Environment.NewLine +
			(changed.Count == 0 ? "客戶端已有完整更新。" : "備份位置 " + backup);
	}

	private static bool Matches(FileStream stream, byte[] index, int pos, byte[] expected) {
		// Comparing lengths first skips the read when the sizes differ.
		if (BitConverter.ToUInt32(index, pos + 24) != expected.Length) {
			return false;
		}
		stream.Position = BitConverter.ToUInt32(index, pos);
		var current = new byte[expected.Length];
		var total = 0;
		while (total < current.Length) {
			var read = stream.Read(current, total, current.Length - total);
			// Read may return fewer bytes than requested, so the loop continues until the buffer
			// is full. A zero return means the pak ends before the recorded range.
			if (read == 0) {
				throw new EndOfStreamException();
			}
			total += read;
		}
		return current.SequenceEqual(expected);
	}

	private sealed class Entry {
		/// <summary>
		/// Byte offset of the record within the index file, not within the pak.
		/// </summary>
		public int Position;
		public string Name;
	}

	private sealed class Archive {
		public string IndexPath;
		public string PakPath;
		/// <summary>
		/// Temporary path for the rewritten index. It stays null for archives that need no change.
		/// </summary>
		public string PendingPath;
		public byte[] Original;
		/// <summary>
		/// Clone of Original with the patched offsets and lengths. It is also set for unchanged
		/// archives so that the read-back check can compare against it.
		/// </summary>
		public byte[] Updated;
		/// <summary>
		/// Pak length when the archive was scanned.
		/// </summary>
		public long Length;
		public bool Changed;
		public List<Entry> Entries = new List<Entry>();
	}

}

internal static class GameClientProcess {
	private const uint ProcessQueryLimitedInformation = 0x1000;

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern SafeProcessHandle OpenProcess(
		uint desiredAccess,
		bool inheritHandle,
		int processId
	);

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool QueryFullProcessImageName(
		SafeProcessHandle process,
		int flags,
		StringBuilder imagePath,
		ref int size
	);

	internal static void RequireClosed(string clientDirectory) {
		var expected = NormalizeDirectory(clientDirectory);
		// Every Process object obtained here is disposed in the finally block, including when a
		// match throws.
		var processes = Process.GetProcesses();
		try {
			foreach (var process in processes) {
				try {
					// A process is compared by its image folder only if its name starts with this
					// prefix. A matching name running from another folder does not block the
					// install.
					if (!process.ProcessName.StartsWith("TW13081901", StringComparison.OrdinalIgnoreCase)) {
						continue;
					}
					var imagePath = ReadImagePath(process.Id);
					if (imagePath != null && string.Equals(
						NormalizeDirectory(Path.GetDirectoryName(imagePath)),
						expected,
						StringComparison.OrdinalIgnoreCase
					)) {
						throw new IOException("這個遊戲資料夾的客戶端仍在執行，請關閉後再更新。");
					}
				}
				catch (InvalidOperationException) {
					// The process exited between enumeration and inspection.
				}
			}
		}
		finally {
			foreach (var process in processes) {
				process.Dispose();
			}
		}
	}

	private static string NormalizeDirectory(string directory) {
		return Path.GetFullPath(directory).TrimEnd(
			Path.DirectorySeparatorChar,
			Path.AltDirectorySeparatorChar
		);
	}

	private static string ReadImagePath(int processId) {
		using (var process = OpenProcess(ProcessQueryLimitedInformation, false, processId)) {
			// A process that cannot be opened, for example because access is denied, returns null
			// and is treated as not matching.
			if (process.IsInvalid) {
				return null;
			}
			// The 32768-character buffer covers long paths. The size is passed in and returned as
			// a character count.
			var imagePath = new StringBuilder(32768);
			var size = imagePath.Capacity;
			return QueryFullProcessImageName(process, 0, imagePath, ref size)
				? imagePath.ToString()
				: null;
		}
	}
}
