using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace PelviTec.Windows
{
    // Native player view: one Control with the mpv video window parented
    // inside it. Playback state lives in this object, alive exactly as long
    // as it occupies the host panel. Browser keys (HandleKey) and mpv's own
    // key bindings both end up in Act(), so they drive the same paths.
    internal sealed class PlayerView : Panel
    {
        private readonly PlayOptions opts;
        // Whether this view has hidden the system cursor.
        private bool cursorHidden;
        // Live reconnect attempts before giving up.
        private const int MaxRetries = 3;
        // "Up next" countdown shown when an episode finishes.
        private const int UpNextSeconds = 10;
        // OSD overlay id of the close button.
        private const string BackOverlay = "7";
        private bool backVisible;
        private RectangleF backBox;              // logical 1280x720 coordinates
        private static readonly TimeSpan StablePlay = TimeSpan.FromSeconds(20);

        // Default bindings forwarded as script-message (mpv's key names for
        // remote buttons, Windows virtual keys for browser fallback).
        private static readonly (string Name, Keys Key, string Action)[] Bindings =
        {
            ("ESC", Keys.Escape, "back"), ("BS", Keys.Back, "back"),
            ("GO_BACK", Keys.BrowserBack, "back"), ("STOP", Keys.MediaStop, "back"),
            ("ENTER", Keys.Return, "ok"), ("KP_ENTER", Keys.None, "ok"),
            ("SPACE", Keys.Space, "ok"), ("PLAYPAUSE", Keys.MediaPlayPause, "ok"),
            ("PLAY", Keys.Play, "play"), ("PAUSE", Keys.Pause, "pause"),
            ("LEFT", Keys.Left, "left"), ("RIGHT", Keys.Right, "right"),
            ("UP", Keys.Up, "up"), ("DOWN", Keys.Down, "down"),
            ("PGUP", Keys.Prior, "up"), ("PGDWN", Keys.Next, "down"),
            ("CHANNEL_UP", Keys.None, "up"), ("CHANNEL_DOWN", Keys.None, "down"),
            ("NEXT", Keys.MediaNextTrack, "next"), ("PREV", Keys.MediaPreviousTrack, "prev"),
            ("FORWARD", Keys.None, "fwd"), ("REWIND", Keys.None, "rew"),
            ("F11", Keys.F11, "fullscreen"), ("f", Keys.F, "fullscreen"),
            ("MBTN_LEFT_DBL", Keys.None, "fullscreen"),
            ("a", Keys.A, "audio"), ("s", Keys.S, "subs"), ("m", Keys.M, "mute"),
            ("WHEEL_UP", Keys.None, "volup"), ("WHEEL_DOWN", Keys.None, "voldown"),
            ("+", Keys.Add, "volup"), ("-", Keys.Subtract, "voldown"),
            ("MBTN_LEFT", Keys.None, "click"),
        };

        public event Action<Dictionary<string, object>> Finished;
        public event Action<bool> FullScreenChanged;

        private Mpv mpv;
        private int index;
        private bool loaded;
        private DateTime loadedAt;
        private DateTime? playingSince;   // stable-playback clock (VOD + Live)
        private bool userTracks;
        private bool finished;
        private bool completed;
        private bool failed;
        private int retries;
        private double lastPos, duration;

        private readonly bool startFullScreen;
        private readonly Timer tick = new Timer { Interval = 1000 };
        private readonly Timer zapTimer = new Timer { Interval = 400 };
        // Reload after a transient network error, with growing backoff.
        private readonly Timer retryTimer = new Timer();
        // Idle timer: 2000 covers mpv's 1500ms cursor-autohide with margin.
        private readonly Timer cursorTimer = new Timer { Interval = 2000 };
        private Point lastMouse = new Point(-1, -1);

        // "Up next" countdown in seconds (-1 = none) and Live per-channel watch time.
        private int upNextLeft = -1;
        private DateTime lastTick = DateTime.UtcNow;
        private readonly Dictionary<int, long> watched = new Dictionary<int, long>();

        public PlayerView(PlayOptions options, bool fullScreen)
        {
            opts = options;
            startFullScreen = fullScreen;
            index = options.Index;
            BackColor = Color.Black;
            Dock = DockStyle.Fill;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            tick.Tick += (s, e) => OnTick();
            // This is a one-shot debounce. Each Zap restarts it, so only the last channel reached
            // gets loaded, 400 ms after the final key.
            zapTimer.Tick += (s, e) => { zapTimer.Stop(); Load(0); };
            // This is one-shot as well. Reconnect sets the interval before each start.
            retryTimer.Tick += (s, e) => { retryTimer.Stop(); Load(0); };
            cursorTimer.Tick += (s, e) =>
            {
                // The timer is stopped and restarted, not left running, so each interval re-checks
                // the pointer while it rests over the close control.
                cursorTimer.Stop();
                var pos = PointToClient(Cursor.Position);
                if (OverBack(pos))
                {
                    // Keep the cursor and the close button while the pointer
                    // rests on it; otherwise the cursor can stay hidden while
                    // remaining over the clickable close button.
                    cursorTimer.Start();
                }
                else
                {
                    HideBack();
                    // No cursor events arrived for the interval, which is the
                    // native equivalent of the mouse coming to rest. Hide even
                    // if the pointer happens to be above this control instead
                    // of above mpv's child surface.
                    if (!cursorHidden && ClientRectangle.Contains(pos))
                    {
                        Cursor.Hide();
                        cursorHidden = true;
                    }
                }
            };
        }

        // Movement reveals the pointer and the close control and is
        // forwarded to mpv.
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // A MouseMove with an unchanged position, as raised after a click or focus change,
            // must not reveal the cursor and restart the idle timer.
            if (e.Location == lastMouse) return;
            lastMouse = e.Location;
            ShowCursor();
            if (!backVisible) ShowBack();
            Cursor = OverBack(e.Location) ? Cursors.Hand : Cursors.Default;
            Mouse(e.Location);
        }

        // A click takes focus; a left click on the close control leaves,
        // any other left click goes to mpv's own mouse bindings.
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Focus();
            if (e.Button != MouseButtons.Left) return;
            if (OverBack(e.Location)) { Finish(); return; }
            Mouse(e.Location, "0", "single");
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && !OverBack(e.Location))
                Mouse(e.Location, "0", "double");
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (backVisible) ShowBack();   // reposition for the new size
        }

        // Draw the close control as an mpv OSD overlay in 720-line
        // coordinates: a dark box with the label inside it.
        private void ShowBack()
        {
            // The overlay cannot be drawn without mpv, after finishing, or at zero height, where
            // the aspect-ratio division would fail.
            if (mpv == null || finished || ClientSize.Height <= 0) return;
            var ci = CultureInfo.InvariantCulture;
            var label = "←  " + Tx("back");
            // Rough text-width estimate for font size 30: a 10-character label gives 40 + 10 * 18
            // = 220 logical units.
            float w = 40 + label.Length * 50 * 0.36f;   // fs30, VOD-sized control
            backBox = new RectangleF(32, 28, w, 50);
            // The overlay's horizontal resolution follows the control's aspect ratio with a height
            // of 720, so the close control keeps its shape. For example, 1920x1080 gives 1280 and
            // 1000x500 gives 1440.
            int resX = (int)Math.Round(ClientSize.Width * 720.0 / ClientSize.Height);
            var box = string.Format(ci,
                "{{\\an7\\pos({0},{1})\\bord0\\shad0\\1c&H101010&\\1a&H50&\\p1}}m 0 0 l {2} 0 {2} {3} 0 {3}{{\\p0}}",
                32f, 28f, w, 50f);
            var text = string.Format(ci,
                "{{\\an4\\pos({0},{1})\\fnSegoe UI\\fs30\\bord0\\shad0\\1c&HFFFFFF&}}{2}", 52f, 53f, label);
            // The stable id lets repeated hover updates replace the single
            // close control.
            mpv.Command("osd-overlay", BackOverlay, "ass-events", box + "\n" + text,
                resX.ToString(ci), "720", "0", "no", "no");
            backVisible = true;
        }

        private void HideBack()
        {
            if (!backVisible) return;
            backVisible = false;
            mpv?.Command("osd-overlay", BackOverlay, "none", "");
        }

        private bool OverBack(Point p)
        {
            // A zero height would scale the box to nothing, so the hit test is simply false.
            if (!backVisible || ClientSize.Height <= 0) return false;
            // backBox is in 720-line units, so it is scaled to pixels for hit-testing. At 1080
            // pixels high, s = 1.5 and the box starts at (48, 42).
            float s = ClientSize.Height / 720f;
            return new RectangleF(backBox.X * s, backBox.Y * s,
                backBox.Width * s, backBox.Height * s).Contains(p);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Act(e.Delta > 0 ? "volup" : "voldown");
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            ShowCursor();
            // A pointer outside the control must not restart the hide timer or keep the close
            // control on screen.
            cursorTimer.Stop();
            HideBack();
            lastMouse = new Point(-1, -1);
            // Tell mpv the pointer has left the video.
            mpv?.Command("keypress", "MOUSE_LEAVE");
        }

        // Forward a mouse position, with an optional button and click mode,
        // to mpv's own mouse handling.
        private void Mouse(Point p, params string[] button)
        {
            if (mpv == null || finished) return;
            mpv.Command(new[] { "mouse", p.X.ToString(CultureInfo.InvariantCulture),
                p.Y.ToString(CultureInfo.InvariantCulture) }.Concat(button).ToArray());
        }

        private void ShowCursor()
        {
            // Every visible movement restarts the idle countdown from zero.
            if (cursorHidden) { Cursor.Show(); cursorHidden = false; }
            cursorTimer.Stop();
            cursorTimer.Start();
        }

        private PlayEntry Current { get { return opts.Playlist[index]; } }

        private string Tx(string key, params object[] args)
        {
            return PlayerTexts.Get(opts.Lang, key, args);
        }
        public bool Start()
        {
            // "off" disables subtitle selection altogether rather than naming a language.
            bool subsOff = opts.TextLang == "off";
            mpv = Mpv.Create(WithDebugOptions(
                ("wid", Handle.ToInt64().ToString(CultureInfo.InvariantCulture)),
                ("config", "no"), ("terminal", "no"),
                ("load-scripts", "no"), ("ytdl", "no"),
                ("vo", "gpu-next"),
                ("hwdec", "auto-safe"),
                ("keep-open", "no"), ("idle", "yes"), ("force-window", "yes"),
                ("fullscreen", startFullScreen ? "yes" : "no"),
                // Only the enumerated keys above reach the controller.
                ("input-default-bindings", "no"), ("input-vo-keyboard", "yes"),
                ("osc", opts.Live ? "no" : "yes"),
                ("script-opts", "osc-layout=bottombar,osc-seekbarstyle=bar," +
                                "osc-hidetimeout=2000,osc-fadeduration=150," +
                                "osc-boxalpha=60,osc-windowcontrols=no," +
                                "osc-idlescreen=no"),
                ("osd-font", "Segoe UI"), ("osd-font-size", "34"),
                ("osd-border-size", "2"), ("osd-margin-x", "48"),
                ("osd-margin-y", "100"), ("osd-duration", "2500"),
                ("cursor-autohide", "1500"),
                ("user-agent", string.IsNullOrEmpty(opts.UserAgent) ? "PelviTecWindows" : opts.UserAgent),
                ("network-timeout", "20"),
                ("stream-lavf-o", "reconnect=1,reconnect_streamed=1,reconnect_delay_max=5"),
                ("cache", "yes"), ("demuxer-max-bytes", "150MiB"),
                ("demuxer-max-back-bytes", "50MiB"),
                ("alang", LangList(opts.AudioLang)),
                ("slang", subsOff ? "" : LangList(opts.TextLang)),
                ("sid", subsOff ? "no" : "auto")));
            if (mpv == null) return false;
            foreach (var b in Bindings)
                if (b.Name != "MBTN_LEFT" || opts.Live)
                    mpv.Command("keybind", b.Name, "script-message nexus " + b.Action);
            // aid/sid changes show that the user changed a track;
            // fullscreen is mirrored to the host.
            mpv.Observe("aid"); mpv.Observe("fullscreen"); mpv.Observe("sid");
            mpv.Event += (id, reason, property, args) =>
            {
                // mpv raises events off the UI thread, so each one is marshalled with BeginInvoke.
                // Events arriving after the handle is gone are dropped.
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke(new Action(() => OnEvent(id, reason, property, args))); }
                catch (InvalidOperationException) { }  // window closed meanwhile
            };
            tick.Start();
            Load(opts.StartPositionMs);
            // Show the close control until the pointer comes to rest.
            ShowBack();
            cursorTimer.Start();
            return true;
        }

        private static (string, string)[] WithDebugOptions(params (string, string)[] options)
        {
            // PELVITEC_MPV_DEBUG="name=value ..." appends options, which win over those above.
            var debug = Environment.GetEnvironmentVariable("PELVITEC_MPV_DEBUG") ?? "";
            return options.Concat(debug.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(o => o.Split(new[] { '=' }, 2))
                .Select(o => (o[0], o.Length > 1 ? o[1] : ""))).ToArray();
        }

        // Fallback path for keys the browser delivers but this native surface
        // does not receive through HWND input (notably Escape on Windows).
        public bool HandleKey(Keys key)
        {
            // The array holds tuples, so a miss returns a default tuple whose Action is null.
            // Skipping Keys.None keeps unmapped keys from matching the mouse and remote-only
            // entries.
            var b = Bindings.FirstOrDefault(x => x.Key != Keys.None && x.Key == key);
            if (b.Action == null) return false;
            Act(b.Action);
            return true;
        }

        public void Stop() { Finish(); }

        private void Load(long startMs)
        {
            if (mpv == null) return;
            var e = Current;
            loaded = false;
            failed = false;
            // Each load resets the per-item state. The stable-playback clock starts again at the
            // next PlaybackRestart.
            playingSince = null;
            mpv.Set("force-media-title", string.IsNullOrEmpty(e.Subtitle)
                ? e.Title ?? "" : e.Title + " · " + e.Subtitle);
            // The position is converted from ms to seconds, e.g. 90500 becomes "90.5". A value of
            // zero or less resets start to "none" so a previous item's offset is not reused.
            mpv.Set("start", startMs > 0 ? (startMs / 1000.0).ToString("0.###",
                CultureInfo.InvariantCulture) : "none");
            mpv.Command("loadfile", e.Url ?? "", "replace");
            // The long duration keeps "connecting" on screen until PlaybackRestart replaces it
            // with the banner.
            if (opts.Live) Osd(Banner() + "\n" + Tx("connecting"), 60000);
        }

        private void OnEvent(Mpv.EventId id, Mpv.EndReason reason, string property, string[] args)
        {
            if (finished) return;
            switch (id)
            {
                case Mpv.EventId.FileLoaded:
                    loaded = true;
                    loadedAt = DateTime.UtcNow;
                    break;
                case Mpv.EventId.PlaybackRestart:
                    // Start the stable-playback clock. Live shows the channel
                    // banner, kept up while there is no video track.
                    playingSince = playingSince ?? DateTime.UtcNow;
                    // The banner is not redrawn while the up-next countdown owns the OSD. Without
                    // a video track, as with radio-like channels, it stays up for an hour.
                    if (opts.Live && upNextLeft < 0)
                        Osd(Banner(), mpv.Get("current-tracks/video/id") == null ? 3600000 : 5000);
                    break;
                case Mpv.EventId.EndFile:
                    OnEnd(reason);
                    break;
                case Mpv.EventId.PropertyChange:
                    // Keep web fullscreen in step when mpv's f/F11 or
                    // double-click enters/leaves fullscreen.
                    if (property == "fullscreen")
                    {
                        FullScreenChanged?.Invoke(mpv.Get("fullscreen") == "yes");
                        break;
                    }
                    // Track properties also change while mpv picks its initial tracks after load.
                    // Only changes more than 2 s after FileLoaded count as the user's choice, and
                    // only those get reported on finish.
                    if (loaded && DateTime.UtcNow - loadedAt > TimeSpan.FromSeconds(2))
                        userTracks = true;
                    break;
                case Mpv.EventId.ClientMessage:
                    if (args != null && args.Length >= 2 && args[0] == "nexus")
                        Act(args[1]);
                    break;
            }
        }

        private void OnEnd(Mpv.EndReason reason)
        {
            switch (reason)
            {
                case Mpv.EndReason.Eof:
                case Mpv.EndReason.Error:
                    // A live stream ending (often with an io error: the server
                    // dropped the connection or timed out) reloads in place.
                    if (opts.Live) Reconnect();
                    else if (reason == Mpv.EndReason.Eof && loaded)
                    {
                        completed = true;
                        // The final position is the item's length.
                        if (duration > 0) lastPos = duration;
                        // Binge: count down into the next episode, escapable.
                        if (index + 1 < opts.Playlist.Count) StartUpNext();
                        else Finish();
                    }
                    else
                    {
                        // Error before any frame (dead link, auth) — say so
                        // rather than bouncing back silently.
                        failed = true;
                        // The hour-long message stays until the user leaves. Failed is reported as
                        // an error on finish.
                        Osd(Tx("vodFailed"), 3600000);
                    }
                    break;
            }
        }

        // In-place reconnect after a live-stream error.
        // Stable playback resets the budget so an evening-long stream can ride
        // out several drops; a line that dies before the clock never resets.
        private void Reconnect()
        {
            // Only playback that restarted and then ran longer than StablePlay refills the budget.
            // A stream that keeps dropping sooner uses up its MaxRetries attempts.
            if (playingSince.HasValue && DateTime.UtcNow - playingSince.Value > StablePlay)
                retries = 0;
            // Clearing the clock here means the next PlaybackRestart after the reload starts a
            // fresh stable period.
            playingSince = null;
            if (retries < MaxRetries)
            {
                retries++;
                Osd(Banner() + "\n" + Tx("reconnecting", retries, MaxRetries), 60000);
                // 1.5s, 3s, 4.5s backoff before redialing the line.
                retryTimer.Interval = 1500 * retries;
                retryTimer.Start();
            }
            else
            {
                failed = true;
                // With retries exhausted, the line stays on the failure message. Only a zap resets
                // the state.
                Osd(Banner() + "\n" + Tx("liveFailed"), 3600000);
            }
        }

        private void Act(string action)
        {
            // Nothing is dispatched after finishing, because mpv may already be disposed.
            if (finished || mpv == null) return;
            // While "Up next" counts down, the banner takes the keys.
            if (upNextLeft >= 0)
            {
                // During the countdown only ok, next and back act. Every other key is swallowed so
                // it cannot seek or zap underneath the banner.
                if (action == "ok" || action == "next") PlayNext();
                else if (action == "back") Finish();
                return;
            }
            switch (action)
            {
                case "back":
                    Finish();
                    break;
                case "ok":
                    // Live shows the channel banner; VOD toggles pause.
                    if (opts.Live) Osd(Banner(), 3500);
                    else TogglePause();
                    break;
                case "play":
                    mpv.Set("pause", "no");
                    break;
                case "pause":
                    if (!opts.Live) mpv.Set("pause", "yes");
                    break;
                case "left": case "rew":
                    if (!opts.Live) Seek(action == "rew" ? -30 : -10);
                    break;
                case "right": case "fwd":
                    if (!opts.Live) Seek(action == "fwd" ? 30 : 10);
                    break;
                case "up":
                    if (opts.Live) Zap(-1); else Volume(5);
                    break;
                case "down":
                    if (opts.Live) Zap(1); else Volume(-5);
                    break;
                case "next":
                    if (opts.Live) Zap(1);
                    else if (index + 1 < opts.Playlist.Count) PlayNext();
                    break;
                case "prev":
                    if (opts.Live) Zap(-1);
                    break;
                case "fullscreen":
                    mpv.Command("cycle", "fullscreen");
                    break;
                case "audio":
                    CycleAudio();
                    break;
                case "subs":
                    CycleSubs();
                    break;
                case "mute":
                    mpv.Command("cycle", "mute");
                    mpv.Command("expand-properties", "show-text",
                        "${?mute==yes:🔇}${?mute==no:🔊 ${volume}%}");
                    break;
                case "volup":
                    Volume(5);
                    break;
                case "voldown":
                    Volume(-5);
                    break;
                case "click":
                    // VOD clicks drive mpv's own bindings; Live has
                    // no OSC, so a click reveals the channel bar ourselves.
                    if (opts.Live && !failed) Osd(Banner(), 3500);
                    break;
            }
        }

        private void TogglePause()
        {
            mpv.Command("cycle", "pause");
            mpv.Command("show-progress");
        }

        private void Seek(int seconds)
        {
            mpv.Command("seek", seconds.ToString(CultureInfo.InvariantCulture), "relative");
            mpv.Command("show-progress");
        }

        private void Volume(int step)
        {
            mpv.Command("add", "volume", step.ToString(CultureInfo.InvariantCulture));
            mpv.Command("expand-properties", "show-text", "🔊 ${volume}%");
        }

        private void CycleAudio()
        {
            mpv.Command("cycle", "aid");
            userTracks = true;
            Osd(Tx("audio", TrackName("audio")), 2500);
        }

        private void CycleSubs()
        {
            mpv.Command("cycle", "sid");
            userTracks = true;
            Osd(mpv.Get("sid") == "no"
                ? Tx("subsOff") : Tx("subs", TrackName("sub")), 2500);
        }

        private string TrackName(string type)
        {
            var lang = mpv.Get("current-tracks/" + type + "/lang");
            var title = mpv.Get("current-tracks/" + type + "/title");
            var name = string.Join(" · ", new[] { lang, title }.Where(s => !string.IsNullOrEmpty(s)));
            // This falls back to the track id when the track has neither a language nor a title.
            return name != "" ? name : (mpv.Get(type == "audio" ? "aid" : "sid") ?? "");
        }

        // Channel surfing: plain reload, no history stack. The debounce lets
        // a held remote key jump several channels before one reload.
        private void Zap(int step)
        {
            int count = opts.Playlist.Count;
            if (count < 2) return;
            // C#'s % keeps the sign of the dividend, so the extra "+ count" wraps negative steps.
            // With 5 channels, index 0 and step -1 give ((-1 % 5) + 5) % 5 = 4, the last channel.
            index = ((index + step) % count + count) % count;
            // A manual zap starts the new channel with the full retry budget and cancels any
            // reconnect pending for the old one.
            retries = 0;
            failed = false;
            retryTimer.Stop();
            Osd(Banner(), 2500);
            zapTimer.Stop();
            zapTimer.Start();
        }

        // "Up next" countdown banner for binge playback.
        private void StartUpNext()
        {
            upNextLeft = UpNextSeconds;
            ShowUpNext();
        }

        private void ShowUpNext()
        {
            // This is reached only from StartUpNext or the countdown, both after a check that a
            // next item exists.
            var next = opts.Playlist[index + 1];
            Osd(Tx("nextIn", upNextLeft,
                string.IsNullOrEmpty(next.Subtitle) ? next.Title : next.Subtitle), 1500);
        }

        private void PlayNext()
        {
            // The guard keeps the index inside the playlist when "ok" or "next" arrives on the
            // last item.
            if (index + 1 >= opts.Playlist.Count) return;
            upNextLeft = -1;
            index++;
            completed = false;
            lastPos = duration = 0;
            // A one-millisecond empty text replaces the countdown right away.
            Osd("", 1);   // dismiss the countdown banner
            Load(0);
        }

        private void OnTick()
        {
            var now = DateTime.UtcNow;
            // The tick interval is measured before the early returns so lastTick is always
            // current. Otherwise time spent in the countdown or after finishing would later be
            // added as watch time.
            long dt = (long)(now - lastTick).TotalMilliseconds;
            lastTick = now;
            if (mpv == null || finished) return;
            // With UpNextSeconds = 10, each tick counts down, and the 10th tick reaches zero and
            // loads the next item instead of redrawing the banner.
            if (upNextLeft > 0)
            {
                upNextLeft--;
                if (upNextLeft == 0) PlayNext();
                else ShowUpNext();
                return;
            }
            if (opts.Live)
            {
                // Watch time counts only while actually playing.
                if (loaded && !mpv.GetFlag("core-idle"))
                {
                    long t;
                    watched.TryGetValue(index, out t);
                    // On a first visit TryGetValue leaves t at 0, so the entry starts at dt.
                    watched[index] = t + dt;
                }
            }
            else
            {
                var pos = mpv.GetDouble("time-pos");
                if (pos.HasValue) lastPos = pos.Value;
                var dur = mpv.GetDouble("duration");
                if (dur.HasValue && dur.Value > 0) duration = dur.Value;
            }
        }

        private void Finish()
        {
            if (finished) return;
            // The flag is set first so that the Finished handler, or any event still queued
            // through BeginInvoke, cannot run this a second time.
            finished = true;
            tick.Stop();
            zapTimer.Stop();
            retryTimer.Stop();
            var result = new Dictionary<string, object> { ["positionMs"] = 0L,
                ["durationMs"] = 0L, ["completed"] = completed, ["index"] = index };
            if (mpv != null)
            {
                // A completed item keeps lastPos at its duration rather than the position mpv
                // reports after the end.
                if (!opts.Live && !completed)
                {
                    var pos = mpv.GetDouble("time-pos");
                    if (pos.HasValue) lastPos = pos.Value;
                }
                if (userTracks)
                {
                    var audioLang = NormLang(mpv.Get("current-tracks/audio/lang"));
                    if (audioLang != null) result["audioLang"] = audioLang;
                    // "no" means subtitles are disabled and is reported as "off". Otherwise the
                    // current subtitle language is normalised, and an empty result is omitted.
                    var textLang = mpv.Get("sid") == "no" ? "off" : NormLang(mpv.Get("current-tracks/sub/lang"));
                    if (textLang != null) result["textLang"] = textLang;
                }
                // mpv is disposed only after every property has been read. Later code relies
                // solely on the cached fields.
                mpv.Dispose();
                mpv = null;
            }
            if (!opts.Live)
            {
                // lastPos and duration are in seconds and are reported in whole milliseconds,
                // truncated.
                result["positionMs"] = (long)(lastPos * 1000);
                result["durationMs"] = (long)(duration * 1000);
            }
            else
            {
                // Only channels with nonzero watch time are reported, as index and ms pairs.
                result["watched"] = watched.Where(w => w.Value > 0)
                    .Select(w => new Dictionary<string, object>
                        { ["index"] = w.Key, ["ms"] = w.Value }).ToList();
            }
            if (failed) result["error"] = Tx("error");
            Finished?.Invoke(result);
        }

        private string Banner()
        {
            var e = Current;
            // A position prefix such as "3/12" appears only for playlists with more than one
            // entry.
            string pos = opts.Playlist.Count > 1 ? (index + 1) + "/" + opts.Playlist.Count + "   " : "";
            return pos + e.Title + (string.IsNullOrEmpty(e.Subtitle) ? "" : "\n" + e.Subtitle);
        }

        private void Osd(string text, int ms)
        {
            mpv?.Command("show-text", text ?? "", ms.ToString(CultureInfo.InvariantCulture));
        }

        // Preferred lang plus its 3-letter codes, direct match first.
        private static string LangList(string lang)
        {
            if (string.IsNullOrEmpty(lang) || lang == "off") return "";
            // The input is normalised first, so "spa", "es" and "es-ES" all produce "es,spa", and
            // "fr" produces "fr,fra,fre". The two-letter form always comes first.
            string two = NormLang(lang) ?? lang;
            var iso = Iso3.Where(p => p.Value == two).Select(p => p.Key);
            return string.Join(",", new[] { two }.Concat(iso).Distinct());
        }

        private static string NormLang(string lang)
        {
            if (string.IsNullOrEmpty(lang)) return null;
            var v = lang.ToLowerInvariant();
            // dash > 0 keeps a string starting with a separator intact. "pt-BR" and "pt_BR" both
            // become "pt".
            int dash = v.IndexOfAny(new[] { '-', '_' });
            if (dash > 0) v = v.Substring(0, dash);
            string two;
            // Only known 3-letter codes are mapped. Any other code, of any length, is returned
            // lowercased as it is.
            return v.Length == 3 && Iso3.TryGetValue(v, out two) ? two : v;
        }

        private static readonly Dictionary<string, string> Iso3 = new Dictionary<string, string>
        {
            ["spa"] = "es", ["eng"] = "en", ["cat"] = "ca", ["fra"] = "fr", ["fre"] = "fr",
            ["ita"] = "it", ["por"] = "pt", ["deu"] = "de", ["ger"] = "de", ["eus"] = "eu",
            ["baq"] = "eu", ["glg"] = "gl", ["hin"] = "hi", ["tam"] = "ta", ["tel"] = "te",
            ["ara"] = "ar", ["jpn"] = "ja", ["kor"] = "ko", ["zho"] = "zh", ["chi"] = "zh",
            ["rus"] = "ru", ["nld"] = "nl", ["dut"] = "nl", ["pol"] = "pl", ["tur"] = "tr",
            ["swe"] = "sv", ["nor"] = "no", ["dan"] = "da", ["fin"] = "fi", ["ell"] = "el",
            ["gre"] = "el", ["heb"] = "he", ["ron"] = "ro", ["rum"] = "ro", ["hun"] = "hu",
            ["ces"] = "cs", ["cze"] = "cs", ["ukr"] = "uk", ["vie"] = "vi", ["tha"] = "th",
            ["ind"] = "id"
        };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tick.Dispose();
                zapTimer.Dispose();
                retryTimer.Dispose();
                cursorTimer.Dispose();
                // Cursor.Hide is counted by the system, so a hide this view still owns is undone
                // here. Otherwise the pointer stays hidden over the rest of the app.
                if (cursorHidden) Cursor.Show();
                cursorHidden = false;
                mpv?.Dispose();
                mpv = null;
            }
            base.Dispose(disposing);
        }
    }
}
