using ACL.Net;
using ACL.Sys;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Diagnostics;

namespace GarreMex.Payment.VRPay
{
    public class ApiResponsePayment
    {
        public string type;
        public ApiPayment payload;
    }

    public class ApiPayment
    {
        public string id;
        public string amount;
        public string currency;
        public string merchantTransactionId;
        public ApiPaymentResult result;
        public string timestamp;
    }

    public class ApiPaymentResult
    {
        public string code;
        public string description;
    }

    public class Config
    {
        public string AccessToken = "<AccessToken>";
        public string EntityIDCreditCard = null;
        public string EntityIDSEPA = null;
        public string EntityIDGiropay = null;
        public string SecretKey = "<SecretKey>";
        public string ServerUrl = null;
        public bool TestMode = false;
        public bool Active = false;
        public override string ToString()
        {
            return AccessToken + " " + (TestMode ? "test" : "live");
        }

        static Config _Default = null;
        internal static Config Default
        {
            get
            {
                return _Default ?? (_Default = EtcHandler<Config>.LoadOrCreate("PAYMENT_VRPAY_CONFIG", Tools.GetFullEtcPath("VRPay")));
            }
            set
            {
                _Default = value;
            }
        }
        [JsonIgnore]
        public string BaseUrl => ServerUrl ?? (TestMode ? "https://test.vr-pay-ecommerce.de" : "https://vr-pay-ecommerce.de");
    }

    public class Gateway: IGateway
    {
        PaymentMethod[] _PaymentMethods;

        const string CheckoutIDParam = "checkoutid";
        const string ReturnUrlParam = "returnurl";
        const string LanguageParam = "lang";
        
        public override string ToString()
        {
            return Name;
        }

        public bool Active => Config.Default.Active;

        public PaymentMethod[] PaymentMethods => _PaymentMethods ?? (_PaymentMethods = GetPaymentMethods().ToArray());

        static IEnumerable<PaymentMethod> GetPaymentMethods()
        {
            var config = Config.Default;
            if(config.EntityIDCreditCard != null) yield return PaymentMethod.CreditCard;
            if(config.EntityIDGiropay != null) yield return PaymentMethod.Giropay;
            if(config.EntityIDSEPA != null) yield return PaymentMethod.SEPA;
        }

        public string Name => "VRPay";

        public string ProviderCode => "vrpay";

        static string GetCheckoutID(StartPaymentRequest paymentRequest)
        {
            var info = paymentRequest.Info;
            var entityid = GetEntityIDForPaymentMethod(info.PaymentMethod);
            var requestBody = $"entityId={entityid}"
                            + $"&amount={info.Amount.ToString("F2", CultureInfo.InvariantCulture)}"
                            + "&currency=EUR"
                            + "&paymentType=DB"
                            + $"&merchantTransactionId={paymentRequest.IdPayment}";


            var url = Config.Default.BaseUrl+"/v1/checkouts";
            var request = GetAuthorizedRequest(url, "POST");
            request.ContentType = "application/x-www-form-urlencoded";
            var outstream = request.GetRequestStream();
            var data = Encoding.ASCII.GetBytes(requestBody);
            outstream.Write(data, 0, data.Length);
            outstream.Close();
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var stream = response.GetResponseStream();
                var sr = new StreamReader(stream);
                var str = sr.ReadToEnd();
                Trace.WriteLine("vrpay getcheckoutid response: " + str);
                var m = JsonConvert.DeserializeObject<Dictionary<string, object>>(str);
                sr.Close();
                stream.Close();
                
                return m["id"] as string;
            }
        }

        static string GetEntityIDForPaymentMethod(PaymentMethod pm)
        {
            switch (pm)
            {
                case PaymentMethod.CreditCard: return Config.Default.EntityIDCreditCard;
                case PaymentMethod.Giropay: return Config.Default.EntityIDGiropay;
                case PaymentMethod.SEPA: return Config.Default.EntityIDSEPA;
                default:
                    throw new Exception($"vrpay unsupported payment method {pm}");
            }
        }

