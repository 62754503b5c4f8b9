// Stand-in for the desk phone's BToE service, which does not run here: a console where a person plays the
// service. It listens on 127.0.0.1, port BTOE_SERVICE_PORT (47021 when unset), prints every line the
// connector sends and sends the connector every line typed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace Melnoro.BToE.ServiceConsole
{
    class Program
    {
        static StreamWriter connector;

        static void Main(string[] args)
        {
            string port = Environment.GetEnvironmentVariable("BTOE_SERVICE_PORT");
            TcpListener listener = new TcpListener(IPAddress.Loopback, string.IsNullOrEmpty(port) ? 47021 : int.Parse(port));
            listener.Start();
            Console.WriteLine("# listening on {0}", listener.LocalEndpoint);
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    if (connector == null)
                        Console.WriteLine("# no connector linked");
                    else
                        connector.WriteLine(line);
                }
                catch (IOException)
                {
                    Console.WriteLine("# connector gone");
                }
            }
        }

        static void Serve(TcpListener listener)
        {
            while (true)
            {
                NetworkStream stream = listener.AcceptTcpClient().GetStream();
                connector = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                Console.WriteLine("# connector linked");

                StreamReader reader = new StreamReader(stream);
                string line;
                try
                {
                    while ((line = reader.ReadLine()) != null)
                        Console.WriteLine(line);
                }
                catch (IOException)
                {
                }
                Console.WriteLine("# connector gone");
            }
        }
    }
}
