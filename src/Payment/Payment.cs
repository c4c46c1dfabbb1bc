/*
 * Defines the types shared between a payment host and a gateway. IGateway is what a provider
 * implements. StartPaymentRequest carries the payment in and, through Forward, the address to send
 * the customer to. TransactionInfo is what a gateway hands to the OnTransaction handler. Tools
 * gives gateways etc-file paths, invariant amount parsing and a bare HTML page. It also gives a
 * round trip that packs the shop's return address into the callback URL as base64 and later turns
 * it back into a redirect.
 */
using ACL.Net;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace GarreMex.Payment
{
    public enum PaymentMethod { CreditCard, Giropay, SEPA }

    public enum Languages { GER, ENG, NL, FRA }

    public enum TransactionState { Paid, Processing, Failed }

    public interface IGateway
    {
        string Name { get; }
        string ProviderCode { get; }
        bool Active { get; }
        PaymentMethod[] PaymentMethods { get; }
        TransactionResult StartPayment(StartPaymentRequest request);
        HttpResponse HandleCallback(HttpRequest request);
        /// <summary>
        /// Only a setter: the host supplies the handler, and the gateway calls it with each
        /// transaction it reports.
        /// </summary>
        Action<TransactionInfo> OnTransaction { set; }
    }

    public class PaymentInfo
    {
        public PaymentMethod PaymentMethod;
        public decimal Amount;
        public Languages Language;
    }

    public class StartPaymentRequest
    {
        public string IdPayment;
        public PaymentInfo Info;
        public string CallbackUrl;
        public string ReturnUrl;
        public string ForwardUrl;

        // records where the customer is to be sent
        public void Forward(string url)
        {
            ForwardUrl = url;
        }
    }

    public class TransactionResult
    {
    }

    // the customer was sent to the provider, the result comes through the callback
    public class TransactionDelegated : TransactionResult
    {
    }

    public class TransactionInfo
    {
        public string ID;
        public string TransactionID;
        public string ProviderCode;
        public TransactionState State;
        public decimal Amount;
        public string Currency;
        public DateTimeOffset Timestamp;
    }

    public static class Tools
    {
        const string Base64ReturnUrlParam = "returnurl64";

        public static string GetFullEtcPath(string name) => Path.Combine(AppContext.BaseDirectory, "etc", name + ".json");

        /// <summary>
        /// Invariant culture makes "12.50" parse as 12.50 on any machine locale; text that is not a
        /// number throws FormatException.
        /// </summary>
        public static decimal GetAmountFromString(string amount) => decimal.Parse(amount, CultureInfo.InvariantCulture);

        public static string GetFormPage(string body) => $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>{body}</body></html>";

        public static string GetCallbackUrlWithBase64ReturnUrlParameter(StartPaymentRequest request)
        {
            // Base64 output can hold '+', '/' and '=', so it is URL-encoded again before it goes
            // into the query string.
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ReturnUrl));
            return $"{request.CallbackUrl}?{Base64ReturnUrlParam}={WebUtility.UrlEncode(base64)}";
        }

        // null where the request has no return url (a webhook call), or one to another host than the callback's
        public static HttpResponse ForwardToBase64ReturnUrlParameter(HttpRequest request)
        {
            var base64 = request[Base64ReturnUrlParam];
            var url = base64 == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            // A missing parameter leaves url null, and TryCreate fails on it. Invalid base64
            // throws instead. The redirect is made only when the decoded URL's host and port equal
            // the request's Host header.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Authority == request.GetHeaderVal("Host") ? HttpResponse.Redirect(url) : null;
        }
    }
}
