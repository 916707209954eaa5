/*
 * Starts EncryptionCipher.exe relays with a mode, the port to listen on, and the host and port to
 * connect to, while the test plays the client and the server. A -e relay must encrypt what passes
 * from client to server and decrypt the way back, and -d does the reverse. "exit" must be
 * forwarded before both sides close. When a side goes away, alone, chained or both at once, the
 * relays must close both ends and exit with 0. Too few arguments must end the relay.
 */
extern alias Relay;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Relay::Encryption.Cipher;
using Xunit;

namespace Security.Tests
{
    public class RelayTests
    {
        // The test plays the server, starts the relay and connects to it as the client
        private static Process Relay(string mode, out TcpClient client, out TcpClient server)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = Processes.FreePort();
            // The server listener's port, picked by the system, becomes the relay's target.
            Process relay = Processes.Start("EncryptionCipher.exe", mode + " " + port + " 127.0.0.1 " + ((IPEndPoint)listener.LocalEndpoint).Port);
            Processes.WaitListening(port);
            client = new TcpClient("127.0.0.1", port);
            // Accept comes after the client joins. The listener is stopped only once the relay's
            // connection to it is taken, and that connection stays open.
            server = listener.AcceptTcpClient();
            listener.Stop();
            return relay;
        }

        [Theory]
        [InlineData("-e")]
        [InlineData("-d")]
        public void RelayEncryptsItsSide(string mode)
        {
            TcpClient client, server;
            Process relay = Relay(mode, out client, out server);
            try
            {
                // With -e the client speaks plain text and the server sees it encrypted; with -d
                // it is the reverse. For -e, the client writes "hello" and the server must read
                // Cipher.Encrypt("hello"). That line, written back, must reach the client as
                // "hello".
                string clientHello = mode == "-d" ? Cipher.Encrypt("hello") : "hello";
                string serverHello = mode == "-e" ? Cipher.Encrypt("hello") : "hello";
                Processes.Writer(client).WriteLine(clientHello);
                Assert.Equal(serverHello, Processes.Reader(server).ReadLine());
                Processes.Writer(server).WriteLine(serverHello);
                Assert.Equal(clientHello, Processes.Reader(client).ReadLine());
            }
            finally
            {
                Processes.End(relay);
            }
        }

        [Fact]
        public void ExitIsForwardedThenTheRelayClosesAndEnds()
        {
            TcpClient client, server;
            Process relay = Relay("-e", out client, out server);
            try
            {
                // One reader is kept for the server side, since a StreamReader may buffer past the
                // line it returns.
                StreamReader fromServer = Processes.Reader(server);
                Processes.Writer(client).WriteLine("exit");
                Assert.Equal(Cipher.Encrypt("exit"), fromServer.ReadLine());
                // Null lines mean the relay closed both connections after forwarding exit.
                Assert.Null(fromServer.ReadLine());
                Assert.Null(Processes.Reader(client).ReadLine());
                Assert.True(relay.WaitForExit(10000));
                Assert.Equal(0, relay.ExitCode);
            }
            finally
            {
                Processes.End(relay);
            }
        }

        // Relay -d and relay -e joined as in the chain; when the client or the server goes away without
        // "exit", the end marker passes between the relays, the other side is closed and both relays end
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ChainedRelaysCloseWhenOneSideGoesAway(bool clientGoes)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int decryptPort = Processes.FreePort(), encryptPort = Processes.FreePort();
            // The chain runs from the client through the encrypting relay and the decrypting relay
            // to the test's listener as server, as in the chat test.
            Process decrypt = Processes.Start("EncryptionCipher.exe", "-d " + decryptPort + " 127.0.0.1 " + ((IPEndPoint)listener.LocalEndpoint).Port);
            Process encrypt = null;
            try
            {
                Processes.WaitListening(decryptPort);
                encrypt = Processes.Start("EncryptionCipher.exe", "-e " + encryptPort + " 127.0.0.1 " + decryptPort);
                Processes.WaitListening(encryptPort);
                TcpClient client = new TcpClient("127.0.0.1", encryptPort);
                TcpClient server = listener.AcceptTcpClient();
                Processes.Writer(client).WriteLine("hello");
                Assert.Equal("hello", Processes.Reader(server).ReadLine());
                (clientGoes ? client : server).Close();
                StreamReader other = Processes.Reader(clientGoes ? server : client);
                // Reading until null waits for the relays to close the other side.
                while (other.ReadLine() != null) { }
                Assert.True(decrypt.WaitForExit(10000) && encrypt.WaitForExit(10000));
                Assert.Equal(0, decrypt.ExitCode);
                Assert.Equal(0, encrypt.ExitCode);
            }
            finally
            {
                listener.Stop();
                foreach (Process process in new[] { encrypt, decrypt })
                    if (process != null) Processes.End(process);
            }
        }

        // Both sides going away at once: the two receive threads close the relay together, and it
        // still ends cleanly
        [Fact]
        public void BothSidesGoingAwayAtOnceEndTheRelay()
        {
            TcpClient client, server;
            Process relay = Relay("-d", out client, out server);
            try
            {
                Processes.Writer(client).WriteLine(Cipher.Encrypt("hello"));
                Assert.Equal("hello", Processes.Reader(server).ReadLine());
                // Both sides close back to back, so the relay sees both ends go away together.
                server.Close();
                client.Close();
                Assert.True(relay.WaitForExit(10000));
                Assert.Equal(0, relay.ExitCode);
            }
            finally
            {
                Processes.End(relay);
            }
        }

        [Fact]
        public void WithoutFourArgumentsTheRelayEndsAtOnce()
        {
            Process relay = Processes.Start("EncryptionCipher.exe", "-e 1");
            try
            {
                Assert.True(relay.WaitForExit(10000));
                // Only two arguments are given; the relay must print exactly five dots and end
                // within 10 seconds.
                Assert.Equal(".....", relay.StandardOutput.ReadToEnd().Trim());
            }
            finally
            {
                Processes.End(relay);
            }
        }
    }
}
