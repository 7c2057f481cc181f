using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SlimServer
{
    /// <summary>
    /// Stand-in for the Slim Server (SqueezeCenter) command-line interface, the server that commands
    /// the Squeezebox players. It answers only the commands that the plug-in sends, from a players
    /// file read anew for each command: one player a line, tab-separated id, name, first display
    /// line, second display line.
    /// Usage: mono SlimServer.exe PLAYERS-FILE [PORT]
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            start(args[0], args.Length > 1 ? Int32.Parse(args[1]) : 9090);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port (0: any free one), each client served on its own thread;
        /// returns the port.
        /// </summary>
        public static int start(string playersFile, int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client, playersFile)) { IsBackground = true }.Start();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void serve(TcpClient client, string playersFile)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream());
                string request;
                while ((request = reader.ReadLine()) != null)
                {
                    writer.WriteLine(answer(request, playersFile));
                    writer.Flush();
                }
            }
            catch (IOException)
            {
            }
            client.Close();
        }

        /// <summary>
        /// The request's words with each ? replaced by its value, or the request itself where it is
        /// no command of the plug-in's.
        /// </summary>
        private static string answer(string request, string playersFile)
        {
            string[] words = request.Split(' ').Select(Uri.UnescapeDataString).ToArray();
            // This file is read again for every command, so a test that rewrites it changes the
            // answers at once; the real server reports its connected players instead.
            string[][] players = File.ReadAllLines(playersFile).Select(line => line.Split('\t'))
                .Where(fields => fields.Length >= 4).ToArray();
            string[] player = players.FirstOrDefault(fields => fields[0] == words[0]);
            int index;
            if (request == "player count ?")
            {
                words[2] = "" + players.Length;
            }
            else if (words.Length == 4 && words[0] == "player" && words[3] == "?"
                && Int32.TryParse(words[2], out index) && index >= 0 && index < players.Length
                && (words[1] == "id" || words[1] == "name"))
            {
                words[3] = players[index][words[1] == "id" ? 0 : 1];
            }
            else if (words.Length == 4 && player != null && words[1] == "displaynow" && words[2] == "?" && words[3] == "?")
            {
                words[2] = player[2];
                words[3] = player[3];
            }
            else
            {
                return request;
            }
            return string.Join(" ", words.Select(Uri.EscapeDataString));
        }
    }
}
