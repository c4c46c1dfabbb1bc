using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace GarreMex.Payment.VRPay.Tests
{
    // a program started as the README starts it, its output collected
    class Run : IDisposable
    {
        readonly Process _Process;
        readonly StringBuilder _Output = new StringBuilder();

        public Run(string dll, string args, string config = null)
        {
            var info = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, dll)} {args}") { RedirectStandardOutput = true };
            // The config path goes in through the environment, so a test can point the app at its
            // own temporary file.
            info.Environment["PAYMENT_VRPAY_CONFIG"] = config;
            _Process = Process.Start(info);
            // Output lines arrive on another thread, so appending to _Output and reading it share
            // this lock.
            _Process.OutputDataReceived += (s, e) => { lock (_Output) _Output.AppendLine(e.Data); };
            _Process.BeginOutputReadLine();
            WaitFor("listening on");
        }

        public string WaitFor(string text)
        {
            // Polls every 50 ms up to 200 times, about 10 seconds, then fails and shows the output
            // so far.
            for (var i = 0; i < 200; i++, Thread.Sleep(50))
            {
                // Returns everything printed since start, so a later WaitFor can match text that
                // an earlier one already saw.
                lock (_Output) if (_Output.ToString().Contains(text)) return _Output.ToString();
            }
            throw new Exception($"no '{text}' in:\n{_Output}");
        }

        public void Dispose()
        {
            _Process.Kill();
            _Process.WaitForExit();
        }
    }

    public class ProgramTests : IDisposable
    {
        const string Key = "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f";
        /// <summary>
        /// Redirects are not followed, so tests read each 302's Location themselves.
        /// </summary>
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        readonly string _Server = $"http://localhost:{FreePort()}";
        /// <summary>
        /// The shop prefix ends in '/', as HttpListener prefixes require.
        /// </summary>
        readonly string _Shop = $"http://localhost:{FreePort()}/";
        readonly Run _Stub;
        Run _App;

        public ProgramTests()
        {
            _Stub = new Run("VRPayStub.dll", _Server + "/");
            _App = new Run("Payment.VRPay.dll", $"-AccessToken=token -EntityIDCreditCard=cc -EntityIDGiropay=gp -SecretKey={Key} -ServerUrl={_Server} -listen={_Shop}");
        }

        public void Dispose()
        {
            _Stub.Dispose();
            _App.Dispose();
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static HttpResponseMessage Get(string url) => Http.GetAsync(url).Result;

        static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        // starts a payment at the shop, opens the payment page; the checkout id and the form's action
        (string, string) OpenPaymentPage(string query)
        {
            // The first GET starts a payment and gets a 302; the second GET fetches the payment
            // page that it points to.
            var page = Text(Get(Get(_Shop + "?" + query).Headers.Location.ToString()));
            // The checkout id is scraped from the widget script URL, and the action from the first
            // action attribute on the page.
            return (Regex.Match(page, "checkoutId=(\\w+)").Groups[1].Value, Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value);
        }

        // pays on the stand-in's widget form, then follows its redirect back to the shop
        HttpResponseMessage Pay(string checkout, string action, string card)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["card.number"] = card, ["shopperResultUrl"] = action });
            return Get(Http.PostAsync($"{_Server}/v1/checkouts/{checkout}/payment", form).Result.Headers.Location.ToString());
        }

        [Fact]
        public void StartsFromConfigFile()
        {
            // The app from the constructor is stopped first, so this test can bind the same shop
            // port with a config file instead of arguments.
            _App.Dispose();
            var config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "etc", "VRPay.json");
            // No file exists at the new path yet, so the app writes defaults there; with Active
            // false the shop refuses the payment with 403.
            using (_App = new Run("Payment.VRPay.dll", $"-listen={_Shop}", config))
            {
                Assert.Contains("\"Active\": false", File.ReadAllText(config));
                Assert.Equal(HttpStatusCode.Forbidden, Get(_Shop + "?amount=12.50&pm=CreditCard").StatusCode);
            }
            File.WriteAllText(config, $"{{\"AccessToken\":\"token\",\"EntityIDCreditCard\":\"cc\",\"ServerUrl\":\"{_Server}\",\"Active\":true}}");
            // _App is reassigned, so the class's Dispose kills this second run.
            _App = new Run("Payment.VRPay.dll", $"-listen={_Shop}", config);
            Assert.Equal(HttpStatusCode.Redirect, Get(_Shop + "?amount=12.50&pm=CreditCard").StatusCode);
            _Stub.WaitFor("entity:cc amount:12.50");
        }

        [Fact]
        public void StartPaymentCreatesCheckout()
        {
            var location = Get(_Shop + "?amount=1234.50&pm=Giropay&lang=GER&id=p2").Headers.Location.ToString();
            // The gateway forwards to its own callback with the checkout id, the return URL, the
            // language as "de" and the method.
            Assert.Matches($"^{_Shop}callback\\?checkoutid=\\w+&returnurl=.+&lang=de&pm=Giropay$", location);
            _Stub.WaitFor("entity:gp amount:1234.50 EUR payment:p2");
            // The test expects SEPA to end in a 500, and a pm that is no enum value to give a 500
            // whose message is HTML-encoded.
            Assert.Equal(HttpStatusCode.InternalServerError, Get(_Shop + "?amount=5.00&pm=SEPA").StatusCode);
            Assert.Contains("a&quot;b", Text(Get(_Shop + "?amount=5.00&pm=a\"b")));
            Assert.Contains("Giropay", Text(Get(_Shop)));
        }

        [Fact]
        public void PaymentPageShowsWidget()
        {
            var page = Text(Get(Get(_Shop + "?amount=12.50&pm=CreditCard&lang=FRA").Headers.Location.ToString()));
            Assert.Matches($"src=\"{_Server}/v1/paymentWidgets.js\\?checkoutId=\\w+\"", page);
            Assert.Contains("locale:\"fr\"", page);
            Assert.Contains($"<form action=\"{_Shop}callback?returnurl64=", page);
            Assert.Contains("data-brands=\"VISA MASTER AMEX DINERS JCB\"", page);
            // Quote characters in each parameter must come back escaped for their context:
            // URL-encoded in the script source, HTML-encoded in the action, backslash-escaped in
            // the locale.
            page = Text(Get($"{_Shop}callback?checkoutid=a\"b&returnurl=c\"d&lang=e\"f"));
            Assert.Contains("checkoutId=a%22b\"", page);
            Assert.Contains("action=\"c&quot;d\"", page);
            Assert.Contains("locale:\"e\\\"f\"", page);
        }

        [Fact]
        public void CustomerReturnReportsState()
        {
            var (checkout, action) = OpenPaymentPage("amount=12.50&pm=CreditCard&id=p4");
            // Returning before paying finds the checkout still pending, so Processing is reported
            // and the customer is sent to the shop root.
            var back = Get($"{action}&resourcePath=/v1/checkouts/{checkout}/payment");
            Assert.Equal(_Shop, back.Headers.Location.ToString());
            Assert.Contains($"transaction p4 {checkout} Processing", _App.WaitFor("Processing"));
            // A resourcePath that is not a checkout payment is still answered "ok" and logged as
            // unexpected.
            Assert.Equal("ok", Text(Get($"{_Shop}callback?returnurl64=aHR0cDovL2V4YW1wbGUuY29tLw%3D%3D&resourcePath=/v1/paymentWidgets.js")));
            _App.WaitFor("vrpay unexpected resource path /v1/paymentWidgets.js");
            Assert.Equal(_Shop, Pay(checkout, action, "4200000000000000").Headers.Location.ToString());
            Assert.Matches($"transaction p4 {checkout} Paid 12.50 EUR .+{DateTime.UtcNow:yyyy}", _App.WaitFor("Paid"));

            (checkout, action) = OpenPaymentPage("amount=12.50&pm=CreditCard&id=p5");
            Pay(checkout, action, "");
            _App.WaitFor($"transaction p5 {checkout} Failed");
        }

        [Fact]
        public void WebhookIsDecrypted()
        {
            Assert.Equal("ok", PostWebhook("hook1", false));
            Assert.Matches("transaction hook1 w1 Paid 9.99 EUR \\S*2026 10:00:00", _App.WaitFor("hook1 w1"));
            Assert.Equal("ok", PostWebhook("hook2", true));
            Assert.DoesNotContain("hook2", _App.WaitFor("vrpay error"));
        }

        string PostWebhook(string idPayment, bool wrongTag)
        {
            var json = "{\"type\":\"PAYMENT\",\"payload\":{\"id\":\"w1\",\"amount\":\"9.99\",\"currency\":\"EUR\",\"merchantTransactionId\":\"" + idPayment
                     + "\",\"result\":{\"code\":\"000.000.000\",\"description\":\"\"},\"timestamp\":\"2026-12-01 10:00:00+0000\"}}";
            // AES-GCM with a 12-byte nonce and a 16-byte tag; the ciphertext goes as the hex body,
            // and the nonce and tag go in hex headers.
            var iv = RandomNumberGenerator.GetBytes(12);
            var plain = Encoding.UTF8.GetBytes(json);
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            using (var aes = new AesGcm(Convert.FromHexString(Key), 16))
            {
                aes.Encrypt(iv, plain, cipher, tag);
            }
            // For wrongTag one bit of the tag is flipped, so decryption must fail: the app still
            // answers "ok" but logs a vrpay error instead of the transaction.
            tag[0] ^= (byte)(wrongTag ? 1 : 0);
            var request = new HttpRequestMessage(HttpMethod.Post, _Shop + "callback") { Content = new StringContent(Convert.ToHexString(cipher)) };
            request.Headers.Add("X-Initialization-Vector", Convert.ToHexString(iv));
            request.Headers.Add("X-Authentication-Tag", Convert.ToHexString(tag));
            return Text(Http.SendAsync(request).Result);
        }
    }
}
