// Stand-in for the monitoring service: serves the helper's HTTP requests on 127.0.0.1 until its input ends;
// given the helper's path, it also plays the helper's parent (Parent.cs, Windows only).
using System;

namespace PAService
{
    public class Program
    {
        // PAService <port> [seed.xml [helper]]
        public static void Main(string[] args)
        {
            Service service = new Service(args.Length > 1 ? args[1] : null);
            service.Start(Convert.ToInt32(args[0]));
            Console.WriteLine($"Stand-in service listening on http://127.0.0.1:{service.Port}/");

            if (args.Length > 2)
                Parent.Run(service, args[2]);
            else
                while (Console.ReadLine() != null)
                {
                }
            service.Stop();
        }
    }
}
