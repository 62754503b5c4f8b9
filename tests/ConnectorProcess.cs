using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;


namespace Melnoro.BToE.Connector.Tests
{
    /// <summary>
    /// The built connector as a process. The test plays the BToE service on a loopback port of its own and
    /// types the Lync stand-in's commands on the program's standard input.
    /// </summary>
    sealed class ConnectorProcess : IDisposable
    {
        public const string Settings = "APP operation=Settings enabled=1 id=btoe lc_outgoing=1";
        public const string Desk = "device btoe Desk Phone";
        public const string Speakers = "device spk Speakers";
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        static readonly string ProgramPath = typeof(ConnectorProcess).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Connector").Value;

        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Process process;
        readonly StreamWriter service;
        readonly BlockingCollection<Dictionary<string, string>> received = new BlockingCollection<Dictionary<string, string>>();
        readonly BlockingCollection<string> printed = new BlockingCollection<string>();
        readonly StringBuilder log = new StringBuilder();
        string settings;

        public ConnectorProcess()
        {
            listener.Start();
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.ArgumentList.Add(ProgramPath);
            info.Environment["BTOE_SERVICE_PORT"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) printed.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var accepted = listener.AcceptTcpClientAsync();
            Assert.True(accepted.Wait(Timeout), "the connector did not link up" + Log);
            NetworkStream stream = accepted.Result.GetStream();
            service = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            new Thread(() => Receive(new StreamReader(stream))) { IsBackground = true }.Start();
        }

        /// <summary>A connector with the given Settings whose client signed in after the typed lines.</summary>
        public static ConnectorProcess SignedIn(string settings, params string[] typed)
        {
            ConnectorProcess connector = new ConnectorProcess();
            connector.Send(settings);
            foreach (string line in typed)
                connector.Type(line);
            connector.Type("signin sip:alice@example.test");
            connector.Expect("Register");
            connector.ExpectPrinted("client SignedIn");
            connector.ExpectLogged("Conversations count");
            return connector;
        }

        /// <summary>What the last Expect passed over on its way to the message it found.</summary>
        public List<Dictionary<string, string>> Skipped { get; private set; } = new List<Dictionary<string, string>>();

        string Log
        {
            get { lock (log) return "\n--- connector's log:\n" + log; }
        }

        /// <summary>A line from the service.</summary>
        public void Send(string line)
        {
            if (line.StartsWith("APP operation=Settings"))
                settings = line;
            service.WriteLine(line);
        }

        /// <summary>A line typed in the Lync stand-in.</summary>
        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>The next message with the operation and the key=value fields, passing over the others.</summary>
        public Dictionary<string, string> Expect(string operation, params string[] fields)
        {
            Skipped = new List<Dictionary<string, string>>();
            while (true)
            {
                if (!received.TryTake(out Dictionary<string, string> msg, Timeout))
                    Assert.Fail($"no {operation} {string.Join(" ", fields)}; passed over:\n{string.Join("\n", Skipped.Select(Describe))}{Log}");
                if (msg.GetValueOrDefault("operation") == operation && fields.All(f => msg.Contains(Field(f))))
                    return msg;
                Skipped.Add(msg);
            }
        }

        /// <summary>
        /// Everything sent before this point: the Settings again make the connector answer
        /// OnAudioDeviceChanged after what it was doing, and what came before that is returned.
        /// </summary>
        public List<Dictionary<string, string>> Settle()
        {
            Send(settings);
            Expect("OnAudioDeviceChanged");
            return Skipped;
        }

        /// <summary>Waits for the stand-in to print a line that starts with the text; what it printed before is passed over.</summary>
        public void ExpectPrinted(string text)
        {
            List<string> passed = new List<string>();
            while (true)
            {
                if (!printed.TryTake(out string line, Timeout))
                    Assert.Fail($"not printed: {text}; printed:\n{string.Join("\n", passed)}{Log}");
                if (line.StartsWith(text))
                    return;
                passed.Add(line);
            }
        }

        /// <summary>
        /// Waits for the connector to log the text. Register is posted before the connector follows the client's
        /// conversations, so a call typed before it logs their count could go unnoticed.
        /// </summary>
        void ExpectLogged(string text)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                lock (log)
                {
                    if (log.ToString().Contains(text))
                        return;
                }
                if (watch.Elapsed > Timeout)
                    Assert.Fail("not logged: " + text + Log);
                Thread.Sleep(50);
            }
        }

        public int WaitForExit()
        {
            Assert.True(process.WaitForExit(Timeout), "the connector did not end" + Log);
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
            listener.Stop();
        }

        static KeyValuePair<string, string> Field(string field)
        {
            string[] kv = field.Split('=', 2);
            return new KeyValuePair<string, string>(kv[0], kv[1]);
        }

        static string Describe(Dictionary<string, string> msg)
        {
            return string.Join(" ", msg.Select(kv => kv.Key + "=" + kv.Value));
        }

        void Receive(StreamReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] fields = line.Split('\t');
                Dictionary<string, string> msg = new Dictionary<string, string> { ["command"] = fields[0] };
                foreach (string field in fields.Skip(1))
                {
                    KeyValuePair<string, string> kv = Field(field);
                    msg[kv.Key] = kv.Value;
                }
                received.Add(msg);
            }
            received.CompleteAdding();
        }
    }
}
