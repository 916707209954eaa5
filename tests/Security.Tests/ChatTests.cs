/*
 * Runs the chat program as processes chained through an encrypting and a decrypting relay, then
 * checks the lines each side printed. Also joins Chat objects on a loopback port in-process and
 * checks the book copies each transfer wrote. The in-process tests run inside a fresh working
 * folder holding the book, because the copies are read back by relative name. Transfer connects a
 * server and a client and runs the given transfer method on both. The early-stop test plays the
 * peer with a raw socket.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Encryption.Cipher;
using Xunit;
using Chat = Encryption.Chat.Program;

namespace Security.Tests
{
    public class ChatTests
    {
        private const string Digits = "12345678901234567890123456789012345678901234567890";

        [Fact]
        public void ChatTalksThroughTwoRelays()
        {
            // ports[0] is the chat server, ports[1] the decrypting relay aimed at it, and ports[2]
            // the encrypting relay aimed at that. Each process starts only once the one it points
            // to listens, and the client joins the encrypting end.
            int[] ports = { Processes.FreePort(), Processes.FreePort(), Processes.FreePort() };
            Process server = Processes.Start("Chat.exe", ports[0].ToString());
            Process decrypt = null, encrypt = null, client = null;
            try
            {
                Processes.WaitListening(ports[0]);
                decrypt = Processes.Start("EncryptionCipher.exe", "-d " + ports[1] + " 127.0.0.1 " + ports[0]);
                Processes.WaitListening(ports[1]);
                encrypt = Processes.Start("EncryptionCipher.exe", "-e " + ports[2] + " 127.0.0.1 " + ports[1]);
                Processes.WaitListening(ports[2]);
                client = Processes.Start("Chat.exe", "127.0.0.1 " + ports[2]);
                Assert.True(client.WaitForExit(30000) && server.WaitForExit(30000));
                // Trim drops the '\r' that is left when lines end in \r\n.
                string[] heard = server.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Trim()).ToArray();
                string[] answered = client.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Trim()).ToArray();
                // Each of the 12 numbered messages must show up exactly three times on each side:
                // as "C<i> > " plus Digits at the server, and as "S<i> > " plus Digits at the
                // client.
                for (int i = 1; i <= 12; i++)
                {
                    Assert.Equal(3, heard.Count(l => l == "C" + i + " > " + Digits));
                    Assert.Equal(3, answered.Count(l => l == "S" + i + " > " + Digits));
                }
            }
            finally
            {
                foreach (Process process in new[] { client, encrypt, decrypt, server })
                    if (process != null) Processes.End(process);
            }
        }

        // Runs the body in a fresh working folder that holds the book
        private static void InBookFolder(Action body)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TheCountOfMonteCristo.txt"), Path.Combine(folder, "TheCountOfMonteCristo.txt"));
            string home = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                body();
            }
            finally
            {
                // The working directory is restored before the folder is deleted, so the deleted
                // folder is never left as the current one.
                Environment.CurrentDirectory = home;
                Directory.Delete(folder, true);
            }
        }

        // A server and a client joined on a free port run the transfer, each on its own thread; every
        // copy they write must hold the book's lines, without the end marker
        private static void Transfer(Action<Chat, int> run, int copies)
        {
            InBookFolder(() =>
            {
                int port = Processes.FreePort();
                Chat server = new Chat(), client = new Chat();
                // ConnectAsServer runs on a task so that the client can connect; Wait then
                // rethrows any failure of the accept.
                Task accept = Task.Run(() => server.ConnectAsServer(port.ToString()));
                Processes.WaitListening(port);
                client.ConnectAsClient("127.0.0.1", port.ToString());
                accept.Wait();
                // The server side gets 1 and the client side gets 2, and both must finish within
                // 10 seconds.
                Assert.True(Task.WaitAll(new[] { Task.Run(() => run(server, 1)), Task.Run(() => run(client, 2)) }, 10000));
                server.CloseConnection();
                client.CloseConnection();
                // Empty lines of the book are left out of what each copy must hold; the copies are
                // numbered from 1 up to the count given.
                string[] book = File.ReadAllLines("TheCountOfMonteCristo.txt").Where(l => l != "").ToArray();
                for (int i = 1; i <= copies; i++)
                    Assert.Equal(book, File.ReadAllLines("TheCountOfMonteCristo.txt_copy" + i + ".txt"));
            });
        }

        [Fact]
        public void PlainTransfersCopyTheBook()
        {
            Transfer((p, tipo) => p.run(tipo), 1);
            Transfer((p, tipo) => p.run1(tipo), 3);
            Transfer((p, tipo) => p.run2(tipo), 4);
        }

        [Fact]
        public void EncryptedTransfersCopyTheBook()
        {
            Transfer((p, tipo) => p.run1Encrypt(tipo), 3);
            Transfer((p, tipo) => p.run2Encrypt(tipo), 4);
        }

        // The peer sends one line and stops sending before the end marker: the receive must end
        // with that line copied, and the transfer go on to send the book
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReceiveEndsWhenThePeerStopsSendingEarly(bool encrypted)
        {
            InBookFolder(() =>
            {
                int port = Processes.FreePort();
                Chat server = new Chat();
                Task accept = Task.Run(() => server.ConnectAsServer(port.ToString()));
                Processes.WaitListening(port);
                TcpClient peer = new TcpClient("127.0.0.1", port);
                accept.Wait();
                Processes.Writer(peer).WriteLine(encrypted ? Cipher.Encrypt("early") : "early");
                // Shutting down only the send half gives the server end of stream with no end
                // marker.
                peer.Client.Shutdown(SocketShutdown.Send);
                Task receive = Task.Run(() => { if (encrypted) server.run1Encrypt(1); else server.run1(1); });
                bool ended = receive.Wait(10000);
                server.CloseConnection();
                peer.Close();
                // This is checked after cleanup, so the sockets close even when the receive hangs.
                Assert.True(ended);
                Assert.Equal(new[] { "early" }, File.ReadAllLines("TheCountOfMonteCristo.txt_copy1.txt"));
            });
        }
    }
}
