// Stand-in for the DocuSign eSignature REST service, which cannot be reached from here. It answers
// only the calls this plug-in makes, from the envelopes it keeps in memory:
//   v2.1 (JSON, DocuSign.eSign SDK): login_information, create envelope, recipient and sender views.
// Start it as: DocuSignService.exe <prefix, e.g. http://127.0.0.1:8080/> <username> <password> <integratorKey>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using DocuSign.eSign.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DocuSignService
{
    /// <summary>An envelope as the service holds it.</summary>
    public class StoredEnvelope
    {
        public string EnvelopeId { get; set; }
        public string Status { get; set; }
        public DateTime StatusChangedDateTime { get; set; }
        public EnvelopeDefinition Definition { get; set; }
    }

    public class DocuSignServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly string _username;
        private readonly string _password;
        private readonly string _integratorKey;

        public string AccountId { get; } = Guid.NewGuid().ToString();
        public ConcurrentDictionary<string, StoredEnvelope> Envelopes { get; } = new ConcurrentDictionary<string, StoredEnvelope>();

        public DocuSignServer(string prefix, string username, string password, string integratorKey)
        {
            _prefix = prefix.TrimEnd('/') + "/";
            _username = username;
            _password = password;
            _integratorKey = integratorKey;
            _listener.Prefixes.Add(_prefix);
        }

        public static void Main(string[] args)
        {
            var server = new DocuSignServer(args[0], args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("DocuSign stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                if (path.Length < 3 || path[0] != "restapi" || path[1] != "v2.1")
                {
                    Error(response, 404, "INVALID_REQUEST_PARAMETER", "Unknown resource.");
                }
                else if (!Authenticated(context.Request.Headers["X-DocuSign-Authentication"]))
                {
                    Error(response, 401, "USER_AUTHENTICATION_FAILED", "One or both of Username and Password are invalid.");
                }
                else
                {
                    Route(response, context.Request.HttpMethod, path.Skip(2).ToArray(), body);
                }
            }
            catch (Exception exception)
            {
                Error(response, 400, "INVALID_REQUEST_BODY", exception.Message);
            }
            response.Close();
        }

        private void Route(HttpListenerResponse response, string method, string[] path, string body)
        {
            // path: login_information | accounts/{accountId}/envelopes[/{envelopeId}/views/{recipient|sender}]
            if (method == "GET" && path.Length == 1 && path[0] == "login_information")
            {
                var login = new LoginInformation
                {
                    LoginAccounts = new List<LoginAccount>
                    {
                        new LoginAccount { AccountId = AccountId, Name = _username, IsDefault = "true", UserName = _username, BaseUrl = _prefix + "restapi/v2.1/accounts/" + AccountId }
                    }
                };
                Json(response, 200, login);
                return;
            }
            if (path.Length < 3 || path[0] != "accounts" || path[2] != "envelopes" || path[1] != AccountId)
            {
                Error(response, 404, "ACCOUNT_NOT_FOUND", "Unknown account or resource.");
                return;
            }
            if (method == "POST" && path.Length == 3)
            {
                Json(response, 201, CreateEnvelope(JObject.Parse(body)));
                return;
            }
            StoredEnvelope envelope;
            if (!Envelopes.TryGetValue(path[3], out envelope))
            {
                Error(response, 404, "ENVELOPE_DOES_NOT_EXIST", "The envelope specified either does not exist or you have no rights to it.");
                return;
            }
            if (method == "POST" && path.Length == 6 && path[4] == "views" && path[5] == "recipient")
            {
                var request = JsonConvert.DeserializeObject<RecipientViewRequest>(body);
                JObject recipient = AllRecipients(envelope).FirstOrDefault(r => (string)r["clientUserId"] == request.ClientUserId && (string)r["name"] == request.UserName && (string)r["email"] == request.Email);
                if (recipient == null)
                {
                    Error(response, 400, "UNKNOWN_ENVELOPE_RECIPIENT", "The recipient you have identified is not a valid recipient of the specified envelope.");
                    return;
                }
                string url = _prefix + "signing/" + envelope.EnvelopeId + "/" + (string)recipient["recipientId"] + "?returnUrl=" + Uri.EscapeDataString(request.ReturnUrl ?? "");
                Json(response, 201, new ViewUrl { Url = url });
                return;
            }
            if (method == "POST" && path.Length == 6 && path[4] == "views" && path[5] == "sender")
            {
                var request = JsonConvert.DeserializeObject<ReturnUrlRequest>(body);
                if (envelope.Status != "created")
                {
                    Error(response, 400, "ENVELOPE_INVALID_STATUS", "Only a draft envelope has a sender view.");
                    return;
                }
                string url = _prefix + "sending/" + envelope.EnvelopeId + "?returnUrl=" + Uri.EscapeDataString(request.ReturnUrl ?? "");
                Json(response, 201, new ViewUrl { Url = url });
                return;
            }
            Error(response, 404, "INVALID_REQUEST_PARAMETER", "Unknown resource.");
        }

        private EnvelopeSummary CreateEnvelope(JObject definition)
        {
            string status = (string)definition["status"] == "sent" ? "sent" : "created";
            foreach (JObject recipient in RecipientGroups(definition["recipients"] as JObject).SelectMany(g => g.Value.Children<JObject>()))
            {
                recipient["status"] = status;
                recipient["recipientIdGuid"] = Guid.NewGuid().ToString();
                recipient["userId"] = Guid.NewGuid().ToString();
            }
            var envelope = new StoredEnvelope
            {
                EnvelopeId = Guid.NewGuid().ToString(),
                Status = status,
                StatusChangedDateTime = DateTime.UtcNow,
                Definition = definition.ToObject<EnvelopeDefinition>()
            };
            Envelopes[envelope.EnvelopeId] = envelope;
            return new EnvelopeSummary
            {
                EnvelopeId = envelope.EnvelopeId,
                Status = status,
                StatusDateTime = envelope.StatusChangedDateTime.ToString("o"),
                Uri = "/envelopes/" + envelope.EnvelopeId
            };
        }

        /// <summary>The recipient lists of a "recipients" object, by their group name (signers, carbonCopies, ...).</summary>
        private static IEnumerable<JProperty> RecipientGroups(JObject recipients)
        {
            return recipients == null ? Enumerable.Empty<JProperty>() : recipients.Properties().Where(p => p.Value is JArray);
        }

        private static IEnumerable<JObject> AllRecipients(StoredEnvelope envelope)
        {
            return RecipientGroups(JObject.FromObject(envelope.Definition.Recipients ?? new Recipients())).SelectMany(g => g.Value.Children<JObject>());
        }

        private bool Authenticated(string header)
        {
            try
            {
                JObject credentials = JObject.Parse(header);
                return HttpUtility.HtmlDecode((string)credentials["Username"]) == _username
                    && HttpUtility.HtmlDecode((string)credentials["Password"]) == _password
                    && HttpUtility.HtmlDecode((string)credentials["IntegratorKey"]) == _integratorKey;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Json(HttpListenerResponse response, int status, object value)
        {
            Write(response, status, "application/json", JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        private static void Error(HttpListenerResponse response, int status, string errorCode, string message)
        {
            Json(response, status, new ErrorDetails { ErrorCode = errorCode, Message = message });
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
