/*
 * Accepts TCP viewers and writes every published line, newline-terminated UTF-8, to each of them,
 * keeping the last 300 lines to replay to each new viewer. Start launches the accept loop without
 * awaiting it and ties Dispose to the cancellation token. One lock guards the backlog, the viewer
 * list and all writes, so a new viewer's replay and its addition to the list happen together: a
 * line published meanwhile reaches it either in the replay or as a live write, not both.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteEnet.Core
{
    /// <summary>
    /// TCP fan-out of diagnostic trace lines; any number of viewers connect and receive
    /// the same stream. The last lines are kept so a viewer still sees the tail of
    /// activity from before it connected.
    /// </summary>
    public sealed class LogServer : IDisposable
    {
        private readonly TcpListener _listener;
        private const int BacklogMax = 300;
        private volatile bool _running;
        private readonly List<TcpClient> _viewers = new();
        private readonly Queue<string> _backlog = new();
        private readonly object _lock = new();

        public LogServer(int port, IPAddress bind = null)
        {
            _listener = new TcpListener(bind ?? IPAddress.Any, port);
        }

        /// <summary>
        /// With port 0, reading this after Start gives the port the system assigned.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start(CancellationToken ct)
        {
            _running = true;
            _listener.Start();
            // Not awaited; the loop catches its own accept failures.
            _ = AcceptLoopAsync(ct);
            // Cancelling stops the listener, which makes the pending accept fail and end the loop.
            ct.Register(Dispose);
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (_running && !ct.IsCancellationRequested)
            {
                TcpClient c;
                // Any accept failure, including cancellation or a stopped listener, ends the loop.
                try { c = await _listener.AcceptTcpClientAsync(ct); } catch { break; }
                c.NoDelay = true;
                lock (_lock)
                {
                    // send the buffered tail first
                    try
                    {
                        var s = c.GetStream();
                        foreach (var ln in _backlog)
                        {
                            var b = Encoding.UTF8.GetBytes(ln + "\n");
                            s.Write(b, 0, b.Length);
                        }
                        // Only viewers whose replay succeeded join the list; the rest are
                        // disposed.
                        _viewers.Add(c);
                    }
                    catch { try { c.Dispose(); } catch { } }
                }
            }
        }

        /// <summary>Send one line (adds a newline) to every viewer; drop dead ones.</summary>
        public void Publish(string line)
        {
            var b = Encoding.UTF8.GetBytes(line + "\n");
            lock (_lock)
            {
                // Lines are stored without the newline; the oldest are dropped past 300.
                _backlog.Enqueue(line);
                while (_backlog.Count > BacklogMax) _backlog.Dequeue();

                // Walking backwards lets RemoveAt drop a failed viewer without skipping the next
                // one.
                for (int i = _viewers.Count - 1; i >= 0; i--)
                {
                    try { _viewers[i].GetStream().Write(b, 0, b.Length); }
                    catch { try { _viewers[i].Dispose(); } catch { } _viewers.RemoveAt(i); }
                }
            }
        }

        public void Dispose()
        {
            // Clearing the flag and stopping the listener together end the accept loop.
            _running = false;
            try { _listener.Stop(); } catch { }
            lock (_lock)
            {
                foreach (var v in _viewers) { try { v.Dispose(); } catch { } }
                _viewers.Clear();
            }
        }
    }
}
