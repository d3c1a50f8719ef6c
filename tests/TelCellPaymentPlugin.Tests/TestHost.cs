using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.InMemoryHost;
using Brarovo.Front.Api.TelCellPaymentPlugin;

namespace TelCellPaymentPlugin.Tests
{
    /// <summary>One stand-in host for the whole run, set up as the example sets it up.</summary>
    internal static class TestHost
    {
        public const string PluginPin = "<PLUGIN_PIN>";

        private static readonly Lazy<FrontHost> host = new Lazy<FrontHost>(() =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "telcell-tests-" + Guid.NewGuid().ToString("N"));
            var created = new FrontHost(folder, PluginPin).Install();
            created.AddPaymentType("Wallet", PaymentTypeKind.External, PluginHelpers.PaymentSystemKey);
            PluginHelpers.Load();
            return created;
        });

        public static FrontHost Host => host.Value;

        private static readonly Lazy<Brarovo.Front.Api.TelCellPaymentPlugin.TelCellPaymentPlugin> plugin =
            new Lazy<Brarovo.Front.Api.TelCellPaymentPlugin.TelCellPaymentPlugin>(() => new Brarovo.Front.Api.TelCellPaymentPlugin.TelCellPaymentPlugin());

        /// <summary>The plug-in as the host creates it: storage, uploader and processor are set up before the refused licence.</summary>
        public static Brarovo.Front.Api.TelCellPaymentPlugin.TelCellPaymentPlugin Plugin
        {
            get
            {
                _ = Host;
                return plugin.Value;
            }
        }

        public static string Md5(string text) =>
            string.Concat(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}
