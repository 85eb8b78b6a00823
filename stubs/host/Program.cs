// Stand-in host: runs the stand-in server for the public-IP lookup and Aliyun's DNS API, or does the
// service control manager's part of installing and uninstalling a service.
using System;
using System.Threading;

namespace StandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 5 && args[0] == "serve")
            {
                using (StandInServer server = new StandInServer(args[2], args[3], args[4]))
                {
                    server.Start(int.Parse(args[1]));
                    Console.WriteLine("Listening on http://127.0.0.1:" + args[1] + "/");
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            if (args.Length == 2 && args[0] == "install")
            {
                ServiceRegistration.Install(args[1]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "uninstall")
            {
                ServiceRegistration.Uninstall(args[1]);
                return 0;
            }
            Console.Error.WriteLine("usage: StandIn.exe serve PORT RECORDS_FILE KEY_ID KEY_SECRET | install EXE | uninstall EXE");
            return 2;
        }
    }
}
