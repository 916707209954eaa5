/*
 * Helpers shared by the tests: a free loopback port, polling until a port has a TCP listener,
 * starting a built program under mono with its standard streams redirected, ending it, and line
 * readers and writers over a TcpClient.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share the working folder and the aspect's static receivedData: run them one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    // Ports on 127.0.0.1 and the built programs, started under mono from the test's output folder
    public static class Processes
    {
        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped at once so the
            // port is free for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitListening(int port)
        {
            // Up to 200 checks 50 ms apart, about 10 seconds, before giving up.
            for (int i = 0; i < 200; i++)
            {
                if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port)) return;
                Thread.Sleep(50);
            }
            throw new TimeoutException("nothing listens on " + port);
        }

        public static Process Start(string exe, string args)
        {
            // The program's path is quoted so that a folder name with spaces stays one argument to
            // mono.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process process = Process.Start(info);
            // Closing standard input at once gives the program end of input on its console.
            process.StandardInput.Close();
            return process;
        }

        public static void End(Process process)
        {
            try
            {
                if (!process.HasExited) process.Kill();
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
            {
                // it ended between the check and the kill
            }
            // Waiting after the kill means the process is gone by the time End returns.
            process.WaitForExit();
        }

        public static StreamReader Reader(TcpClient client)
        {
            // The 10 second receive timeout makes a stalled ReadLine fail instead of hanging the
            // test.
            client.ReceiveTimeout = 10000;
            return new StreamReader(client.GetStream());
        }

        public static StreamWriter Writer(TcpClient client)
        {
            StreamWriter writer = new StreamWriter(client.GetStream());
            // AutoFlush sends each WriteLine at once rather than holding it in the buffer.
            writer.AutoFlush = true;
            return writer;
        }
    }
}
