// Stand-in for the sign-in service and the licensing service (see AccountServer.cs), run by hand:
//   mono AccountServer.exe --port 54321 --account someone@example.com:secret [--account ...]
// Then point the add-in at it with BRIRITO_AUTH_URL and BRIRITO_LICENSE_URL set to the printed address.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Bririto.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 0;
            var accounts = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                int colon = value.IndexOf(':');
                if (args[i] == "--port" && int.TryParse(value, out int parsed))
                    port = parsed;
                else if (args[i] == "--account" && colon > 0)
                    accounts.Add(new KeyValuePair<string, string>(value.Substring(0, colon), value.Substring(colon + 1)));
                else
                    return Usage();
            }
            if (port <= 0 || port > 65535 || args.Length % 2 != 0)
                return Usage();

            using (var server = new AccountServer(port, accounts))
            {
                server.Start();
                Console.WriteLine("Listening on " + server.BaseAddress + " with " + accounts.Count + " account(s). Ctrl+C stops.");
                Console.WriteLine("Set BRIRITO_AUTH_URL and BRIRITO_LICENSE_URL to " + server.BaseAddress);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: AccountServer.exe --port N --account email:password [--account email:password ...]");
            return 2;
        }
    }
}
