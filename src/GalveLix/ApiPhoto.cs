using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalveLix;

/// <summary>
/// Patient and staff photo cache. One GET per patient per session, bitmaps shared by every caller.
/// </summary>
public static class ApiPhoto
{
	private static readonly object _lock = new();
	private static readonly Dictionary<long, ImageSource?> _mem = new();
	private static readonly Dictionary<long, Task<ImageSource?>> _inflight = new();
	private static readonly SemaphoreSlim _gate = new(5);   // never hammer the webadmin with 50 at once
	private static readonly Dictionary<long, int> _forgot = new();   // Forget count per patient: a load started before it is stale

	public static bool TryCached(long uid, out ImageSource? img)
	{
		lock (_lock) return _mem.TryGetValue(uid, out img);
	}

	/// After a capture/remove, so the next open goes to the server instead of showing the old face.
	public static void Forget(long uid)
	{
		lock (_lock) { _mem.Remove(uid); _inflight.Remove(uid); _forgot[uid] = _forgot.GetValueOrDefault(uid) + 1; }
	}

	/// <summary>Shared dedupe — concurrent requests for the same patient share one GET.</summary>
	public static Task<ImageSource?> GetAsync(long uid)
	{
		lock (_lock)
		{
			// A cached null means no photo or a failed load. It is served without a new request
			// until Forget.
			if (_mem.TryGetValue(uid, out var c)) return Task.FromResult(c);
			if (_inflight.TryGetValue(uid, out var t)) return t;
			t = LoadAsync(uid);
			_inflight[uid] = t;
			return t;
		}
	}

	public static Task<ImageSource?> GetStaffAsync(long uid)
	{
		lock (_lock)
		{
			// Staff tasks stay cached for the session, a null result included, and Forget does not
			// touch them.
			if (_staff.TryGetValue(uid, out var t)) return t;
			t = LoadStaffAsync(uid);
			_staff[uid] = t;
			return t;
		}
	}
	private static readonly Dictionary<long, Task<ImageSource?>> _staff = new();

	private static async Task<ImageSource?> LoadStaffAsync(long uid)
	{
		// This is the same five-slot gate the patient loads use.
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			var bytes = await ApiClient.BookingStaffPhoto(uid).ConfigureAwait(false);
			return bytes is { Length: > 100 } ? Decode(bytes) : null;
		}
		catch { return null; }
		finally { _gate.Release(); }
	}

	private static async Task<ImageSource?> LoadAsync(long uid)
	{
		ImageSource? result = null;   // null means "none / failed" — the negative result is cached too
		// Read before waiting on the gate, so a Forget that lands while this load is queued or
		// downloading moves the count on and the result is dropped.
		int forgot; lock (_lock) forgot = _forgot.GetValueOrDefault(uid);
		await _gate.WaitAsync().ConfigureAwait(false);
		try
		{
			var bytes = await ApiClient.PatientPhoto(uid).ConfigureAwait(false);
			if (bytes is { Length: > 100 })   // tiny or nothing back → no photo
				result = Decode(bytes);
		}
		catch { result = null; }
		finally { _gate.Release(); }

		// A stale result is neither cached nor removed from _inflight, because Forget already
		// cleared that entry and a newer load may now own the slot.
		lock (_lock) if (forgot == _forgot.GetValueOrDefault(uid)) { _mem[uid] = result; _inflight.Remove(uid); }
		return result;
	}

	/// Frozen so it can be used from any thread. DecodePixelWidth keeps a full-res capture from
	/// costing 50MB in a list.
	private static ImageSource Decode(byte[] bytes)
	{
		var bmp = new BitmapImage();
		bmp.BeginInit();
		// OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed after
		// this method returns.
		bmp.CacheOption = BitmapCacheOption.OnLoad;
		bmp.DecodePixelWidth = 128;
		bmp.StreamSource = new MemoryStream(bytes);
		bmp.EndInit();
		bmp.Freeze();
		return bmp;
	}
}
