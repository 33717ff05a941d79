// Stand-in for the instruments' backend server software (backendloader.exe), which can't be had:
// it listens on the loopback address at the port given by -p and answers every *IDN? line with an
// identification line that names the model given by -m, until it is killed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BackendLoader
{
    static class Program
    {
        /// <summary>
        /// Takes --enable-gui-connection -m="MODEL" [-c] -p PORT as GSDeviceController passes them.
        /// </summary>
        static int Main(string[] args)
        {
            string model = "";
            int port = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-m="))
                {
                    model = args[i].Substring(3).Trim('"');
                }
                else if (args[i] == "-p" && i + 1 < args.Length)
                {
                    int.TryParse(args[++i], out port);
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine("backendloader: cannot listen on port " + port + ": " + e.Message);
                return 1;
            }

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, model)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers the SCPI lines of one connection until the client closes it.
        /// </summary>
        static void Serve(TcpClient client, string model)
        {
            try
            {
                using (client)
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim().ToUpper() == "*IDN?")
                        {
                            writer.WriteLine("Rendalor," + model + ",0,backendloader stand-in");
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
