using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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
                string[] heard = server.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Trim()).ToArray();
                string[] answered = client.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Trim()).ToArray();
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

        // A server and a client joined on a free port run the transfer, each on its own thread, in a
        // folder holding the book; every copy they write must hold the book's lines
        private static void Transfer(Action<Chat, int> run, int copies)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TheCountOfMonteCristo.txt"), Path.Combine(folder, "TheCountOfMonteCristo.txt"));
            string home = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                int port = Processes.FreePort();
                Chat server = new Chat(), client = new Chat();
                Task accept = Task.Run(() => server.ConnectAsServer(port.ToString()));
                Processes.WaitListening(port);
                client.ConnectAsClient("127.0.0.1", port.ToString());
                accept.Wait();
                Assert.True(Task.WaitAll(new[] { Task.Run(() => run(server, 1)), Task.Run(() => run(client, 2)) }, 10000));
                server.CloseConnection();
                client.CloseConnection();
                string[] book = File.ReadAllLines("TheCountOfMonteCristo.txt").Where(l => l != "").Concat(new[] { "exit11" }).ToArray();
                for (int i = 1; i <= copies; i++)
                    Assert.Equal(book, File.ReadAllLines("TheCountOfMonteCristo.txt_copy" + i + ".txt"));
            }
            finally
            {
                Environment.CurrentDirectory = home;
                Directory.Delete(folder, true);
            }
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
    }
}
