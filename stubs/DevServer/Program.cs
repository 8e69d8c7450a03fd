/*
 * Stand-in for the launcher's servers (not part of the product): serves a folder over HTTP on
 * 127.0.0.1 and answers the account and telemetry paths. Usage:
 *   mono DevServer.exe --port 8080 --root stubs/site
 */
using System;
using System.Threading;

namespace DevServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8080;
            string root = ".";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--root") root = args[++i];
            }
            using (var server = new Server(root, port))
            {
                server.Start();
                Console.WriteLine("DevServer listening on " + server.BaseUrl + " serving " + server.Root);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
