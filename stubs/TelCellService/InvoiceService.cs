// Stands in for the mobile-wallet invoice web service, which can't be had here: an HttpListener on 127.0.0.1 that
// keeps invoices in memory and answers in the key=value format the plug-in parses. Every answer is computed from the
// invoices it holds. It also plays the guest's wallet (a device) at /guest: paying or rejecting an invoice.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TelCellService
{
    public sealed class InvoiceService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Invoice> invoices = new Dictionary<string, Invoice>();
        private readonly string shopId;
        private readonly string shopKey;
        private int lastInvoice;

        public InvoiceService(int port, string shopId, string shopKey)
        {
            this.shopId = shopId;
            this.shopKey = shopKey;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "invoice service" }.Start();
        }

        public void Dispose() => listener.Close();

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                string answer;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    string rawUrl = context.Request.RawUrl;
                    int mark = rawUrl.IndexOf('?');
                    string query = mark < 0 ? string.Empty : rawUrl.Substring(mark + 1);
                    string path = mark < 0 ? rawUrl : rawUrl.Substring(0, mark);
                    lock (invoices)
                        answer = path.TrimEnd('/').EndsWith("/guest") ? Guest(Pairs(reader.ReadToEnd()), Pairs(query)) : Handle(Pairs(query));
                }

                byte[] body = Encoding.UTF8.GetBytes(answer);
                try
                {
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    // The listener has already answered this request itself (a POST without a length).
                }
            }
        }

        /// <summary>Pairs as the plug-in writes them: split on &amp; and on the first =, %XX unescaped (a + stays a +).</summary>
        internal static List<KeyValuePair<string, string>> Pairs(string text) =>
            text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .Select(p => new KeyValuePair<string, string>(Uri.UnescapeDataString(p[0]), p.Length > 1 ? Uri.UnescapeDataString(p[1]) : string.Empty))
                .ToList();

        private static string Value(List<KeyValuePair<string, string>> pairs, string key) =>
            pairs.FirstOrDefault(p => p.Key == key).Value ?? string.Empty;

        private string Handle(List<KeyValuePair<string, string>> pairs)
        {
            string action = pairs.Count == 0 ? string.Empty : pairs[0].Key;
            if (!action.EndsWith(":issuer"))
                return "E0001:Unknown request";
            if (pairs[0].Value != shopId)
                return "E0002:Unknown shop";

            string issuerId = Value(pairs, "issuer_id");
            if (action == "bill:issuer")
                return Create(pairs)?.ToString() ?? "E0003:Wrong checksum";

            if (Value(pairs, "checksum") != Md5(shopKey + shopId + issuerId))
                return "E0003:Wrong checksum";
            if (!invoices.TryGetValue(issuerId, out Invoice invoice))
                return "E0007:Invoice not found";

            invoice.Expire();
            switch (action)
            {
                case "check_bill:issuer":
                    break;
                case "clear_bill:issuer":
                    if (invoice.State != "PAID")
                        invoice.State = "REJECTED";
                    break;
                case "cancel_bill:issuer":
                    if (invoice.State == "PAID")
                        invoice.State = "CANCELLED";
                    break;
                default:
                    return "E0001:Unknown request";
            }
            return invoice.ToString();
        }

        /// <summary>The guest's wallet: brings the invoice of a printed QR (created here if new) or of an issuer_id to a state.</summary>
        private string Guest(List<KeyValuePair<string, string>> body, List<KeyValuePair<string, string>> query)
        {
            string state = Value(query, "state");
            if (state != "PAID" && state != "REJECTED")
                return "E0001:Unknown state";

            Invoice invoice;
            if (Value(body, "bill:issuer") != string.Empty)
            {
                if (Value(body, "bill:issuer") != shopId)
                    return "E0002:Unknown shop";
                invoice = Create(body);
                if (invoice == null)
                    return "E0003:Wrong checksum";
            }
            else if (!invoices.TryGetValue(Value(body, "issuer_id"), out invoice))
            {
                return "E0007:Invoice not found";
            }

            invoice.Expire();
            if (invoice.State != "NEW")
                return "E0005:Invoice is " + invoice.State;
            invoice.State = state;
            invoice.PaidTime = state == "PAID" ? DateTime.Now : (DateTime?)null;
            invoice.PaidSum = state == "PAID" ? invoice.Sum : 0m;
            return invoice.ToString();
        }

        /// <summary>The invoice that the pairs describe, created in state NEW when new; null when the checksum does not match.</summary>
        private Invoice Create(List<KeyValuePair<string, string>> pairs)
        {
            string buyer = Value(pairs, "buyer");
            string validTime = Value(pairs, "valid_time");
            string validDays = Value(pairs, "valid_days");
            string issuerId = Value(pairs, "issuer_id");
            string expected = Md5(shopKey + shopId + buyer + Value(pairs, "currency") + Value(pairs, "sum") + Value(pairs, "description") +
                                  (buyer.Length == 0 ? validTime : validDays) + issuerId);
            if (Value(pairs, "checksum") != expected)
                return null;

            if (!invoices.TryGetValue(issuerId, out Invoice invoice))
            {
                DateTime now = DateTime.Now;
                invoice = new Invoice
                {
                    Number = (++lastInvoice).ToString(CultureInfo.InvariantCulture),
                    IssuerId = issuerId,
                    Buyer = buyer,
                    Currency = Value(pairs, "currency"),
                    Description = Value(pairs, "description"),
                    Sum = decimal.Parse(Value(pairs, "sum").Replace(',', '.'), CultureInfo.InvariantCulture),
                    IssueTime = now,
                    ValidTime = buyer.Length == 0
                        ? DateTime.ParseExact(validTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                        : now.AddDays(int.Parse(validDays, CultureInfo.InvariantCulture)),
                    State = "NEW",
                    Checksum = Md5(shopKey + shopId + issuerId)
                };
                invoices.Add(issuerId, invoice);
            }
            return invoice;
        }

        internal static string Md5(string text)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private sealed class Invoice
        {
            public string Number, IssuerId, Buyer, Currency, Description, State, Checksum;
            public decimal Sum, PaidSum;
            public DateTime IssueTime, ValidTime;
            public DateTime? PaidTime;

            public void Expire()
            {
                if (State == "NEW" && ValidTime < DateTime.Now)
                    State = "EXPIRED";
            }

            private static string Time(DateTime? time) => time?.ToString("yyyy-MM-dd HH:mm:ss (zzz)", CultureInfo.InvariantCulture) ?? string.Empty;

            private static string Amount(decimal sum) => "+" + sum.ToString("0.00", CultureInfo.InvariantCulture);

            /// <summary>The answer: the keys in the order the plug-in's parser lists them, one a line.</summary>
            public override string ToString() => string.Join("\n",
                "invoice=" + Number, "status=" + State.Replace('_', ' '), "advice=", "sum=" + Sum.ToString("0.00", CultureInfo.InvariantCulture),
                "currency=" + Currency, "buyer=" + Buyer, "description=" + Description, "issuer_id=" + IssuerId, "buyer_id=" + Buyer,
                "issue_time=" + Time(IssueTime), "valid_time=" + Time(ValidTime), "received_time=", "paid_time=" + Time(PaidTime), "paid_date=" + Time(PaidTime),
                "paid_sum=" + Amount(PaidSum), "paid_value=", "paid_total=" + Amount(PaidSum), "paid_com=" + Amount(0m),
                "checksum=" + Checksum, "checksum2=");
        }
    }
}
