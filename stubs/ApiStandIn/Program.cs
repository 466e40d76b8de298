// Stands in for the OpenAI, Anthropic, Gemini, xAI and ElevenLabs web APIs, as AlneVia calls
// them, on http://127.0.0.1:PORT/. Usage: ApiStandIn.exe PORT
using System;
using System.Threading;

namespace ApiStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: ApiStandIn.exe PORT");
                return 2;
            }

            var server = new StandInServer(Console.Out);
            server.Start(port);
            Console.Error.WriteLine("API stand-in listening on " + server.BaseAddress);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
