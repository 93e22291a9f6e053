using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HWModules;
using SWModules;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.I2CPortTestsFirst", "Tests")]

namespace Tests
{
    // The serial devices in a folder: socat's pseudo-terminals COM2 (pump), COM4 (console) and
    // COM6 (optode), each with its other end <port>.end, read all along as a device would.
    public sealed class Devices : IDisposable
    {
        private readonly List<Process> socats = new List<Process>();
        private readonly Dictionary<string, Stream> writers = new Dictionary<string, Stream>();
        private readonly Dictionary<string, StringBuilder> received = new Dictionary<string, StringBuilder>();

        public Devices(string folder)
        {
            foreach (string port in new[] { "COM2", "COM4", "COM6" })
            {
                socats.Add(Process.Start(new ProcessStartInfo("socat", "pty,link=" + port + ",raw,echo=0 pty,link=" + port + ".end,raw,echo=0") { WorkingDirectory = folder }));
                string end = Path.Combine(folder, port + ".end");
                Assert.True(Wait(() => File.Exists(end) && File.Exists(Path.Combine(folder, port)), 5000), "socat made no " + port);
                received[port] = new StringBuilder();
                Stream reader = new FileStream(end, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                new Thread(() => Read(port, reader)) { IsBackground = true }.Start();
                writers[port] = new FileStream(end, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            }
        }

        private void Read(string port, Stream reader)
        {
            byte[] buffer = new byte[256];
            int count;
            try
            {
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                    lock (received) received[port].Append(Encoding.UTF8.GetString(buffer, 0, count));
            }
            catch (IOException)
            {
                // socat has ended
            }
        }

        public void Write(string port, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            writers[port].Write(bytes, 0, bytes.Length);
            writers[port].Flush();
        }

        public string Received(string port)
        {
            lock (received) return received[port].ToString();
        }

        public void Clear(string port)
        {
            lock (received) received[port].Clear();
        }

        public bool WaitFor(string port, string text, int ms = 10000)
        {
            return Wait(() => Received(port).Contains(text), ms);
        }

        public static bool Wait(Func<bool> done, int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            foreach (Process socat in socats) socat.Kill();
        }
    }

    // The program's devices for the tests that run in this process, in a temporary working
    // folder, with the console open as at the start.
    public static class Rig
    {
        public static readonly Devices Devices;

        static Rig()
        {
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory("cpf").FullName;
            Devices = new Devices(Environment.CurrentDirectory);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Devices.Dispose();
            BTConsole.Instance.init();
        }

        public static string Log
        {
            get { return File.ReadAllText(EngrLogger.getFileName(0)); }
        }

        // The program's loop, until done() or ms run out.
        public static bool Pump(Func<bool> done, int ms = 10000)
        {
            return Devices.Wait(() => { Program.handleNextMessage(20); return done(); }, ms);
        }

        // Writes a line to the console's other end, as a person types it, and runs the loop until
        // the console command has been processed.
        public static void Command(string command)
        {
            string processing = "Processing Console Command: " + command + ",";
            int before = Count(Log, processing);
            Devices.Write("COM4", command + "\r\n");
            Assert.True(Pump(() => Count(Log, processing) > before), command);
        }

        public static int Count(string text, string part)
        {
            return text.Split(part).Length - 1;
        }
    }

    // The I2C port tests run first: the buoyancy engine's ADC port, once made, lives on.
    public sealed class I2CPortTestsFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(collection => collection.DisplayName.EndsWith(".I2CPortTests") ? 0 : 1);
        }
    }
}
