using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UvMeterStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolroVan.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair: the meter stand-in, when asked for, answers on FarEnd; Port is the client's end.
    /// </summary>
    internal sealed class PtyPair : IDisposable
    {
        private static int _count;
        private readonly Process _socat;
        private readonly MeterStandIn? _meter;

        public string Port { get; }
        public string FarEnd { get; }

        public PtyPair(bool meter = true, float uva = 1500, float uvb = 300, float uvc = 50, byte family = 0)
        {
            // The process id and a running count keep each pair's folder apart, both within this
            // process and from other processes.
            var dir = Path.Combine(Path.GetTempPath(), $"solrovan-{Environment.ProcessId}-{Interlocked.Increment(ref _count)}");
            Directory.CreateDirectory(dir);
            Port = Path.Combine(dir, "client");
            FarEnd = Path.Combine(dir, "far");
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={FarEnd} pty,raw,echo=0,link={Port}");
            // Waits up to 100 × 50 ms, about 5 s, for socat to create both links.
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(FarEnd)); i++)
                Thread.Sleep(50);
            if (meter)
            {
                _meter = new MeterStandIn(FarEnd, uva, uvb, uvc, family);
                // A background thread, so a Run still blocked in a read does not keep the test
                // process alive.
                new Thread(_meter.Run) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            _meter?.Dispose();
            _socat.Kill();
            _socat.WaitForExit();
        }
    }
}
