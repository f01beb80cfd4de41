using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MelteRel.Tests
{
    /// <summary>
    /// Test helper: an HTTP server on 127.0.0.1 that serves byte arrays by path, answers
    /// "Range: bytes=a-b" and "bytes=a-" with 206 and Content-Range, and 404 for an unknown path.
    /// </summary>
    public sealed class TestHttpServer : IDisposable
    {
        readonly HttpListener mListener = new HttpListener();
        readonly Dictionary<string, byte[]> mFiles = new Dictionary<string, byte[]>();
        readonly int mPort = FreePort();

        /// <summary>
        /// Bytes written at a time, and the pause after each write; small values send slowly.
        /// </summary>
        public volatile int ChunkSize = 65536;
        public volatile int ChunkDelay = 0;
        /// <summary>
        /// Answers 500 to every bounded range, the requests of the parts, while the probe's
        /// "bytes=0-" is still served.
        /// </summary>
        public volatile bool RefuseParts = false;
        /// <summary>
        /// Answers every request with 200 and the whole file, as a server without range support.
        /// </summary>
        public volatile bool IgnoreRanges = false;
        /// <summary>
        /// While reset, the answers to bounded ranges wait, so no part gets its response.
        /// </summary>
        public readonly ManualResetEvent PartGate = new ManualResetEvent(true);
        /// <summary>
        /// Requests whose answer is still being sent, and those of them held by PartGate.
        /// </summary>
        public int Busy;
        public int Waiting;

        public TestHttpServer()
        {
            mListener.Prefixes.Add("http://127.0.0.1:" + mPort + "/");
            mListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends 1 KB every 10 ms or so, so that downloads are still running when a test looks.
        /// </summary>
        public void SendSlowly()
        {
            ChunkSize = 1024;
            ChunkDelay = 10;
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static byte[] RandomBytes(int count)
        {
            byte[] data = new byte[count];
            new Random(count).NextBytes(data);
            return data;
        }

        /// <summary>
        /// Serves the data under /name and returns its URL.
        /// </summary>
        public string Add(string name, byte[] data)
        {
            lock (mFiles)
                mFiles["/" + name] = data;
            return "http://127.0.0.1:" + mPort + "/" + name;
        }

        void Listen()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(state => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            Interlocked.Increment(ref Busy);
            HttpListenerResponse response = context.Response;
            try
            {
                byte[] data;
                lock (mFiles)
                    mFiles.TryGetValue(context.Request.Url.AbsolutePath, out data);
                if (data == null)
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }
                long from = 0, to = data.Length - 1;
                string range = context.Request.Headers["Range"];
                if (range != null && !IgnoreRanges)
                {
                    string[] ends = range.Substring("bytes=".Length).Split('-');
                    from = long.Parse(ends[0]);
                    if (ends[1].Length > 0)
                    {
                        if (RefuseParts)
                        {
                            response.StatusCode = 500;
                            response.Close();
                            return;
                        }
                        Interlocked.Increment(ref Waiting);
                        PartGate.WaitOne();
                        Interlocked.Decrement(ref Waiting);
                        to = Math.Min(to, long.Parse(ends[1]));
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, to, data.Length));
                }
                response.ContentLength64 = to - from + 1;
                for (long at = from; at <= to;)
                {
                    int count = (int)Math.Min(ChunkSize, to - at + 1);
                    response.OutputStream.Write(data, (int)at, count);
                    at += count;
                    if (ChunkDelay > 0)
                        Thread.Sleep(ChunkDelay);
                }
                response.Close();
            }
            catch (Exception)
            {
                // The client went away, as a stopped part does.
                response.Abort();
            }
            finally
            {
                Interlocked.Decrement(ref Busy);
            }
        }

        public void Dispose()
        {
            PartGate.Set();
            mListener.Close();
        }
    }
}
