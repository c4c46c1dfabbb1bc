/*
 * Runs a test shop over HttpListener around one gateway and never returns. Each request goes
 * through Serve, which passes paths ending in /callback to the gateway and shows an order form
 * when there is no amount. Otherwise Serve starts a payment and redirects the browser to the
 * address the gateway forwarded to. Requests are handled one at a time on the calling thread, and
 * the transactions the gateway reports go to Trace.
 */
using ACL.Net;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;

namespace GarreMex.Payment
{
    public static class PaymentEngine
    {
        // a test shop: a start page, payments started at the gateway, and its callbacks
        public static void TestListen(string prefix, IGateway gateway)
        {
            prefix = prefix ?? "http://localhost:8080/";
            gateway.OnTransaction = t => Trace.WriteLine($"transaction {t.ID} {t.TransactionID} {t.State} {t.Amount} {t.Currency} {t.Timestamp}");
            Trace.WriteLine($"{gateway} active:{gateway.Active} methods:{string.Join(",", gateway.PaymentMethods)}");
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            // A client that disconnects mid-response then does not make WriteTo throw out of the
            // loop.
            listener.IgnoreWriteExceptions = true;
            listener.Start();
            Trace.WriteLine("listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                HttpResponse response;
                try
                {
                    response = Serve(new HttpRequest(context.Request), context.Request.Url.AbsolutePath, prefix, gateway);
                }
                catch (Exception ex)
                {
                    // Any exception from parsing or from the gateway becomes a 500 whose body is
                    // the HTML-encoded message, and the loop carries on.
                    Trace.WriteLine("error: " + ex);
                    response = new HttpResponse(WebUtility.HtmlEncode(ex.Message)) { StatusCode = 500 };
                }
                response.WriteTo(context.Response);
            }
        }

        static HttpResponse Serve(HttpRequest request, string path, string prefix, IGateway gateway)
        {
            if (path.EndsWith("/callback"))
            {
                return gateway.HandleCallback(request);
            }
            // The form has no action, so submitting it reloads the same path with amount, pm and
            // lang in the query.
            if (request["amount"] == null)
            {
                return new HttpResponse(Tools.GetFormPage(
                    $"<form>{gateway} (active: {gateway.Active}) amount <input name=\"amount\" value=\"12.50\">"
                    + $"{Select("pm", gateway.PaymentMethods)}{Select("lang", Enum.GetValues<Languages>())}<button>Pay</button></form>"));
            }
            if (!gateway.Active)
            {
                return new HttpResponse($"{gateway} is not active") { StatusCode = 403 };
            }
            // Without an id, a new GUID in 32 hex digits becomes the payment id.
            var start = new StartPaymentRequest
            {
                IdPayment = request["id"] ?? Guid.NewGuid().ToString("N"),
                Info = new PaymentInfo
                {
                    Amount = Tools.GetAmountFromString(request["amount"]),
                    PaymentMethod = Enum.Parse<PaymentMethod>(request["pm"], true),
                    Language = Enum.Parse<Languages>(request["lang"] ?? "ENG", true),
                },
                CallbackUrl = prefix + "callback",
                ReturnUrl = prefix,
            };
            // The returned TransactionResult is not used; the redirect relies on the ForwardUrl
            // that the gateway set on the request.
            gateway.StartPayment(start);
            return HttpResponse.Redirect(start.ForwardUrl);
        }

        /// <summary>
        /// Each option shows the value's ToString, so the browser submits the enum name, which
        /// Enum.Parse reads back without regard to case.
        /// </summary>
        static string Select<T>(string name, T[] values) => $"<select name=\"{name}\">{string.Concat(values.Select(v => $"<option>{v}</option>"))}</select>";
    }
}
