/*
 * Polls a Slim Server command-line interface over TCP for what each player's display shows, and
 * hands those lines out on request. The constructor loads host, port and polling interval from the
 * INI settings, then starts displayNowThread. That thread connects, builds the player list with
 * getPlayers and keeps asking each player for its two display lines. The thread replaces the
 * shared players array and server socket, while function1 and function2 read them from the
 * caller's thread. Every query writes one line and reads one line, so commands must stay in order
 * on the single connection.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;
using System.Web;

namespace ssplugin
{
    public class LCDSmartie
    {
        /// <summary>
        /// Floor for refreshRate in milliseconds; a configured value below this, such as 50, is
        /// raised to 100.
        /// </summary>
        private const int minRefreshRate = 100;

        /// <summary>
        /// Last raw replies from the id and name queries in getPlayers; nothing else in this class
        /// reads them.
        /// </summary>
        private string playerIdResponse = "";

        private string playerNameResponse = "";

        private string host = "127.0.0.1";

        private int port = 9090;

        private int refreshRate = 500;

        /// <summary>
        /// Starts with two null slots, so function1 and function2 report a status text until
        /// getPlayers fills in real players.
        /// </summary>
        private Player[] players = new Player[2];

        /// <summary>
        /// Replaced by newSocket when the thread starts and after every failure; its Connected flag
        /// picks the thread's branch and the status text callers see.
        /// </summary>
        private Socket server = new Socket(AddressFamily.InterNetwork,
                                   SocketType.Stream,
                                   ProtocolType.Tcp);

        public LCDSmartie()
        {
            // Each setting is read from the Slim Server section; an empty or missing value keeps
            // the field default and writes it back, so the file gains the entry.
            string tmp;
            tmp = ssplugin.Config.getKeyValue("Slim Server", "Host");
            if (tmp != null && tmp.Length > 0)
            {
                host = tmp;
            }
            else
            {
                ssplugin.Config.writeValue("Slim Server", "Host", host);
            }

            tmp = ssplugin.Config.getKeyValue("Slim Server", "Port");
            if (tmp != null && tmp.Length > 0)
            {
                Int32.TryParse(tmp, out port);
            }
            else
            {
                ssplugin.Config.writeValue("Slim Server", "Port", ""+port);
            }

            tmp = ssplugin.Config.getKeyValue("Slim Server", "RefreshRate");
            if (tmp != null && tmp.Length > 0)
            {
                Int32.TryParse(tmp, out refreshRate);
            }
            else
            {
                ssplugin.Config.writeValue("Slim Server", "RefreshRate", ""+refreshRate);
            }

            // Applied after parsing, so any configured value, including one parsed as 0, still
            // leaves at least 100 ms between polls.
            if (refreshRate < minRefreshRate)
            {
                refreshRate = minRefreshRate;
            }

            // Started last, once host, port and refreshRate are final; as a background thread it
            // does not keep the process alive on exit.
            Thread thread = new Thread(new ThreadStart(displayNowThread));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Returns the first IPv4 address, because the sockets here are created for InterNetwork
        /// only; a name with no IPv4 result throws.
        /// </summary>
        private IPAddress host2IPAddress(String host)
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(host);
            IPAddress[] addresses = Array.FindAll(hostEntry.AddressList, address => address.AddressFamily == AddressFamily.InterNetwork);
            if (addresses.Length > 0)
            {
                return addresses[0];
            }
            else
            {
                throw new Exception("dns lookup failed");
            }
        }

        /// <summary>
        /// Flushes so the command actually leaves the buffer, then blocks for one reply line,
        /// bounded by the socket's 5000 ms receive timeout.
        /// </summary>
        private string sendCommand(StreamWriter streamWriter, StreamReader streamReader, string cmd)
        {
            streamWriter.WriteLine(cmd);
            streamWriter.Flush();
            string response = streamReader.ReadLine().Trim();
            return response;
        }

        /// <summary>
        /// Splits on spaces first and URL-decodes afterwards, so a field sent as Hello%20World
        /// stays one token and becomes Hello World.
        /// </summary>
        private string[] splitResponse(String response)
        {
            string[] tokens = response.Split(' ');
            for (int i = 0; i < tokens.Length; i++)
            {
                tokens[i] = HttpUtility.UrlDecode(tokens[i]);
            }
            return tokens;
        }

        private Socket newSocket()
        {
            Socket serverSock = new Socket(AddressFamily.InterNetwork,
                                   SocketType.Stream,
                                   ProtocolType.Tcp);
            serverSock.ReceiveTimeout = 5000;
            return serverSock;
        }

        private void getPlayers(StreamWriter streamWriter, StreamReader streamReader)
        {
            try
            {
                string countResp = sendCommand(streamWriter, streamReader, "player count ?");
                string[] tokens = countResp.Split(' ');
                int numPlayers = 0;
                // A reply like player count 2 has three tokens and yields 2; any other shape
                // leaves the count at 0 and empties the list.
                if (tokens.Length == 3)
                {
                    string numPlayersToken = tokens[2];
                    Int32.TryParse(numPlayersToken, out numPlayers);
                }

                players = new Player[numPlayers];
                if (numPlayers > 0)
                {

                    string playerId, playerName;
                    for (int i = 0; i < numPlayers; i++)
                    {
                        playerId = string.Empty;
                        playerName = string.Empty;
                        playerIdResponse = sendCommand(streamWriter, streamReader, "player id " + i + " ?");
                        tokens = playerIdResponse.Split(' ');
                        // A player whose id or name reply does not split into exactly four tokens
                        // keeps a null slot, which the callers skip.
                        if (tokens.Length == 4)
                        {
                            playerId = tokens[3];
                            playerNameResponse = sendCommand(streamWriter, streamReader, "player name " + i + " ?");
                            tokens = playerNameResponse.Split(' ');
                            if (tokens.Length == 4)
                            {
                                playerName = tokens[3];
                                players[i] = new Player(playerName, i, playerId);
                            }
                        }
                    }
                }

            }
            catch(System.Net.Sockets.SocketException e)
            {
                // Only socket errors are handled here; other exceptions reach the handlers in
                // displayNowThread, which reset the connection.
                Console.WriteLine("Failed to invoke slim server.");
                Console.WriteLine(e.ToString());
            }
        }

        private void updatePlayerDisplayNow(StreamWriter streamWriter, StreamReader streamReader, Player player)
        {
            // Null slots and null ids are skipped; a reply with fewer than four tokens keeps the
            // player's previous lines.
            if (player != null && player.id != null)
            {
                string response = sendCommand(streamWriter, streamReader, player.id + " displaynow ? ?");
                string[] tokens = splitResponse(response);
                if (tokens.Length >= 4)
                {
                    player.firstLine = tokens[2];
                    player.secondLine = tokens[3];
                }
            }
        }

        public void displayNowThread()
        {
            try
            {
                IPAddress ipAddress;
                try
                {
                    // A host that is not an IP literal goes through DNS; if that also fails, the
                    // outer handler logs it and the thread ends.
                    ipAddress = System.Net.IPAddress.Parse(host);
                }
                catch
                {
                    ipAddress = host2IPAddress(host);
                }

                IPEndPoint hostEP = new IPEndPoint(ipAddress, port);
                NetworkStream netStream = null;
                StreamWriter streamWriter = null;
                StreamReader streamReader = null;
                server = newSocket();

                int numIterations = 0;

                // Each pass polls a live connection or tries to connect, then waits refreshRate
                // ms; a failed connect waits 10 s instead.
                while (true)
                {
                    if (server.Connected)
                    {
                        numIterations++;
                        try
                        {
                            // With the default 500 ms interval, the player list is refreshed about
                            // every 5 s (every tenth pass), while display lines are polled on
                            // every pass.
                            if (numIterations % 10 == 0)
                            {
                                getPlayers(streamWriter, streamReader);
                            }
                            for (int i = 0; i < players.Length; i++)
                            {
                                updatePlayerDisplayNow(streamWriter, streamReader, players[i]);
                            }
                        }
                        catch (Exception e)
                        {
                            /**
                             * On error, attempt to destroy our socket in the hop that 
                             * creating a new one will fully reconnect to the server
                             * and clear out all of our state.
                             */
                            try
                            {
                                // A fresh socket reports Connected as false, so the next pass goes
                                // through the connect branch and rebuilds the streams and player
                                // list.
                                server.Close();
                                server = newSocket();
                            }
                            catch { }

                            Console.WriteLine("Failed to invoke slim server.");
                            Console.WriteLine(e.ToString());                            
                            players = new Player[0];
                        }
                    }
                    else
                    {
                        try
                        {
                            server.Connect(hostEP);
                            netStream = new NetworkStream(server);
                            streamWriter = new StreamWriter(netStream);
                            streamReader = new StreamReader(netStream);
                            getPlayers(streamWriter, streamReader);
                        }
                        catch (Exception e)
                        {
                            /**
                             * On error, attempt to destroy our socket in the hop that 
                             * creating a new one will fully reconnect to the server
                             * and clear out all of our state.
                             */
                            try
                            {
                                server.Close();
                            }
                            catch { }
                            server = newSocket(); 
                            
                            players = new Player[0];
                            Console.WriteLine("Unable to connect to slim server.");
                            Console.WriteLine(e.ToString());
                            // Waits 10 s before the next attempt, so an unreachable server is not
                            // retried in a tight loop.
                            Thread.Sleep(10000);
                            continue;
                        }
                    }
                    Thread.Sleep(refreshRate);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to connect to slim server");
                Console.WriteLine(e.ToString());
            }
        }

        public string function1(string playerIndex, String param2)
        {
            // A non-numeric index parses to 0, so the first player is used; an index past the
            // list, a null slot or an empty first line falls through to a status text.
            int playerIndexInt = 0;
            Int32.TryParse(playerIndex, out playerIndexInt);
            if (players.Length > playerIndexInt && 
                players[playerIndexInt] != null && 
                players[playerIndexInt].firstLine.Length > 0)
            {
                return players[playerIndexInt].firstLine;
            }
            else
            {
                // Reports no player while connected but without data, and no server while the
                // socket is not connected.
                if (server.Connected)
                {
                    return "no player";
                }
                else
                {
                    return "no server";
                }
            }
        }

        public string function2(string playerIndex, String param2)
        {
            int playerIndexInt = 0;
            Int32.TryParse(playerIndex, out playerIndexInt);
            
            // Same checks as function1, applied to the second display line.
            if (players.Length > playerIndexInt && 
                players[playerIndexInt] != null && 
                players[playerIndexInt].secondLine.Length > 0)
            {
                return players[playerIndexInt].secondLine;
            }
            else
            {
                if (server.Connected)
                {
                    return "no player";
                }
                else
                {
                    return "no server";
                }
            }
        }

        public int GetMinRefreshInterval()
        {
            // Fixed at 300, independent of the configured polling interval refreshRate.
            return 300;
        }

        public string function3(string input, String param2)
        {
            // Keeps only the low seven bits of each character, e.g. é (0xE9) becomes i (0x69), so
            // every output character falls in the 0 to 127 range.
            char[] inputArray = input.ToCharArray();

            for (int i = 0; i < input.Length; i++)
            {
                inputArray[i] = (char)(inputArray[i] & 0x7f);
            }

            return new String(inputArray);
        }

    }

}
