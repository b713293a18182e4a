/*
 * Runs the stand-in for the installer's servers alone, for a run by hand:
 * VelviVo.Server.exe FOLDER PORT (then point VELVIVO_CONFIG_URL and VELVIVO_ANALYTICS_URL at it).
 */
using System;
using System.Threading;

namespace VelviVo.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new InstallerServer(args[0], int.Parse(args[1]));
            server.Start();
            Console.WriteLine($"Serving '{args[0]}' on {server.BaseUrl}");
            Console.WriteLine($"VELVIVO_CONFIG_URL={server.ConfigUrl}");
            Console.WriteLine($"VELVIVO_ANALYTICS_URL={server.AnalyticsUrl}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
