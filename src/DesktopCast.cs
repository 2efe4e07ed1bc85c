/*
 * Exposes the desktop as a Google Cast receiver by handing managed callbacks to a native library
 * and advertising the resulting port over DNS-SD. The native side forwards each JSON control
 * message to Command, which parses it and routes it through Dispatch under a per-connection lock,
 * then copies the JSON reply back into the native buffer. Media loads and mirroring offers open
 * incoming casts on the node, and mirrored frames arrive through Received. A shared revision
 * counter rises on each state-changing command and is reported to the native side through the
 * Revision callback.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalriRel.Windows;

/// <summary>
/// Each native connection id maps to one Client; every read or write of a Client's fields happens
/// inside lock(c).
/// </summary>
internal sealed class DesktopCast : IAsyncDisposable
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nuint Control(ulong id, nint message, nuint length, nint reply, nuint capacity);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate ulong Revision();
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void Frame(ulong id, nint data, nuint length, uint time, int key, int channels);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void End(ulong id);
	[StructLayout(LayoutKind.Sequential)]
	private struct Callbacks { public nint Control, Revision, Frame, End; }
	[DllImport("muplex_airplay", CallingConvention = CallingConvention.Cdecl)]
	private static extern nint muplex_cast_start(ref Callbacks callbacks, out ushort port);
	[DllImport("muplex_airplay", CallingConvention = CallingConvention.Cdecl)]
	private static extern void muplex_cast_stop(nint handle);
	private const string MediaApp = "CC1AD845";
	private const string MirrorApp = "0F5096E8";
	private const string Receiver = "urn:x-cast:com.google.cast.receiver";
	private const string Media = "urn:x-cast:com.google.cast.media";
	private const string Mirror = "urn:x-cast:com.google.cast.webrtc";
	public string State { get; private set; }
	private TalriRelNode node;
	private string installId;
	/// <summary>
	/// Concurrent because Command, Received and DisposeAsync may reach it from different threads.
	/// </summary>
	private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, Client> clients = new();
	/// <summary>
	/// Holds the marshalled delegates so the garbage collector cannot reclaim them while native
	/// code still holds their function pointers.
	/// </summary>
	private readonly List<Delegate> functions = [];
	private LocalServiceRegistration? record;
	private nint handle;
	private long revision;
	private sealed class Client(ulong id)
	{
		public string App = "", Transport = "", Session = "";
		public int Generation, MediaId;
		public JsonNode? Item;
		public Incoming? Cast;
		public DesktopAirPlay.Peer? Mirror;
		public CastMirrorAudio? Audio;
		public bool Header, RemoteMuted;
		public double Level = 1;
		/// <summary>
		/// Each launch bumps Generation, so ids stay distinct across relaunches; client 7 launching
		/// twice gets session-7-1 and then session-7-2.
		/// </summary>
		public void Launch(string app) { App = app; Session = $"session-{id}-{++Generation}"; Transport = $"transport-{id}-{Generation}"; }
	}

	public DesktopCast(TalriRelNode node, string installId)
	{
		this.node = node;
		this.installId = installId;
		State = "AWAITING_DEVICE_CERTIFICATE";
	}

	/// <summary>
	/// State stays at its initial value if the native start returns a zero handle; any exception
	/// puts its message into State and stops a handle that was already opened.
	/// </summary>
	public void Start()
	{
		try
		{
			Control control = Command;
			Revision revisionCallback = () => (ulong)Interlocked.Read(in revision);
			Frame frame = Received;
			End end = _ => { };
			functions.AddRange([control, revisionCallback, frame, end]);
			var callbacks = new Callbacks
			{
				Control = Marshal.GetFunctionPointerForDelegate(control),
				Revision = Marshal.GetFunctionPointerForDelegate(revisionCallback),
				Frame = Marshal.GetFunctionPointerForDelegate(frame),
				End = Marshal.GetFunctionPointerForDelegate(end)
			};
			// The callbacks struct only carries pointers; the delegates behind them stay alive
			// through the functions list.
			handle = muplex_cast_start(ref callbacks, out ushort port);
			if (handle == 0) return;
			// Builds a DNS-SD TXT record in which each "key=value" entry is written as one length
			// byte followed by its UTF-8 bytes.
			List<byte> txt = [];
			foreach (string item in new[] {
				"id=" + Guid.Parse(installId).ToString("N"),
				"fn=" + node.Name, "md=Muplex", "ca=5", "st=0", "ve=05" })
			{
				byte[] value = Encoding.UTF8.GetBytes(item);
				txt.Add((byte)value.Length);
				txt.AddRange(value);
			}
			record = new LocalServiceRegistration(node.Name, "_googlecast._tcp", port, [.. txt]);
			State = "LISTENING";
		}
		catch (Exception e)
		{
			State = e.GetBaseException().Message;
			if (handle != 0) { muplex_cast_stop(handle); handle = 0; }
		}
	}

	/// <summary>
	/// Returns an empty string when the node, the key or its value is missing, so callers compare
	/// against "" rather than null.
	/// </summary>
	private static string Str(JsonNode? n, string key) => n?[key]?.GetValue<string>() ?? "";
	private static JsonObject Reply(string type, JsonNode? request)
	{
		var r = new JsonObject { ["type"] = type };
		// The requestId is deep-cloned because a JsonNode can only have one parent, and the
		// original still belongs to the request body.
		if (request != null) r["requestId"] = request.DeepClone();
		return r;
	}
	/// <summary>
	/// Clears the client's fields before calling CloseIncoming, so nothing observed during that
	/// call still points at the closing cast.
	/// </summary>
	private void Close(Client c)
	{
		Incoming? old = c.Cast;
		c.Cast = null; c.Mirror?.Dispose(); c.Mirror = null;
		c.Audio?.Dispose(); c.Audio = null; c.Header = false; c.Item = null;
		if (old != null) node.CloseIncoming(old);
	}

	/// <summary>
	/// Returns the reply length in bytes, or 0 meaning no reply. That 0 covers a non-object
	/// message, a missing body, a null Dispatch result, a reply larger than capacity, and any
	/// exception.
	/// </summary>
	private nuint Command(ulong id, nint ptr, nuint count, nint output, nuint capacity)
	{
		try
		{
			byte[] bytes = new byte[checked((int)count)];
			Marshal.Copy(ptr, bytes, 0, bytes.Length);
			if (JsonNode.Parse(bytes) is not JsonObject message || message["body"] is not JsonObject body) return 0;
			Client c = clients.GetOrAdd(id, n => new Client(n));
			JsonObject? result;
			lock (c) result = Dispatch(c, id, Str(message, "ns"), Str(message, "dst"), body);
			if (result == null) return 0;
			bytes = Encoding.UTF8.GetBytes(result.ToJsonString());
			// A reply that does not fit is dropped entirely rather than truncated into invalid
			// JSON.
			if ((nuint)bytes.Length > capacity) return 0;
			Marshal.Copy(bytes, 0, output, bytes.Length);
			return (nuint)bytes.Length;
		}
		catch (Exception e) { Trace.TraceWarning("Cast control: {0}", e.Message); return 0; }
	}

	/// <summary>
	/// Routes by namespace: "local" carries OFFER and CLOSED from the native side, the receiver
	/// namespace handles app control, and the media namespace handles playback for the launched
	/// media app only.
	/// </summary>
	private JsonObject? Dispatch(Client c, ulong id, string ns, string dst, JsonObject body)
	{
		string type = Str(body, "type"); JsonNode? req = body["requestId"];
		JsonObject fail(string kind, string reason)
		{
			var r = Reply(kind, req); r["reason"] = reason; return r;
		}
		if (ns == "local")
		{
			// CLOSED drops the client from the map and returns null, so no reply is written.
			if (type == "CLOSED") { clients.TryRemove(id, out _); Close(c); return null; }
			// An OFFER is accepted only on the current transport of a client running MirrorApp.
			if (type != "OFFER" || c.App != MirrorApp || dst != c.Transport)
				return new JsonObject { ["ok"] = false };
			// A repeated OFFER while a cast is already open only replies ok and does not open a
			// second one.
			if (c.Cast == null)
			{
				var peer = new DesktopAirPlay.Peer(id);
				Incoming? cast = node.OpenExternal("Google Cast", IPAddress.None, "live", null, peer.Display, true);
				if (cast == null) { peer.Dispose(); return new JsonObject { ["ok"] = false }; }
				c.Mirror = peer; c.Cast = cast;
				c.Audio = new CastMirrorAudio(() => peer.Display.AudioReady());
				peer.Display.FirstFrame = () => node.PresentExternal(cast);
				peer.Display.MuteChanged = muted =>
					c.Audio?.Volume(muted, c.RemoteMuted ? 0 : c.Level);
				// The identity check makes a late Stop from a replaced mirror session leave the
				// newer session untouched.
				peer.Display.Stop = () =>
				{
					lock(c)
					if (ReferenceEquals(c.Cast, cast)) { c.Cast = null; c.Mirror = null; peer.Dispose(); c.Audio?.Dispose(); c.Audio = null; c.Header = false; }
				};
			}
			return new JsonObject { ["ok"] = true };
		}
		if (ns == Receiver && dst == "receiver-0")
		{
			if (type == "GET_APP_AVAILABILITY")
			{
				var values = new JsonObject();
				if (body["appId"] is JsonArray apps) foreach (JsonNode? element in apps)
					if (element?.GetValue<string>() is { } app)
						values[app] = app == MediaApp || app == MirrorApp ? "APP_AVAILABLE" : "APP_UNAVAILABLE";
				JsonObject availability = Reply(type, req); availability["availability"] = values;
				return availability;
			}
			if (type == "LAUNCH")
			{
				string app = Str(body, "appId");
				if (app != MediaApp && app != MirrorApp) return fail("LAUNCH_ERROR", "NOT_FOUND");
				// Relaunching the app that is already running keeps its session, while switching
				// apps closes the old cast first and issues new ids.
				if (app != c.App) { Close(c); c.Launch(app); }
			}
			// A STOP without a sessionId, or with the current one, clears the app; any other
			// sessionId leaves it running.
			if (type == "STOP" && (body["sessionId"] == null || Str(body, "sessionId") == c.Session))
			{ Close(c); c.App = c.Session = c.Transport = ""; }
			if (type == "SET_VOLUME") SetVolume(c, body["volume"]);
			// Every receiver request except GET_STATUS bumps the revision, including LAUNCH
			// requests that changed nothing.
			if (type != "GET_STATUS") Interlocked.Increment(ref revision);
			var applications = new JsonArray();
			if (c.App != "") applications.Add(new JsonObject
			{
				["appId"] = c.App, ["sessionId"] = c.Session, ["transportId"] = c.Transport,
				["displayName"] = c.App == MediaApp ? "Default Media Receiver" : "Chrome Mirroring", ["isIdleScreen"] = false,
				["namespaces"] = new JsonArray(new JsonObject { ["name"] = c.App == MediaApp ? Media : Mirror })
			});
			JsonObject r = Reply("RECEIVER_STATUS", req);
			r["status"] = new JsonObject
			{
				["applications"] = applications, ["isActiveInput"] = true,
				["volume"] = new JsonObject { ["level"] = c.Level, ["muted"] = c.RemoteMuted, ["controlType"] = "master" }
			};
			return r;
		}
		// Returns null, so no reply, for messages in any other namespace or addressed to a stale
		// transport.
		if (ns != Media || c.App != MediaApp || dst != c.Transport) return null;
		if (type == "LOAD")
		{
			JsonNode? media = body["media"];
			if (!Uri.TryCreate(Str(media, "contentId"), UriKind.Absolute, out Uri? uri) ||
				uri.Scheme is not ("http" or "https")) return fail("LOAD_FAILED", "INVALID_REQUEST");
			// A LOAD always replaces any current cast; MediaId is bumped only after OpenExternal
			// succeeds.
			Close(c);
			c.Cast = node.OpenExternal("Google Cast", IPAddress.None,
				Str(media, "contentType").StartsWith("image/") ? "image" : "video", uri, null, true);
			if (c.Cast == null) return fail("LOAD_FAILED", "BUSY");
			c.Item = media?.DeepClone(); c.MediaId++; SetVolume(c, body["volume"]);
			// currentTime arrives in seconds and is kept in milliseconds, so 12.5 becomes 12500.
			c.Cast.DesiredPosition = (long)((body["currentTime"]?.GetValue<double>() ?? 0) * 1000);
			node.ExternalControl(c.Cast, body["autoplay"]?.GetValue<bool>() ?? true ? "play" : "pause");
		}
		else if (type != "GET_STATUS")
		{
			// A missing mediaSessionId defaults to the current MediaId and so passes the check.
			if (c.Cast == null || (body["mediaSessionId"]?.GetValue<int>() ?? c.MediaId) != c.MediaId)
				return fail("INVALID_REQUEST", "INVALID_MEDIA_SESSION_ID");
			switch (type)
			{
				case "PLAY": case "PAUSE":
					node.ExternalControl(c.Cast, type.ToLowerInvariant()); break;
				case "SEEK":
					c.Cast.DesiredPosition = (long)((body["currentTime"]?.GetValue<double>() ?? 0) * 1000);
					node.ExternalControl(c.Cast, "seek"); break;
				case "SET_VOLUME": SetVolume(c, body["volume"]); break;
				case "STOP": Close(c); break;
				default: return fail("INVALID_REQUEST", "INVALID_COMMAND");
			}
		}
		if (type != "GET_STATUS") Interlocked.Increment(ref revision);
		var statuses = new JsonArray();
		// playerState takes the first match in this order: IDLE when completed or failed,
		// BUFFERING before preparation, then PLAYING or PAUSED.
		if (c.Cast is { } current)
			statuses.Add(new JsonObject
			{
				["mediaSessionId"] = c.MediaId, ["media"] = c.Item?.DeepClone(),
				["currentTime"] = current.Position / 1000.0, ["playbackRate"] = 1,
				["playerState"] = current.Completed || current.Failed ? "IDLE" : !current.Prepared ? "BUFFERING" : current.Play ? "PLAYING" : "PAUSED",
				["supportedMediaCommands"] = 15
			});
		JsonObject status = Reply("MEDIA_STATUS", req); status["status"] = statuses; return status;
	}

	/// <summary>
	/// Level is clamped to 0..1, so a requested 1.4 is stored as 1. Fields absent from the volume
	/// object keep their previous values, and the stream is only updated when a cast is open.
	/// </summary>
	private void SetVolume(Client c, JsonNode? volume)
	{
		if (volume?["level"] is { } level) c.Level = Math.Clamp(level.GetValue<double>(), 0, 1);
		if (volume?["muted"] is { } muted) c.RemoteMuted = muted.GetValue<bool>();
		if (c.Cast is { } cast)
		{
			cast.StreamMuted = c.RemoteMuted; cast.StreamVolume = c.Level;
			node.ExternalControl(cast, "volume");
		}
	}
	/// <summary>
	/// A nonzero channels value marks an audio packet; video frames are written as a byte stream to
	/// the mirror peer.
	/// </summary>
	private void Received(ulong id, nint ptr, nuint count, uint time, int key, int channels)
	{
		try
		{
			if (!clients.TryGetValue(id, out Client? c)) return;
			lock (c)
			{
				DesktopAirPlay.Peer? mirror = c.Mirror;
				if (mirror == null) return;
				byte[] payload = new byte[checked((int)count)];
				Marshal.Copy(ptr, payload, 0, payload.Length);
				if (channels != 0) { c.Audio?.Push(payload, time, channels); return; }
				// The 32-byte header is sent once per mirror session and only from a keyframe of
				// at least 10 bytes. Earlier frames are dropped, and Close resets Header so a
				// later mirror session gets a new header.
				if (!c.Header)
				{
					if (key == 0 || payload.Length < 10) return;
					byte[] header = new byte[32];
					"DKIF"u8.CopyTo(header);
					header[6] = 32; "VP80"u8.CopyTo(header.AsSpan(8));
					// Width and height come from keyframe bytes 6 and 8, keeping their low 14 bits
					// as the VP8 keyframe header stores them.
					BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(12),
						(ushort)(BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(6)) & 0x3fff));
					BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(14),
						(ushort)(BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(8)) & 0x3fff));
					BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 90000);
					header[20] = 1;
					mirror.Video(header, -3);
					c.Header = true;
				}
				// Each frame record is a 4-byte little-endian payload length, an 8-byte timestamp
				// and then the payload.
				byte[] frame = new byte[12 + payload.Length];
				BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
				BinaryPrimitives.WriteUInt64LittleEndian(frame.AsSpan(4), time);
				payload.CopyTo(frame, 12);
				mirror.Video(frame, -3);
			}
		}
		catch (Exception e) { Trace.TraceWarning("Cast frame: {0}", e.Message); }
	}
	public async ValueTask DisposeAsync()
	{
		// The blocking native stop runs off the caller's thread. The delegates are cleared only
		// afterwards, so native code never calls a collected callback.
		if (handle != 0) { await Task.Run(() => muplex_cast_stop(handle)); handle = 0; }
		if (record != null) await record.Close();
		foreach (Client c in clients.Values) lock (c) Close(c);
		clients.Clear(); functions.Clear();
	}
}