        public static string GetStatusFromServer(string resourcePath, string paymentMethodText)
        {
            string entityid = null;
            if(Enum.TryParse<PaymentMethod>(paymentMethodText, true, out var pm))
            {
                entityid = GetEntityIDForPaymentMethod(pm);
            }
            if (entityid == null)
            {
                Trace.WriteLine($"vrpay: no entityid for {resourcePath} and {paymentMethodText}, assuming creditcard");
                entityid = Config.Default.EntityIDCreditCard;
            }

            if (!Regex.IsMatch(resourcePath, @"^/v1/checkouts/\w[\w.-]*/payment$"))
            {
                throw new Exception("vrpay unexpected resource path " + resourcePath);
            }
            var url = Config.Default.BaseUrl + resourcePath
                    + "?entityId=" + entityid;
            Trace.WriteLine("vrpay get status from server " + url);
            var request = GetAuthorizedRequest(url, "GET");
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var stream = response.GetResponseStream();
                var sr = new StreamReader(stream);
                var str = sr.ReadToEnd();
                Trace.WriteLine("vrpay status response: " + str);
                sr.Close();
                stream.Close();

                return str;
            }
        }

        static HttpWebRequest GetAuthorizedRequest(string url, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers["Authorization"] = "Bearer " + Config.Default.AccessToken;
            return request;
        }

        public TransactionResult StartPayment(StartPaymentRequest request)
        {
            request.Forward(GetPaymentFormUrl(request));
            return new TransactionDelegated();
        }

        static string GetLanguageString(Languages language)
        {
            switch (language)
            {
                case Languages.GER: return "de";
                case Languages.ENG: return "en";
                case Languages.NL: return "nl";
                case Languages.FRA: return "fr";
                default: return null;
            }
        }

        static string GetPaymentFormUrl(StartPaymentRequest request)
        {
            var checkoutid = GetCheckoutID(request);
            var returnurl = WebUtility.UrlEncode(Tools.GetCallbackUrlWithBase64ReturnUrlParameter(request));
            var lang = GetLanguageString(request.Info.Language);
            return $"{request.CallbackUrl}?{CheckoutIDParam}={checkoutid}&{ReturnUrlParam}={returnurl}&{LanguageParam}={lang}&pm={request.Info.PaymentMethod}";
        }

        static DateTimeOffset ParseTimeStamp(string ts)
        {
            if(!DateTimeOffset.TryParseExact(ts, "yyyy-MM-dd HH:mm:sszzz", null, DateTimeStyles.None, out var o))
            {
                Trace.WriteLine("vrpay cannot parse timestamp " + ts);
                o = DateTimeOffset.UtcNow;
            }
            return o;
        }

        public HttpResponse HandleCallback(HttpRequest request)
        {
            var checkoutid = request[CheckoutIDParam];
            var pm = request["pm"];
            if(checkoutid != null)
            {
                return new HttpResponse(GetPaymentForm(checkoutid, request[ReturnUrlParam], request[LanguageParam], pm));
            }
            
            // to get the transaction details, either we get the information 
            // about the transaction from our own server or through the web hook.
            // the crucial bit is: we get the information from our own server,
            // when the customer returns to us. this is BEFORE the web hook
            // sometimes arrives (!).
            var resourcePath = request["resourcepath"];
            try
            {
                ApiPayment payment;
                if (resourcePath != null)
                {
                    payment = JsonConvert.DeserializeObject<ApiPayment>(GetStatusFromServer(resourcePath, pm));
                }
                else
                {
                    payment = JsonConvert.DeserializeObject<ApiResponsePayment>(WebHookCrypt.Decrypt(request)).payload;
                }
                var id = payment.id;
                var idpayment = payment.merchantTransactionId;
                var statuscode = payment.result.code;
                Trace.WriteLine($"vrpay {(resourcePath != null ? "customer" : "webhook")} with idtrans:{id} payment:{idpayment} code:{statuscode} {payment.result.description}");

                var transaction = new TransactionInfo
                {
                    ID = idpayment,
                    TransactionID = id,
                    ProviderCode = ProviderCode,
                    State = GetStateForCode(statuscode),
                };
                if (transaction.State == TransactionState.Paid)
                {
                    transaction.Amount = Tools.GetAmountFromString(payment.amount);
                    transaction.Currency = payment.currency;
                    transaction.Timestamp = ParseTimeStamp(payment.timestamp);
                }
                OnTransaction(transaction);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("vrpay error: " + ex.ToString());
            }
            return Tools.ForwardToBase64ReturnUrlParameter(request) ?? new HttpResponse("ok");
        }

        TransactionState GetStateForCode(string code)
        {
            // a few codes mean success:
            // source: https://vr-pay-ecommerce.de/docs/response%20guide#/guide/result-codes
            if(code != null)
            {
                if (code.StartsWith("000.000") ||
                    code.StartsWith("000.100.1") ||
                    code.StartsWith("000.3") ||
                    code.StartsWith("000.6"))
                {
                    return TransactionState.Paid;
                }
                if(code.StartsWith("000.200") || 
                    code.StartsWith("800.400.5") ||
                    code == "100.400.500")
                {
                    return TransactionState.Processing;
                }
            }
            
            return TransactionState.Failed;
        }

        static string GetPaymentForm(string checkoutID, string returnUrl, string lang, string paymentMethod)
        {
            // generate own form
            _ = Enum.TryParse(paymentMethod, true, out PaymentMethod pm);

            var brands = pm switch
            {
                PaymentMethod.CreditCard => "VISA MASTER AMEX DINERS JCB",
                PaymentMethod.Giropay => "PAYDIREKT",
                PaymentMethod.SEPA => "DIRECTDEBIT_SEPA",
                _ => "",
            };

            return Tools.GetFormPage(
                     $@"<script>var wpwlOptions = {{style:""card"", locale:""{HttpUtility.JavaScriptStringEncode(string.IsNullOrEmpty(lang) ? GetLanguageString(Languages.ENG) : lang)}""}} </script>"
                   + $"<script async src=\"{Config.Default.BaseUrl}/v1/paymentWidgets.js?checkoutId={WebUtility.UrlEncode(checkoutID)}\"></script>"
                   + $"<form action=\"{WebUtility.HtmlEncode(returnUrl)}\" class=\"paymentWidgets\" data-brands=\"{brands}\"></form>");

        }
        public Action<TransactionInfo> OnTransaction { private get; set; }
    }

    class Program
    {
        static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            var opt = new AppArguments(args);
            var acctoken = opt["AccessToken"];
            var testOnly = !opt.Exists("live");
            if (acctoken != null)
            {
                Config.Default = new Config
                {
                    AccessToken = acctoken,
                    EntityIDCreditCard = opt["EntityIDCreditCard"],
                    EntityIDGiropay = opt["EntityIDGiropay"],
                    EntityIDSEPA = opt["EntityIDSEPA"],
                    SecretKey = opt["SecretKey"],
                    ServerUrl = opt["ServerUrl"],
                    Active = true,
                    TestMode = testOnly
                };
            }
            PaymentEngine.TestListen(opt["listen"], new Gateway());
        }
    }

    class WebHookCrypt
    {
        public static string Decrypt(HttpRequest request)
        {
            var ivstr = request.GetHeaderVal("X-Initialization-Vector:");
            var atagstr = request.GetHeaderVal("X-Authentication-Tag:");
            var content = request.ContentText;
            Trace.WriteLine($"vrpay webhook iv:{ivstr} authtag:{atagstr} content:{content}");
            var key = ToByteArray(Config.Default.SecretKey);
            var iv = ToByteArray(ivstr);
            var encodedMessage = ToByteArray(content);
            var authTag = ToByteArray(atagstr);
            var decodedMessage = new byte[encodedMessage.Length];
            using (var aes = new AesGcm(key))
            {
                aes.Decrypt(iv, encodedMessage, authTag, decodedMessage);
            }
            var decryptedStr = Encoding.UTF8.GetString(decodedMessage);
            Trace.WriteLine("vrpay decrypted: " + decryptedStr);
            return decryptedStr;
        }

        static byte[] ToByteArray(string hexString)
        {
            var buffer = new byte[hexString.Length / 2];
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return buffer;
        }
    }

}
