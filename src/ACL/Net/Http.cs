/*
 * Wraps HttpListener's request and response for the payment code. HttpRequest reads the query, the
 * headers and the whole body at construction, and HttpResponse holds a status, a body and an
 * optional redirect target until WriteTo copies them out and closes the listener response.
 */
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace ACL.Net
{
    public class HttpRequest
    {
        public NameValueCollection Query;
        public NameValueCollection Headers;
        public string ContentText;

        public HttpRequest(HttpListenerRequest request)
        {
            Query = request.QueryString;
            Headers = request.Headers;
            // The body stream is read to its end here, so any later read of request.InputStream
            // finds nothing left.
            ContentText = new StreamReader(request.InputStream).ReadToEnd();
        }

        // query parameter, case-insensitive; null when absent
        public string this[string name] => Query[name];

        // callers write the header's name with its colon
        public string GetHeaderVal(string name) => Headers[name.TrimEnd(':')];
    }

    public class HttpResponse
    {
        public int StatusCode = 200;
        public string Content;
        public string Location;

        public HttpResponse(string content)
        {
            Content = content;
        }

        /// <summary>
        /// The empty body matters because WriteTo passes Content to Encoding.GetBytes, which throws
        /// on a null string.
        /// </summary>
        public static HttpResponse Redirect(string url) => new HttpResponse("") { StatusCode = 302, Location = url };

        public void WriteTo(HttpListenerResponse response)
        {
            response.StatusCode = StatusCode;
            response.RedirectLocation = Location;
            response.ContentType = "text/html; charset=utf-8";
            var data = Encoding.UTF8.GetBytes(Content);
            response.OutputStream.Write(data, 0, data.Length);
            // Close ends the listener response, so WriteTo can be used once per response.
            response.Close();
        }
    }
}
