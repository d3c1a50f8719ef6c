using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.InMemoryHost;
using Brarovo.Front.Api.TelCellPaymentPlugin;
using TelCellService;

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

        public const int ServicePort = 18631;

        private static readonly Lazy<InvoiceService> service = new Lazy<InvoiceService>(() =>
        {
            var started = new InvoiceService(ServicePort, "shop-1", "key-1");
            started.Start();
            return started;
        });

        /// <summary>The invoice service stand-in on 127.0.0.1, where the tests' App.config points the uploader.</summary>
        public static InvoiceService Service => service.Value;

        /// <summary>The guest's wallet brings an invoice (a printed QR's text, or "issuer_id=...") to a state.</summary>
        public static string Guest(string invoice, string state)
        {
            _ = Service;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return client.UploadString($"http://127.0.0.1:{ServicePort}/guest?state={state}", invoice);
        }

        /// <summary>The processor the plug-in created for the host to register.</summary>
        public static TelCellPaymentProcessor Processor =>
            (TelCellPaymentProcessor)Plugin.GetType().GetProperty("telCellPaymentProcessor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);

        /// <summary>Calls one of the plug-in's handlers by its own name, as the host's notification would.</summary>
        public static object Handle(string handler, params object[] args) =>
            Plugin.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Plugin, args);

        /// <summary>An order in Bill state whose printed invoice the guest has paid.</summary>
        public static Order PaidOrder(int number, decimal sum)
        {
            Order order = Host.AddOrder(number, sum, OrderStatus.Bill);
            order.GenerateQrData(-1);
            Guest(order.ExistsTelCellDataToOrder().QrCode, "PAID");
            return order;
        }

        /// <summary>An order in Bill state holding a buyer's invoice that the service keeps in NEW, as the payment window sends it.</summary>
        public static Order OrderWithBuyersInvoice(int number, decimal sum)
        {
            Order order = Host.AddOrder(number, sum, OrderStatus.Bill);
            order.GenerateQrData(-1, "37499000000", true);
            new TelCellUploader().GetPaymentBillStatusResponse(order.ExistsTelCellDataToOrder(), EnumTelCellSending.PayByClientQr);
            return order;
        }

        /// <summary>The service's state of an invoice.</summary>
        public static EnumTelCellState? StateAtService(QrCodeDataClass data) =>
            new TelCellUploader().GetPaymentBillStatusResponse(data, EnumTelCellSending.Bill).Context?.Status;

        public static string Md5(string text) =>
            string.Concat(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}
