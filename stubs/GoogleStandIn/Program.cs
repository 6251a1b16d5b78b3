// Stand-in server for Google sign-in, the Drive, Calendar and People APIs and the licence
// server, for tests and tries on a machine that cannot reach them. Not Google's code.
// Usage: GoogleStandIn --data DIR [--port N] [--email ADDRESS] [--refuse-sign-in]
using System;
using System.Threading;

namespace GoogleStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = ".", email = null;
            int port = 0;
            bool refuse = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--data": data = args[++i]; break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--email": email = args[++i]; break;
                    case "--refuse-sign-in": refuse = true; break;
                    default:
                        Console.Error.WriteLine("Usage: GoogleStandIn --data DIR [--port N] [--email ADDRESS] [--refuse-sign-in]");
                        return 2;
                }
            }

            using var server = new GoogleStandInServer(data, port, email) { RefuseAuthorization = refuse };
            server.Start();
            Console.WriteLine("Google stand-in listening on " + server.BaseUrl);
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }
    }
}
