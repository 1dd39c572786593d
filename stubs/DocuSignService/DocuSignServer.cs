// Stand-in for the DocuSign eSignature REST service, which cannot be reached from here. It answers
// only the calls this plug-in makes, from the envelopes it keeps in memory:
//   v2.1 (JSON, DocuSign.eSign SDK): login_information, create envelope, recipient and sender views.
//   v2 (XML, the data source): login_information, envelopes' status, an envelope's documents and recipients.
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
using System.Xml;
using DocuSign.eSign.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DocuSignService
{
    /// <summary>An envelope as the service holds it.</summary>
    public class StoredEnvelope
    {
        public string EnvelopeId { get; set; }
        /// <summary>
        /// Status is set once in CreateEnvelope and nothing here changes it. DocuSign moves an
        /// envelope on to delivered or completed as recipients act, so status queries against this
        /// service never show progress.
        /// </summary>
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

        /// <summary>
        /// A new account id is made each time the service starts, so an account id kept from an
        /// earlier run gets 404 ACCOUNT_NOT_FOUND. DocuSign keeps an account's id fixed.
        /// </summary>
        public string AccountId { get; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Envelopes live only in memory and are gone when the process stops, unlike DocuSign,
        /// which keeps them.
        /// </summary>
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
            bool xml = false;
            try
            {
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                xml = path.Length > 1 && path[1] == "v2";
                if (path.Length < 3 || path[0] != "restapi" || (path[1] != "v2.1" && !xml))
                {
                    Error(response, xml, 404, "INVALID_REQUEST_PARAMETER", "Unknown resource.");
                }
                else if (!Authenticated(context.Request.Headers["X-DocuSign-Authentication"], xml))
                {
                    // Only the legacy X-DocuSign-Authentication header is accepted here. A request
                    // authorised with an OAuth bearer token, which DocuSign also accepts, is
                    // refused with 401.
                    Error(response, xml, 401, "USER_AUTHENTICATION_FAILED", "One or both of Username and Password are invalid.");
                }
                else if (xml)
                {
                    RouteXml(response, context.Request.HttpMethod, path.Skip(2).ToArray(), context.Request.QueryString);
                }
                else
                {
                    Route(response, context.Request.HttpMethod, path.Skip(2).ToArray(), body);
                }
            }
            catch (Exception exception)
            {
                Error(response, xml, 400, "INVALID_REQUEST_BODY", exception.Message);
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
                Error(response, false, 404, "ACCOUNT_NOT_FOUND", "Unknown account or resource.");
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
                Error(response, false, 404, "ENVELOPE_DOES_NOT_EXIST", "The envelope specified either does not exist or you have no rights to it.");
                return;
            }
            if (method == "POST" && path.Length == 6 && path[4] == "views" && path[5] == "recipient")
            {
                var request = JsonConvert.DeserializeObject<RecipientViewRequest>(body);
                JObject recipient = AllRecipients(envelope).FirstOrDefault(r => (string)r["clientUserId"] == request.ClientUserId && (string)r["name"] == request.UserName && (string)r["email"] == request.Email);
                if (recipient == null)
                {
                    Error(response, false, 400, "UNKNOWN_ENVELOPE_RECIPIENT", "The recipient you have identified is not a valid recipient of the specified envelope.");
                    return;
                }
                // The signing address points back at this listener under signing/. Handle answers
                // that path with 404 because only restapi paths are routed, whereas DocuSign
                // returns the address of its own signing page.
                string url = _prefix + "signing/" + envelope.EnvelopeId + "/" + (string)recipient["recipientId"] + "?returnUrl=" + Uri.EscapeDataString(request.ReturnUrl ?? "");
                Json(response, 201, new ViewUrl { Url = url });
                return;
            }
            if (method == "POST" && path.Length == 6 && path[4] == "views" && path[5] == "sender")
            {
                var request = JsonConvert.DeserializeObject<ReturnUrlRequest>(body);
                if (envelope.Status != "created")
                {
                    Error(response, false, 400, "ENVELOPE_INVALID_STATUS", "Only a draft envelope has a sender view.");
                    return;
                }
                string url = _prefix + "sending/" + envelope.EnvelopeId + "?returnUrl=" + Uri.EscapeDataString(request.ReturnUrl ?? "");
                Json(response, 201, new ViewUrl { Url = url });
                return;
            }
            Error(response, false, 404, "INVALID_REQUEST_PARAMETER", "Unknown resource.");
        }

        private void RouteXml(HttpListenerResponse response, string method, string[] path, System.Collections.Specialized.NameValueCollection query)
        {
            // path: login_information | accounts/{accountId}/envelopes[/{envelopeId}/{documents|recipients}]
            if (method == "GET" && path.Length == 1 && path[0] == "login_information")
            {
                Xml(response, 200, "loginInformation", writer =>
                {
                    writer.WriteStartElement("loginAccounts");
                    writer.WriteStartElement("loginAccount");
                    writer.WriteElementString("accountId", AccountId);
                    writer.WriteElementString("name", _username);
                    writer.WriteElementString("isDefault", "true");
                    writer.WriteElementString("baseUrl", _prefix + "restapi/v2/accounts/" + AccountId);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                });
                return;
            }
            if (method != "GET" || path.Length < 3 || path[0] != "accounts" || path[2] != "envelopes" || path[1] != AccountId)
            {
                Error(response, true, 404, "ACCOUNT_NOT_FOUND", "Unknown account or resource.");
                return;
            }
            if (path.Length == 3)
            {
                DateTime fromDate = query["from_date"] == null ? DateTime.MinValue : DateTime.ParseExact(query["from_date"], "M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                var found = Envelopes.Values.Where(e => e.StatusChangedDateTime.Date >= fromDate
                    && (query["envelopeId"] == null || e.EnvelopeId == query["envelopeId"])
                    && (query["status"] == null || e.Status == query["status"])).OrderBy(e => e.StatusChangedDateTime);
                Xml(response, 200, "envelopesInformation", writer =>
                {
                    writer.WriteStartElement("envelopes");
                    foreach (StoredEnvelope envelope in found)
                    {
                        writer.WriteStartElement("envelope");
                        writer.WriteElementString("certificateUri", "/envelopes/" + envelope.EnvelopeId + "/documents/certificate");
                        writer.WriteElementString("documentsCombinedUri", "/envelopes/" + envelope.EnvelopeId + "/documents/combined");
                        writer.WriteElementString("envelopeId", envelope.EnvelopeId);
                        writer.WriteElementString("status", envelope.Status);
                        writer.WriteElementString("statusChangedDateTime", envelope.StatusChangedDateTime.ToString("o"));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                });
                return;
            }
            StoredEnvelope stored;
            if (!Envelopes.TryGetValue(path[3], out stored))
            {
                Error(response, true, 404, "ENVELOPE_DOES_NOT_EXIST", "The envelope specified either does not exist or you have no rights to it.");
            }
            else if (path.Length == 5 && path[4] == "documents")
            {
                List<Document> documents = stored.Definition.Documents ?? new List<Document>();
                Xml(response, 200, "envelopeDocuments", writer =>
                {
                    for (int index = 0; index < documents.Count; index++)
                    {
                        Document document = documents[index];
                        string content = Encoding.GetEncoding("ISO-8859-1").GetString(Convert.FromBase64String(document.DocumentBase64 ?? ""));
                        writer.WriteStartElement("envelopeDocument");
                        writer.WriteElementString("documentId", document.DocumentId);
                        writer.WriteElementString("name", document.Name);
                        writer.WriteElementString("order", document.Order ?? (index + 1).ToString());
                        // Pages are counted from "/Type /Page" markers in the uploaded bytes, so
                        // any document that is not a PDF reports 0. DocuSign counts the pages of
                        // the document after converting it.
                        writer.WriteElementString("pages", Regex.Matches(content, @"/Type\s*/Page(?![A-Za-z])").Count.ToString());
                        writer.WriteElementString("type", "content");
                        writer.WriteElementString("uri", "/envelopes/" + stored.EnvelopeId + "/documents/" + document.DocumentId);
                        writer.WriteEndElement();
                    }
                });
            }
            else if (path.Length == 5 && path[4] == "recipients")
            {
                Xml(response, 200, "recipients", writer =>
                {
                    foreach (JProperty group in RecipientGroups(JObject.FromObject(stored.Definition.Recipients ?? new Recipients())))
                    {
                        writer.WriteStartElement(group.Name);
                        foreach (JObject recipient in group.Value.Children<JObject>())
                        {
                            // signers -> signer, carbonCopies -> carbonCopy, certifiedDeliveries -> certifiedDelivery
                            writer.WriteStartElement(Regex.Replace(group.Name, "ies$|s$", m => m.Value == "ies" ? "y" : ""));
                            foreach (string field in new[] { "recipientId", "recipientIdGuid", "requireIdLookup", "routingOrder", "status", "userId", "email", "name" })
                            {
                                writer.WriteElementString(field, (string)recipient[field] ?? (field == "requireIdLookup" ? "false" : ""));
                            }
                            writer.WriteElementString("isBulkRecipient", "false");
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                });
            }
            else
            {
                Error(response, true, 404, "INVALID_REQUEST_PARAMETER", "Unknown resource.");
            }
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

        /// <summary>
        /// Checks the legacy header: JSON for v2.1, an XML DocuSignCredentials block for v2.
        /// </summary>
        private bool Authenticated(string header, bool xml)
        {
            try
            {
                if (xml)
                {
                    var document = new XmlDocument();
                    document.LoadXml(header);
                    XmlElement root = document.DocumentElement;
                    return root.Name == "DocuSignCredentials" && root["Username"].InnerText == _username
                        && root["Password"].InnerText == _password && root["IntegratorKey"].InnerText == _integratorKey;
                }
                JObject credentials = JObject.Parse(header);
                return (string)credentials["Username"] == _username && (string)credentials["Password"] == _password
                    && (string)credentials["IntegratorKey"] == _integratorKey;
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

        private static void Error(HttpListenerResponse response, bool xml, int status, string errorCode, string message)
        {
            if (xml)
            {
                Xml(response, status, "errorDetails", writer =>
                {
                    writer.WriteElementString("errorCode", errorCode);
                    writer.WriteElementString("message", message);
                });
                return;
            }
            Json(response, status, new ErrorDetails { ErrorCode = errorCode, Message = message });
        }

        private static void Xml(HttpListenerResponse response, int status, string root, Action<XmlWriter> content)
        {
            var text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(root);
                content(writer);
                writer.WriteEndElement();
            }
            Write(response, status, "application/xml", text.ToString());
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
