/*
 * Starts one libmpv player and drives it through the C client API. Create sets options before
 * mpv_initialize and starts a background thread that blocks in mpv_wait_event, raising Event for
 * five kinds of event and dropping the rest. The other methods pass NUL-terminated UTF-8 to the
 * shared handle from whichever thread calls them. Dispose flags the loop, wakes it, waits for it,
 * and only then destroys the handle, so the loop never reads from a freed player.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PelviTec.Windows
{
    // Thin wrapper over libmpv's C client API (mpv/client.h): one player
    // handle, its options, commands and properties, and a background thread
    // that turns mpv_wait_event into the Event below. Strings cross as UTF-8.
    internal sealed class Mpv : IDisposable
    {
        // The library's name on Windows; App.config maps it for Mono.
        private const string Lib = "libmpv-2.dll";
        /// <summary>
        /// These are libmpv's mpv_format numbers: none for change notices that carry no value, flag
        /// as a C int, and double as a C double.
        /// </summary>
        private const int FormatNone = 0, FormatFlag = 3, FormatDouble = 5;

        // libmpv's own numbers (mpv_event_id, mpv_end_file_reason).
        public enum EventId { None = 0, Shutdown = 1, EndFile = 7, FileLoaded = 8, ClientMessage = 16,
            PlaybackRestart = 21, PropertyChange = 22 }
        public enum EndReason { Eof = 0, Stop = 2, Quit = 3, Error = 4, Redirect = 5 }

        // Raised on the event thread: the end reason for EndFile, the
        // property's name for PropertyChange, the arguments for ClientMessage.
        public event Action<EventId, EndReason, string, string[]> Event;

        private IntPtr handle;
        private Thread thread;
        /// <summary>
        /// It is volatile so the event thread sees the flag that Dispose sets from another thread.
        /// </summary>
        private volatile bool disposed;

        // Null when libmpv can't be loaded or won't start.
        public static Mpv Create(params (string, string)[] options)
        {
            IntPtr h;
            // DllImport resolves on the first call, so a missing library or function shows up here
            // as an exception.
            try { h = mpv_create(); }
            catch (DllNotFoundException) { return null; }
            catch (EntryPointNotFoundException) { return null; }
            if (h == IntPtr.Zero) return null;
            // An option this libmpv doesn't know is left out, as mpv does with its config files.
            foreach (var (name, value) in options)
                mpv_set_option_string(h, Utf8(name), Utf8(value));
            // A negative result is an mpv error code, and the half-made handle is destroyed so
            // nothing leaks.
            if (mpv_initialize(h) < 0)
            {
                mpv_terminate_destroy(h);
                return null;
            }
            var m = new Mpv { handle = h };
            m.thread = new Thread(m.Loop) { IsBackground = true, Name = "mpv events" };
            m.thread.Start();
            return m;
        }

        public void Command(params string[] args)
        {
            // The array has one slot more than the arguments. The last slot stays zero and ends
            // mpv_command's list; for example, two arguments make three slots.
            var ptrs = new IntPtr[args.Length + 1];
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    byte[] b = Utf8(args[i]);
                    ptrs[i] = Marshal.AllocHGlobal(b.Length);
                    Marshal.Copy(b, 0, ptrs[i], b.Length);
                }
                mpv_command(handle, ptrs);
            }
            finally
            {
                // Each copied argument is freed even if a copy or the call throws. Zero slots,
                // whether the terminator or ones never filled, are skipped.
                foreach (var p in ptrs)
                    if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
            }
        }

        public void Set(string name, string value)
        {
            mpv_set_property_string(handle, Utf8(name), Utf8(value));
        }

        // Null where the property is unavailable.
        public string Get(string name)
        {
            // The returned string belongs to libmpv and must go back through mpv_free, which the
            // finally does even if decoding throws.
            IntPtr p = mpv_get_property_string(handle, Utf8(name));
            if (p == IntPtr.Zero) return null;
            try { return FromUtf8(p); }
            finally { mpv_free(p); }
        }

        public bool GetFlag(string name)
        {
            int v;
            // Any error reading the property counts as false, so a missing property and an unset
            // flag look the same.
            return mpv_get_property(handle, Utf8(name), FormatFlag, out v) >= 0 && v != 0;
        }

        public double? GetDouble(string name)
        {
            double v;
            // It returns null on any error code, so callers can tell an unavailable value from 0.
            return mpv_get_property(handle, Utf8(name), FormatDouble, out v) >= 0 ? v : (double?)null;
        }

        public void Observe(string name)
        {
            // With format none, the change event carries only the name, so a handler reads the
            // value itself. Every observation uses reply userdata 0.
            mpv_observe_property(handle, 0, Utf8(name), FormatNone);
        }

        private void Loop()
        {
            while (!disposed)
            {
                // A timeout of -1 blocks until an event arrives or mpv_wakeup is called.
                var e = (MpvEvent)Marshal.PtrToStructure(mpv_wait_event(handle, -1), typeof(MpvEvent));
                // Dispose may have run while this call waited, so the flag is checked again before
                // the event's data is touched.
                if (disposed || e.Id == EventId.Shutdown) return;
                var reason = EndReason.Eof;
                string property = null;
                string[] args = null;
                switch (e.Id)
                {
                    case EventId.EndFile:
                        // The event data points at a struct whose first field is the C int reason.
                        reason = (EndReason)Marshal.ReadInt32(e.Data);
                        break;
                    case EventId.PropertyChange:
                        property = FromUtf8(Marshal.ReadIntPtr(e.Data));
                        break;
                    case EventId.ClientMessage:
                        // Args is a C array of NumArgs string pointers, read one pointer-size
                        // apart; for example, the third is at offset 2 × IntPtr.Size.
                        var m = (ClientMessage)Marshal.PtrToStructure(e.Data, typeof(ClientMessage));
                        args = new string[m.NumArgs];
                        for (int i = 0; i < m.NumArgs; i++)
                            args[i] = FromUtf8(Marshal.ReadIntPtr(m.Args, i * IntPtr.Size));
                        break;
                    case EventId.FileLoaded:
                    case EventId.PlaybackRestart:
                        break;
                    default:
                        continue;
                }
                // Handlers run on this thread, not on the UI thread.
                Event?.Invoke(e.Id, reason, property, args);
            }
        }

        // Ends the event thread, then destroys the player.
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // This makes the waiting mpv_wait_event return, so Loop can see the flag and exit.
            mpv_wakeup(handle);
            // The event thread can't wait for its own end, as happens when Dispose runs inside an
            // Event handler. Loop then exits at its flag check.
            if (thread != Thread.CurrentThread) thread.Join();
            mpv_terminate_destroy(handle);
            handle = IntPtr.Zero;
        }

        private static byte[] Utf8(string s)
        {
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        private static string FromUtf8(IntPtr p)
        {
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            var b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// It mirrors mpv_event field for field: event id, error, reply userdata, data pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MpvEvent
        {
            public EventId Id;
            public int Error;
            public ulong ReplyUserdata;
            public IntPtr Data;
        }

        /// <summary>
        /// It mirrors mpv_event_client_message: an int count and a pointer to the argument array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ClientMessage
        {
            public int NumArgs;
            public IntPtr Args;
        }

        [DllImport(Lib)] private static extern IntPtr mpv_create();
        [DllImport(Lib)] private static extern int mpv_initialize(IntPtr ctx);
        [DllImport(Lib)] private static extern void mpv_terminate_destroy(IntPtr ctx);
        [DllImport(Lib)] private static extern int mpv_set_option_string(IntPtr ctx, byte[] name, byte[] data);
        [DllImport(Lib)] private static extern int mpv_command(IntPtr ctx, IntPtr[] args);
        [DllImport(Lib)] private static extern int mpv_set_property_string(IntPtr ctx, byte[] name, byte[] data);
        [DllImport(Lib)] private static extern IntPtr mpv_get_property_string(IntPtr ctx, byte[] name);
        [DllImport(Lib)] private static extern int mpv_get_property(IntPtr ctx, byte[] name, int format, out int data);
        [DllImport(Lib)] private static extern int mpv_get_property(IntPtr ctx, byte[] name, int format, out double data);
        [DllImport(Lib)] private static extern int mpv_observe_property(IntPtr ctx, ulong userdata, byte[] name, int format);
        [DllImport(Lib)] private static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);
        [DllImport(Lib)] private static extern void mpv_wakeup(IntPtr ctx);
        [DllImport(Lib)] private static extern void mpv_free(IntPtr data);
    }
}
