using System;
using System.IO;
using System.Linq;
using System.Threading;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Finding what a killed recording left behind. A media file a crashed
/// pipeline never finalised is unusable in practice.
///
/// While a recording owns a media file it leaves a zero-byte flag
/// alongside it, and every closing path deletes it. A sweep then re-muxes
/// the files whose flags are left over.
/// </summary>
public sealed class RecordingRecovery{
	public const string FlagExtension = ".recording";

	readonly IRemuxer _remuxer;
	readonly ILog     _log;
	/// <summary>
	/// Static, so sweeps are exclusive across every instance, not just this one.
	/// </summary>
	static readonly object SweepGate = new();

	public RecordingRecovery(IRemuxer remuxer, ILog? log = null){
		_remuxer = remuxer;
		_log     = log ?? NullLog.Instance;
	}

	/// <summary>
	/// The flag is the media file's full name with <c>.recording</c>
	/// appended, so the media file's own name is left untouched.
	/// </summary>
	public static string FlagPath(string mediaPath) => mediaPath + FlagExtension;

	/// <summary>
	/// Arm before the real work starts — the flag must already exist the
	/// instant a crash could land, so there is no window in which a
	/// half-written file has no marker to find it by.
	/// </summary>
	public static void Arm(string mediaPath){
		// If this fails no flag exists, and a crash will leave that file unrecovered.
		try{ File.WriteAllText(FlagPath(mediaPath), ""); }
		catch(IOException){ }
	}

	/// <summary>Called from every closing path of a recording, not only on
	/// success. Closing paths disarm their own file rather than sweeping the
	/// folder, so another writer's still-live file is never re-muxed out
	/// from under it.</summary>
	public static void Disarm(string mediaPath){
		// Deleting a flag that is not there does not throw, so disarming twice is harmless.
		try{ File.Delete(FlagPath(mediaPath)); }
		catch(IOException){ }
	}

	public sealed record Result(int Recovered, int Discarded, int Failed);

	/// <summary>
	/// Re-mux every flagged file in a folder, recursively.
	///
	/// <para>Only one sweep runs at a time; a sweep that finds another one
	/// already running returns an empty result at once.</para>
	/// </summary>
	public Result Sweep(string directory){
		// TryEnter never blocks. A missing folder and a busy sweep both return zero counts.
		if(!Directory.Exists(directory) || !Monitor.TryEnter(SweepGate))
			return new Result(0, 0, 0);
		try{
			int recovered = 0, discarded = 0, failed = 0;
			// Hidden dotfiles are skipped.
			var flagged = Directory.EnumerateFiles(directory, "*" + FlagExtension,
			                                       SearchOption.AllDirectories)
			                       .Where(p => !Path.GetFileName(p).StartsWith('.'))
			                       .ToList();
			foreach(var flag in flagged){
				// Removing the flag suffix gives back the media path. For example,
				// "a.mkv.recording" becomes "a.mkv".
				var mediaPath = flag[..^FlagExtension.Length];
				switch(RecoverOne(mediaPath)){
					case 1:  recovered++;  break;
					case 0:  discarded++;  break;
					default: failed++;     break;
				}
			}
			return new Result(recovered, discarded, failed);
		}finally{ Monitor.Exit(SweepGate); }
	}

	/// <summary>One flag, one file. Returns 1 when the file was repaired,
	/// 0 when there was nothing to recover (the file is missing, empty or
	/// audio-only), -1 when remuxing failed (the file is left exactly as
	/// found). The flag is removed in every case but an I/O failure.</summary>
	public int RecoverOne(string mediaPath){
		var flag = FlagPath(mediaPath);
		try{
			// A missing or empty media file counts as discarded and its flag is removed.
			if(!File.Exists(mediaPath) || new FileInfo(mediaPath).Length == 0){
				File.Delete(flag);
				return 0;       // nothing written
			}

			// Audio-only recordings (WAV / M4A / CAF) are not remuxed.
			var extLower = Path.GetExtension(mediaPath).ToLowerInvariant();
			if(extLower == ".wav" || extLower == ".m4a" || extLower == ".caf"){
				File.Delete(flag);
				return 0;                          // nothing to repair
			}

			// The output keeps the media extension. For example, "a.mkv" becomes
			// "a.mkv.recovered.mkv", which the "*.recording" sweep pattern does not match.
			var temp = mediaPath + ".recovered" + extLower;
			// The original is replaced only when the remux reports success and produced a
			// non-empty file.
			if(_remuxer.Remux(mediaPath, temp) && File.Exists(temp) && new FileInfo(temp).Length > 0){
				File.Move(temp, mediaPath, overwrite: true);
				File.Delete(flag);
				_log.Info("Recording", $"Recovered {Path.GetFileName(mediaPath)}");
				return 1;
			}
			try{ File.Delete(temp); }catch(IOException){ }
			_log.Warn("Recording", $"Could not re-mux {Path.GetFileName(mediaPath)}; kept as written");
			File.Delete(flag);          // don't retry it on every sweep
			return -1;
		}catch(IOException e){
			_log.Error("Recording", $"Recovery failed for {Path.GetFileName(mediaPath)}", e);
			return -1;
		}
	}
}
