// Starts the invoice service stand-in: TelCellService.exe PORT SHOP_ID SHOP_KEY (on 127.0.0.1), until Enter (or for good when it has no input).
using System;

namespace TelCellService
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18630;
            using (var service = new InvoiceService(port, args.Length > 1 ? args[1] : "shop-1", args.Length > 2 ? args[2] : "key-1"))
            {
                service.Start();
                Console.WriteLine($"Invoice service stand-in on http://127.0.0.1:{port}/ (guest's wallet at /guest). Enter stops it.");
                if (Console.ReadLine() == null)
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
