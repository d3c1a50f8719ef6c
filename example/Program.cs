using System;
using System.IO;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.InMemoryHost;

namespace Example
{
    /// <summary>Does the host's part: sets up the stand-in host and creates the plug-in, then writes out the host's log.</summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string dataFolder = Path.GetFullPath(args.Length > 0 ? args[0] : ".data");
            var host = new FrontHost(dataFolder, "<PLUGIN_PIN>").Install();
            host.AddPaymentType("Mobile wallet", PaymentTypeKind.External, "TelCell Payment");

            // Disposed as the host disposes a plug-in it unloads.
            new Brarovo.Front.Api.TelCellPaymentPlugin.TelCellPaymentPlugin().Dispose();

            Console.WriteLine($"Host log: {host.Log.Lines.Count} lines; data folder {dataFolder}:");
            foreach (string file in Directory.GetFiles(dataFolder))
                Console.WriteLine($"  {Path.GetFileName(file)} ({new FileInfo(file).Length} bytes)");
        }
    }
}
