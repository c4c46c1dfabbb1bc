// Stand-in for VRPay's eCommerce server, which can't be reached from here: only the calls that
// the gateway and its payment page make, each answered from the checkouts that it stores.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace VRPayStub
{
    public class Result
    {
        public string code;
        public string description;
    }

    public class Checkout
    {
        public string id;
        public string amount;
        public string currency;
        public string merchantTransactionId;
        public Result result = new Result { code = "000.200.000", description = "transaction pending" };
        public string timestamp;
    }

    class Program
    {
        static readonly Dictionary<string, Checkout> Checkouts = new Dictionary<string, Checkout>();

        static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:8090/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("vrpay stand-in listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                Serve(context.Request, context.Response);
                context.Response.Close();
            }
        }

        static void Serve(HttpListenerRequest request, HttpListenerResponse response)
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            var path = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine($"{request.HttpMethod} {request.Url}");
            if (path.Length == 2 && path[1] == "paymentWidgets.js")
            {
                Write(response, 200, WidgetScript(request.Url.GetLeftPart(UriPartial.Authority), request.QueryString["checkoutId"]));
                return;
            }
            var checkout = path.Length == 4 ? Checkouts.GetValueOrDefault(path[2]) : null;
            if (path.Length == 4 && request.HttpMethod == "POST" && checkout != null)
            {
                // the customer pays on the widget's form
                var card = form["card.number"];
                // Any non-empty card number succeeds in this stub, while the real server rejects
                // card numbers that fail its checks.
                checkout.result = string.IsNullOrEmpty(card)
                    ? new Result { code = "100.100.101", description = "invalid creditcard, bank account number or bank name" }
                    : new Result { code = "000.100.110", description = "Request successfully processed in 'Merchant in Integrator Test Mode'" };
                checkout.timestamp = Timestamp();
                var back = form["shopperResultUrl"];
                response.Redirect(back + (back.Contains('?') ? "&" : "?") + $"id={checkout.id}&resourcePath={HttpUtility.UrlEncode($"/v1/checkouts/{checkout.id}/payment")}");
                return;
            }
            // Any bearer token gets past this stub, whereas the real server checks the access
            // token and refuses unknown ones.
            if (!Regex.IsMatch(request.Headers["Authorization"] ?? "", "^Bearer ."))
            {
                Refuse(response, 401, "800.900.300", "invalid authentication information");
            }
            else if (path.Length == 2 && path[1] == "checkouts" && request.HttpMethod == "POST")
            {
                if (string.IsNullOrEmpty(form["entityId"]) || !Regex.IsMatch(form["amount"] ?? "", @"^\d+\.\d{2}$"))
                {
                    Refuse(response, 400, "200.300.404", "invalid or missing parameter");
                    return;
                }
                checkout = new Checkout
                {
                    id = Guid.NewGuid().ToString("N").ToUpperInvariant(),
                    amount = form["amount"],
                    currency = form["currency"],
                    merchantTransactionId = form["merchantTransactionId"],
                    timestamp = Timestamp(),
                };
                Checkouts[checkout.id] = checkout;
                Console.WriteLine($"checkout {checkout.id} entity:{form["entityId"]} amount:{checkout.amount} {checkout.currency} payment:{checkout.merchantTransactionId}");
                Write(response, 200, JsonConvert.SerializeObject(new { checkout.id, result = new Result { code = "000.200.100", description = "successfully created checkout" } }));
            }
            else if (checkout != null && request.HttpMethod == "GET")
            {
                Write(response, 200, JsonConvert.SerializeObject(checkout));
            }
            else
            {
                Refuse(response, 404, "200.300.404", "invalid or missing parameter");
            }
        }

        static string Timestamp() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss+0000");

        static void Refuse(HttpListenerResponse response, int status, string code, string description)
        {
            Write(response, status, JsonConvert.SerializeObject(new { result = new Result { code = code, description = description } }));
        }

        static void Write(HttpListenerResponse response, int status, string text)
        {
            response.StatusCode = status;
            var data = Encoding.UTF8.GetBytes(text);
            response.OutputStream.Write(data, 0, data.Length);
        }

        // fills each form.paymentWidgets with a card number field and a Pay button
        static string WidgetScript(string server, string checkoutId) => $@"function vrpayWidgets() {{
  document.querySelectorAll('form.paymentWidgets').forEach(function (f) {{
    var back = f.action;
    f.action = '{server}/v1/checkouts/{checkoutId}/payment';
    f.method = 'post';
    f.innerHTML = '<input name=""card.number"" placeholder=""card number""><input type=""hidden"" name=""shopperResultUrl""><button>Pay (' + f.dataset.brands + ')</button>';
    f.elements.shopperResultUrl.value = back;
  }});
}}
if (document.readyState == 'loading') document.addEventListener('DOMContentLoaded', vrpayWidgets); else vrpayWidgets();
";
    }
}
