// Stand-in for the BRAVOVIO web service: its start. `dotnet run --project stubs/Service`
// listens on 127.0.0.1:5080, unless --urls says otherwise.
using System;

namespace BRAVOVIO.Service
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (BravovioService service = BravovioService.Start(args))
            {
                Console.WriteLine("BRAVOVIO service stand-in listening on " + service.Url);
                service.WaitForShutdown();
            }
        }
    }
}
