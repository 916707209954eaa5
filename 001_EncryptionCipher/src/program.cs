/*
 * Relays lines of text between one accepted TCP client and one outbound TCP server connection,
 * shifting each character by a fixed key on one side. Two relays in opposite modes can therefore
 * carry an encoded link between plain endpoints. Main picks the mode, and ConectToClient waits for
 * the client before dialing the server. run then starts one reader thread per connection; each
 * reader converts lines in UpdateLog* and forwards them through SendMessageTo*. Both threads share
 * the Encrypt and connected flags, and the synchronized close methods and RunClosed tear down both
 * sides, telling the peer relay with an encoded "endsdecrypt" line.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Encryption.Cipher
{
    public class Program
    {
        /// <summary>
        /// Outbound connection state, set up by ConectToServer; the reader is created later on the
        /// receiving thread.
        /// </summary>
        private StreamWriter swSenderServer;
        private StreamReader srReceiverServer;
        private TcpClient tcpServer;
        private bool connectedServer;
        private Thread thrMessagingServer;

        /// <summary>
        /// State for the single connection accepted on the listening port; the listener is kept so
        /// CloseClientConnection can stop it.
        /// </summary>
        private StreamWriter swSenderClient;
        private StreamReader srReceiverClient;
        private TcpClient tcpClient;
        private bool connectedClient;
        private Thread thrMessagingClient;
        private TcpListener tlsClient;
        /// <summary>
        /// True (-e) means the server link carries shifted text and the client link plain text;
        /// false (-d) swaps those roles.
        /// </summary>
        private bool encrypt = false;


        public Program()
        {

        }

        public bool Encrypt
        {
            get
            {
                return encrypt;
            }

            set
            {
                encrypt = value;
            }
        }

        /// <summary>
        /// Both strings are parsed first, so an invalid address or port throws before
        /// connectedServer is set.
        /// </summary>
        public void ConectToServer(string ip, string port)
        {
            tcpServer = new TcpClient();
            tcpServer.Connect(IPAddress.Parse(ip), int.Parse(port));

            Console.WriteLine("Connected to {0} : {1} ", ip, port);
            connectedServer = true;
            swSenderServer = new StreamWriter(tcpServer.GetStream());
        }

        /// <summary>
        /// Blocks until one client connects and only then dials the server, so both connections
        /// exist before run starts the readers.
        /// </summary>
        public void ConectToClient(string port, string serverIp, string serverPort)
        {
            tlsClient = new TcpListener(int.Parse(port));
            tlsClient.Start();
            tcpClient = tlsClient.AcceptTcpClient();
            Console.WriteLine("Connected in {0}", port);
            ConectToServer(serverIp, serverPort);
            connectedClient = true;
            swSenderClient = new StreamWriter(tcpClient.GetStream());
        }

        private void ReceiveMessagesServer()
        {
            srReceiverServer = new StreamReader(tcpServer.GetStream());
            string message;
            // The loop ends on end of stream or once the flag is cleared; an exception is
            // swallowed only if a close already cleared the flag, otherwise it escapes the thread.
            try { while (connectedServer && (message = srReceiverServer.ReadLine()) != null) { UpdateLogServer(message); } }
            catch (Exception) when (!connectedServer) { return; }
            RunClosed();
        }

        private void ReceiveMessagesClient()
        {
            srReceiverClient = new StreamReader(tcpClient.GetStream());
            string message;
            try { while (connectedClient && (message = srReceiverClient.ReadLine()) != null) { UpdateLogClient(message); } }
            catch (Exception) when (!connectedClient) { return; }
            RunClosed();
        }

        /// <summary>
        /// In -e mode, lines from the server are decoded before reaching the client; in -d mode
        /// they pass through here and SendMessageToClient encodes them.
        /// </summary>
        private void UpdateLogServer(string message)
        {
            string new_message = message;
            if (Encrypt == true) new_message = Cipher.Decrypt(message);
            // The decoded control line means the peer relay has closed, so this relay drops the
            // server link, sends its plain client a blank line and closes that too.
            if (Encrypt == true && new_message.Equals("endsdecrypt"))
            {
                CloseServerConnection();
                swSenderClient.WriteLine("\n");
                swSenderClient.Flush();
                CloseClientConnection();
            }
            else
            {
                SendMessageToClient(new_message);
                // Both the raw and decoded forms are compared, so a plain or encoded exit line
                // from the server closes the server link after it is forwarded.
                if (message.Equals("exit") || Cipher.Decrypt(message).Equals("exit")) { CloseServerConnection(); }

            }
       }

        /// <summary>
        /// Mirrors UpdateLogServer: in -d mode the client link is the encoded one, so lines are
        /// decoded here and a decoded endsdecrypt closes both sides.
        /// </summary>
        private void UpdateLogClient(string message)
        {
            string new_message = message;
            if (Encrypt == false) new_message = Cipher.Decrypt(message);
            if (Encrypt == false && new_message.Equals("endsdecrypt"))
            {
                CloseClientConnection();
                swSenderServer.WriteLine("\n");
                swSenderServer.Flush();
                CloseServerConnection();
            }

            else
            {
                SendMessageToServer(new_message);
                if (message.Equals("exit") || Cipher.Decrypt(message).Equals("exit")) { CloseClientConnection(); }
            }
            
        }

        private void SendMessageToClient(string message)
        {
            if (!connectedClient) return;
            // Only in -d mode is the client link encoded, so only then is the line shifted; for
            // example, 'A' (65) becomes 193.
            if (Encrypt == false) message = Cipher.Encrypt(message);
            swSenderClient.WriteLine(message);
            swSenderClient.Flush();

            // message may already be encoded, so both its raw and decoded forms are compared with
            // exit.
            if (message.Equals("exit") || Cipher.Decrypt(message).Equals("exit")) CloseClientConnection();
        }

        private void SendMessageToServer(string message)
        {
            if (!connectedServer) return;
            if (Encrypt == true) message = Cipher.Encrypt(message);
            swSenderServer.WriteLine(message);
            swSenderServer.Flush();
            if (message.Equals("exit") || Cipher.Decrypt(message).Equals("exit")) CloseServerConnection();
        }

        /// <summary>
        /// Synchronized locks on this instance, so the two reader threads and RunClosed cannot run
        /// a teardown at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CloseClientConnection()
        {
            Console.WriteLine("Disconnected");
            connectedClient = false;
            // Called from the client reader itself, the thread is not aborted; the close finishes
            // and that reader's loop stops on the cleared flag.
            if (thrMessagingClient != Thread.CurrentThread) thrMessagingClient.Abort();
            swSenderClient.Close();
            srReceiverClient.Close();
            tcpClient.Close();
            tlsClient.Stop();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CloseServerConnection()
        {
            Console.WriteLine("Disconnected");
            connectedServer = false;
            if (thrMessagingServer != Thread.CurrentThread) thrMessagingServer.Abort();
            swSenderServer.Close();
            tcpServer.Close();
        }

        /// <summary>
        /// A reader is started only for a connection that was opened, so without connection
        /// arguments nothing runs.
        /// </summary>
        public void run()
        {
            if (connectedServer)
            {
                thrMessagingServer = new Thread(ReceiveMessagesServer);
                thrMessagingServer.Start();
            }
            if (connectedClient)
            {
                thrMessagingClient = new Thread(ReceiveMessagesClient);
                thrMessagingClient.Start();
            }
        }

        /// <summary>
        /// Runs when a reader's stream ends; in each mode it acts only while the link toward the
        /// peer relay's opposite side is connected.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RunClosed()
        {
            // The client link is plain in -e mode: it gets a blank line and is closed, then
            // endsdecrypt is sent encoded to the server before that link closes.
            if (Encrypt == true && connectedClient == true)
            {
                swSenderClient.WriteLine("\n");
                swSenderClient.Flush();
                CloseClientConnection();
                SendMessageToServer("endsdecrypt");
                CloseServerConnection();
            }

            else if(Encrypt == false && connectedServer == true)
            {
                // In -d mode the roles swap: the plain server gets the blank line and the encoded
                // client link receives endsdecrypt.
                swSenderServer.WriteLine("\n");
                swSenderServer.Flush();
                CloseServerConnection();
                SendMessageToClient("endsdecrypt");
                CloseClientConnection();
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            Console.WriteLine(".....");
            Program p = new Program();
            // Expects the mode flag, listening port, server IP and server port; any flag other
            // than -e leaves Encrypt false.
            if (args.Length == 4)
            {
                if (args[0].Equals("-d")) p.Encrypt = false;
                else if (args[0].Equals("-e")) p.Encrypt = true;
                p.ConectToClient(args[1], args[2], args[3]);

            }
            p.run();
        }
    }


    /*
     * Simple class with constant the KEY and 2 functions 
     * for encryption or to decrypt the message accordingly
     */
    public static class Cipher
    {
        /// <summary>
        /// Encrypt adds this amount to each character code, and Decrypt subtracts it.
        /// </summary>
        public const int KEY = 128;

        public static string Encrypt(string message)
        {
            string newMessage = "";
            int newLetter;
            foreach (char letter in message)
            {
                newLetter = letter;
                // The sum is cast back to char; under C#'s default unchecked conversion, codes
                // above 65535 wrap modulo 65536, and Decrypt undoes the wrap.
                newLetter += KEY;
                newMessage += (char)(newLetter);
            }
            return newMessage;
        }

        public static string Decrypt(string message)
        {
            string newMessage = "";
            int newLetter;
            foreach (char letter in message)
            {
                newLetter = letter;
                // Reverses Encrypt, so 193 becomes 65 ('A'); a plain 'a' (97) gives -31, which
                // wraps to 65505, so decoding plain text does not throw.
                newLetter -= KEY;
                newMessage += (char)(newLetter);
        }
            return newMessage;
        }
    }
}
