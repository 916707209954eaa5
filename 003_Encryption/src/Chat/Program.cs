/*
 * Runs a two-peer, line-based exchange over one TCP connection and times it. Main picks the role
 * from the argument count: with one argument it listens on that port and accepts one peer, and
 * with two it connects to an address and port. Either way, the socket's stream is wrapped once in
 * a writer and a reader, and every later method reaches them through the getters, so a Connect
 * method must run before any exchange. The send and receive helpers frame text as lines that end
 * with the sentinel line "exit11", optionally shifted through Cipher. The run methods order sends
 * and receives so the two peers' calls mirror each other, while Main itself uses only the fixed
 * ping-pong in conversation.
 */
using Encryption.Cipher;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Encryption.Chat
{
    public class Program
    {
        /// <summary>
        /// Writer over the connected socket's stream, set by either Connect method; every sender
        /// flushes it after each line so the peer's blocking ReadLine can return.
        /// </summary>
        private StreamWriter swSender;
        /// <summary>
        /// Reader over the same stream as swSender; a null from ReadLine means the peer has closed
        /// its side, and the receive loops treat that as the end.
        /// </summary>
        private StreamReader srReceiver;
        /// <summary>
        /// The connected socket in both roles: the outgoing client in ConnectAsClient or the
        /// accepted peer in ConnectAsServer.
        /// </summary>
        private TcpClient tcpServer;
        /// <summary>
        /// True once a Connect method returns and false after CloseConnection; SendMessage and
        /// SendMessageEncrypt drop lines without error while it is false.
        /// </summary>
        private Boolean connected;
        /// <summary>
        /// Created only in server mode, where it accepts a single peer.
        /// </summary>
        private TcpListener tlsClient;
        
        public Boolean Connected { get { return connected; } set { connected = value; } }
        /// <summary>
        /// Write-only setters; reads go through GetSwSender and GetSrReceiver instead.
        /// </summary>
        public StreamWriter SwSender { set { swSender = value; } }
        public StreamReader SrReceiver { set { srReceiver = value; } }


        public StreamWriter GetSwSender()
        {
            return swSender;
        }

        public StreamReader GetSrReceiver()
        {
            return srReceiver;
        }


        public void ConnectAsClient(string ip, string port)
        {
            tcpServer = new TcpClient();
            // IPAddress.Parse and Int32.Parse throw FormatException on malformed text before any
            // connection attempt, and Connect blocks until it succeeds or throws SocketException.
            tcpServer.Connect(IPAddress.Parse(ip), Int32.Parse(port));
            Connected = true;
            // Reader and writer share one NetworkStream, so traffic in both directions goes over
            // this one connection.
            SwSender = new StreamWriter(tcpServer.GetStream());
            SrReceiver = new StreamReader(tcpServer.GetStream());
        }

        public void ConnectAsServer(string port)
        {
            // This constructor listens on every local interface; for example, the argument "1234"
            // listens on port 1234.
            tlsClient = new TcpListener(Int32.Parse(port));
            tlsClient.Start();
            // Blocks until the first peer connects; this code accepts only that one peer.
            tcpServer = tlsClient.AcceptTcpClient();
            Connected = true;
            SwSender = new StreamWriter(tcpServer.GetStream());
            SrReceiver = new StreamReader(tcpServer.GetStream());
        }

        public void CloseConnection()
        {
            Console.WriteLine("Disconnected");
            // Cleared first, so any later send call returns early instead of writing to the closed
            // writer.
            Connected = false;
            // Closing the writer and reader also closes the shared network stream; tcpServer.Close
            // then releases the socket.
            GetSwSender().Close();
            GetSrReceiver().Close();
            tcpServer.Close();
        }

        /// <summary>
        /// Writes each received line to a local copy file until the sentinel or end of stream; the
        /// parameter only tells the file names apart.
        /// </summary>
        private void ReceiveMessages(String i)
        {
            // For example, i = "2" gives TheCountOfMonteCristo.txt_copy2.txt in the working
            // directory, and an existing file of that name is overwritten.
            StreamWriter swPegaOServer = new StreamWriter("TheCountOfMonteCristo.txt_copy" + i +".txt");
            Boolean teste = true;
            do {
                String strReceiv = GetSrReceiver().ReadLine();
                // The sentinel itself is not written. A source line reading exactly exit11 would
                // end the copy early, and blank lines never arrive because the senders skip them.
                if (strReceiv == null || String.Equals(strReceiv, "exit11"))
                    teste = false;
                else
                    swPegaOServer.WriteLine(strReceiv);
            } while (teste);
            // Closing flushes the buffered lines to disk; without it the tail of the copy could be
            // lost.
            swPegaOServer.Close();
        }

        /// <summary>
        /// Sends one line and flushes at once. Empty strings are dropped, so blank lines of the
        /// source file are never transmitted.
        /// </summary>
        private void SendMessage(String message)
        {
            // This local shadows the field, but it is assigned the same writer.
            StreamWriter swSender = null;
            if (!Connected) return;                     // if not connected, no send
            if (!String.Equals(message, ""))
            {
                swSender = GetSwSender();
                swSender.WriteLine(message);
                swSender.Flush();
            }
        }


        /// <summary>
        /// Same loop as ReceiveMessages, except each line is decrypted before the sentinel check,
        /// so the sender must encrypt the sentinel too, as SendMessageEncrypt does.
        /// </summary>
        private void ReceiveMessagesEncrypt(String i)
        {
            StreamWriter swPegaOServer = new StreamWriter("TheCountOfMonteCristo.txt_copy" + i +".txt");
            Boolean teste = true;
            do {
                string strReceiv = GetSrReceiver().ReadLine();
                // Decrypt is skipped for null, so end of stream still ends the loop instead of
                // iterating over a null string.
                string messDecrypt = strReceiv == null ? null : Cipher.Cipher.Decrypt(strReceiv);
                if (messDecrypt == null || String.Equals(messDecrypt, "exit11")) teste = false;
                else swPegaOServer.WriteLine(messDecrypt);

            } while (teste);
            swPegaOServer.Close();
        }

        /// <summary>
        /// For text below U+FF80, every encrypted char is 128 or more, so it can never be a line
        /// break and ReadLine on the peer splits lines where the plain text did; for example, 'a'
        /// (97) becomes 225, which the default UTF-8 writer sends as two bytes.
        /// </summary>
        private void SendMessageEncrypt(String message)
        {
            StreamWriter swSender = null;
            if (!Connected) return;
            // The empty check applies to the plain text; an empty line would encrypt to an empty
            // string anyway.
            if (!String.Equals(message, ""))
            {
                swSender = GetSwSender();
                swSender.WriteLine(Cipher.Cipher.Encrypt(message));
                swSender.Flush();
            }
        }

        /// <summary>
        /// A fixed twelve-round ping-pong of 50-character lines that echoes each received line to
        /// the console with a round label. tipo 1 reads first and then answers, and any other value
        /// writes first and then reads. If both peers passed 1, both would wait in ReadLine
        /// forever.
        /// </summary>
        public void conversation(int tipo)
        {
            String str;
            // Fetched once; these are the field objects themselves, so no new streams are opened
            // here.
            StreamWriter swSender = GetSwSender();
            StreamReader srReceiver = GetSrReceiver();
            if (tipo == 1)
            {
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C1 > " + str);
                // The line never varies, so each round moves the same number of characters in each
                // direction.
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C2 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C3 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C4 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C5 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C6 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C7 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C8 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C9 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C10 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C11 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("C12 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                // This twelfth reply is consumed by the other side's final read, labelled S12, so
                // both branches finish in step.
                swSender.Flush();
            }else
            {
                // Writing first makes this side drive the exchange; its last action is reading
                // reply S12, with nothing sent after it.
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S1 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S2 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S3 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S4 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S5 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S6 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S7 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S8 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S9 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S10 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S11 > " + str);
                swSender.WriteLine("12345678901234567890123456789012345678901234567890");
                swSender.Flush();
                str = srReceiver.ReadLine();
                Console.Out.WriteLine("S12 > " + str);
            }  
        }

        /// <summary>
        /// One-way transfer: tipo 1 stores the incoming lines in copy 1, and any other value
        /// streams the book file and then the sentinel, so the two peers need opposite values.
        /// </summary>
        public void run(int tipo)
        {
            // Receive messages
            if (tipo == 1)
            {
                ReceiveMessages("1");
            }else
            {
                String str;
                // Opens TheCountOfMonteCristo.txt in the working directory; if the file is
                // missing, FileNotFoundException is thrown before anything is sent.
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessage(str);
                    }
                    // Sent after the last line, so the receiver's loop ends without waiting for
                    // the connection to close.
                    SendMessage("exit11");
                }
            }
        }
         /// <summary>
         /// Two transfers one way, then one back: tipo 1 receives copies 1 and 2 and then sends
         /// once, while the other side sends twice and then receives copy 3. Each receive call
         /// consumes exactly one sentinel, which lets consecutive transfers share one connection.
         /// </summary>
         public void run1(int tipo)
        {
            // Receive messages
            if (tipo == 1)
            {
                ReceiveMessages("1");
                ReceiveMessages("2");
                String str;
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessage(str);
                    }
                    SendMessage("exit11");
                }
            }else
            {
                String str;
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessage(str);
                    }
                    SendMessage("exit11");
                }
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessage(str);
                    }
                    SendMessage("exit11");
                }
                ReceiveMessages("3");
            }
        }


        /// <summary>
        /// Same call order as run1 but through the encrypting helpers, so both peers must use
        /// run1Encrypt; a plain receiver would store shifted text and never match the plain
        /// sentinel.
        /// </summary>
        public void run1Encrypt(int tipo)
        {
            // Receive messages
            if (tipo == 1)
            {
                ReceiveMessagesEncrypt("1");
                ReceiveMessagesEncrypt("2");
                String str;
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessageEncrypt(str);
                    }
                    SendMessageEncrypt("exit11");
                }
            }else
            {
                String str;
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessageEncrypt(str);
                    }
                    SendMessageEncrypt("exit11");
                }
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessageEncrypt(str);
                    }
                    SendMessageEncrypt("exit11");
                }
                ReceiveMessagesEncrypt("3");
            }
        }

        /// <summary>
        /// tipo 1 receives copies 1 and 2 and then sends the book twice, while the other side sends
        /// twice and then receives copies 3 and 4, so each side ends up with two copies.
        /// </summary>
        public void run2(int tipo)
        {
            // Receive messages
            if (tipo == 1)
            {
                ReceiveMessages("1");
                ReceiveMessages("2");
                String str;
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessage(str);
                    }
                    SendMessage("exit11");
                }
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessage(str);
                    }
                    SendMessage("exit11");
                }
            }else
            {
                String str;
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessage(str);
                    }
                    SendMessage("exit11");
                }
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessage(str);
                    }
                    SendMessage("exit11");
                }
                // These two receives pair with the two sends that the tipo 1 side makes after its
                // own receives.
                ReceiveMessages("3");
                ReceiveMessages("4");
            }
        }
        
         /// <summary>
         /// Encrypted counterpart of run2 with the same call order; both peers must use the
         /// encrypting helpers for the sentinels to match.
         /// </summary>
         public void run2Encrypt(int tipo)
        {
            // Receive messages
            if (tipo == 1)
            {
                ReceiveMessagesEncrypt("1");
                ReceiveMessagesEncrypt("2");
                String str;
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessageEncrypt(str);
                    }
                    SendMessageEncrypt("exit11");
                }
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessageEncrypt(str);
                    }
                    SendMessageEncrypt("exit11");
                }
            }else
            {
                String str;
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessageEncrypt(str);
                    }
                    SendMessageEncrypt("exit11");
                }
                using (StreamReader stream = new StreamReader("TheCountOfMonteCristo.txt"))
                {
                    while ((str = stream.ReadLine()) != null)
                    {
                        SendMessageEncrypt(str);
                    }
                    SendMessageEncrypt("exit11");
                }
                ReceiveMessagesEncrypt("3");
                ReceiveMessagesEncrypt("4");
            }
        }


        /// <summary>
        /// Main calls only conversation, three times in a row, timing each window separately and
        /// summing the three into Total.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            DateTime Inicial1 = DateTime.Now;
            DateTime Final1 = DateTime.Now;
            // The difference of two immediate Now readings, so the running values start at about
            // zero.
            TimeSpan Resultado1 = DateTime.Now - DateTime.Now;
            TimeSpan Total = DateTime.Now - DateTime.Now;

            Inicial1 = DateTime.Now;
            // Starts as server with port 1234 or connects client to server 203.0.113.4:1234
            // run program.exe 1234
            // run program.exe 203.0.113.4 1234

            Program prg = new Program();
            // Exactly one or two arguments are expected; any other count sets no streams, leaving
            // conversation with no writer or reader.
            if (args.Length == 1)
                prg.ConnectAsServer(args[0]);
            else if (args.Length == 2)
                prg.ConnectAsClient(args[0], args[1]);

            Console.WriteLine("XXXXXXXXXXXXXXXXX");
            // args.Length doubles as the role: 1 makes the server read first and 2 makes the
            // client write first, which keeps the two conversations in step.
            prg.conversation(args.Length);
                

            Final1 = DateTime.Now;
            Resultado1 = Final1 - Inicial1;
            // Total accumulates all three windows, including the sleep in the second.
            Total = Total + Resultado1;
            Console.WriteLine("The duration without aspects is .... {0} ", Resultado1.TotalMilliseconds);

            Inicial1 = DateTime.Now;
            // The 2000 ms sleep falls inside the second timed window, so that figure includes it;
            // for example, a 40 ms exchange prints about 2040.
            System.Threading.Thread.Sleep(2000);
            prg.conversation(args.Length);
                

           Final1 = DateTime.Now;
            Resultado1 = Final1 - Inicial1;
            Total = Total + Resultado1;
            Console.WriteLine("The duration is with aspects .... {0} ", Resultado1.TotalMilliseconds);
            Inicial1 = DateTime.Now;

            prg.conversation(args.Length);

           Final1 = DateTime.Now;
            Resultado1 = Final1 - Inicial1;
            Total = Total + Resultado1;
            Console.WriteLine("The duration  without aspects is .... {0} ", Resultado1.TotalMilliseconds);
            Console.WriteLine("The duration total is .... {0} ", Total.TotalMilliseconds);
            
            // Waits for a key so the console output stays visible.
            Console.ReadKey();
        }
    }
}
