/*
 * Tests drive the plug-in against the in-process SlimServer on loopback, which answers from a
 * temporary players file. Setup writes two players for each test and teardown deletes the file.
 * startPlugin points the plug-in's config at a port before construction. Because display lines
 * only change after the plug-in polls, assertions on them go through waitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NUnit.Framework;

namespace ssplugin.tests
{
    public class LCDSmartieTests
    {
        private string playersFile;

        [SetUp]
        public void writePlayers()
        {
            playersFile = Path.GetTempFileName();
            File.WriteAllLines(playersFile, new[]
            {
                "00:04:20:aa:bb:01\tLiving Room\tNow Playing (1 of 3)\tCafé del Mar: Ibiza",
                "00:04:20:aa:bb:02\tKitchen\tBjörk\tHyperballad"
            });
        }

        [TearDown]
        public void deletePlayers()
        {
            File.Delete(playersFile);
        }

        private static LCDSmartie startPlugin(int port)
        {
            // These keys are written before the constructor runs, since the constructor reads them
            // and fills in any that are empty.
            Config.writeValue("Slim Server", "Host", "127.0.0.1");
            Config.writeValue("Slim Server", "Port", "" + port);
            Config.writeValue("Slim Server", "RefreshRate", "100");
            return new LCDSmartie();
        }

        private static void waitFor(string expected, Func<string> actual)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 50 ms for up to 20 s, then asserts once more so that a timeout fails
            // showing the last value seen.
            while (actual() != expected && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(50);
            }
            Assert.AreEqual(expected, actual());
        }

        /// <summary>Notes whether the first thread that writes a line is a background thread.</summary>
        private class ThreadKindWriter : StringWriter
        {
            public bool? background;

            public override void WriteLine(string value)
            {
                // The ?? keeps the first writer's kind, so later lines cannot change it; the text
                // itself is dropped.
                background = background ?? Thread.CurrentThread.IsBackground;
            }
        }

        [Test]
        public void startWritesDefaultsForAbsentKeys()
        {
            Config.writeValue("Slim Server", "Host", "");
            Config.writeValue("Slim Server", "Port", "");
            Config.writeValue("Slim Server", "RefreshRate", "");
            new LCDSmartie();
            Assert.AreEqual("127.0.0.1", Config.getKeyValue("Slim Server", "Host"));
            Assert.AreEqual("9090", Config.getKeyValue("Slim Server", "Port"));
            Assert.AreEqual("500", Config.getKeyValue("Slim Server", "RefreshRate"));
        }

        [Test]
        public void displayLinesOfEachPlayerFollowTheServer()
        {
            // Port 0 makes the server take any free port, and start returns that port.
            LCDSmartie plugin = startPlugin(SlimServer.Program.start(playersFile, 0));
            waitFor("Now Playing (1 of 3)", () => plugin.function1("0", ""));
            waitFor("Café del Mar: Ibiza", () => plugin.function2("0", ""));
            waitFor("Björk", () => plugin.function1("1", ""));
            waitFor("Hyperballad", () => plugin.function2("1", ""));
            // Index 2 lies past the file's two players, so there is no player to show.
            Assert.AreEqual("no player", plugin.function1("2", ""));
            Assert.AreEqual("no player", plugin.function2("2", ""));

            // The server rereads the file for each command, so the rewritten Kitchen line reaches
            // the plug-in without a restart.
            File.WriteAllLines(playersFile, new[] { File.ReadAllLines(playersFile)[0], "00:04:20:aa:bb:02\tKitchen\tÀ la carte\tNew Song" });
            waitFor("À la carte", () => plugin.function1("1", ""));
            waitFor("New Song", () => plugin.function2("1", ""));
        }

        [Test]
        public void noServerUntilOneListensOnThePort()
        {
            // Binding port 0 finds a free port; stopping the listener leaves nothing on it until
            // the server starts.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            ThreadKindWriter output = new ThreadKindWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            LCDSmartie plugin = startPlugin(port);
            Assert.AreEqual("no server", plugin.function1("0", ""));
            Assert.AreEqual("no server", plugin.function2("0", ""));

            SlimServer.Program.start(playersFile, port);
            waitFor("Now Playing (1 of 3)", () => plugin.function1("0", ""));
            Console.SetOut(console);
            // A null here, meaning no line was written, fails the assertion too.
            Assert.AreEqual(true, output.background, "the plug-in's thread would keep the host from exiting");
        }

        [Test]
        public void function3CutsEachCharacterToSevenBits()
        {
            // é is 0xE9; keeping its low seven bits gives 0x69, which is i.
            Assert.AreEqual("Cafi", new LCDSmartie().function3("Café", ""));
        }
    }
}
