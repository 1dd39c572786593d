/*
 * Exposes DocuSign REST API reads as a datasource with three named methods that return envelope
 * documents, envelope status lists or recipient details as DataTables. The platform discovers the
 * methods through ObjectTypes and ObjectList, the filter fields through GetAvailableKeyFields and
 * the columns through GetSchema. GetData then checks the license, loads the business unit's
 * connector settings and dispatches on the method name. Each fetch first calls login_information
 * to get the account baseUrl, then issues a second GET under it with credentials in an
 * X-DocuSign-Authentication header, and walks the XML reply with XmlReader into rows.
 * GetCriteriaList flattens the DataFilter tree into a field-name dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Configuration;
using Intelledox.Datasource;
using Intelledox.Model;
using Intelledox.Controller;

namespace DocuSignConnector
{
    /// <summary>
    /// Datasource provider that reads envelope and recipient information from the DocuSign REST API.
    /// </summary>
    public class DocuSignDataSource : DatasourceProvider
    {
        /// <summary>
        /// Guid of the single "Method" object type; ObjectTypes advertises it and ObjectList
        /// answers only for it.
        /// </summary>
        Guid m_ObjectType_Method = new Guid("168F1BCF-6BA0-4169-B25A-690DC11A6EE8");
        
        /// <summary>
        /// Display names of the three methods. The switches in GetAvailableKeyFields, GetData and
        /// GetSchema match them by lower-cased, trimmed text, so renaming one here needs the same
        /// change in each switch.
        /// </summary>
        List<string> m_MethodNames = new List<string>();

        /// <summary>
        /// Every construction also calls RegisterConnectorSettings, so settings registration
        /// repeats each time a provider instance is created.
        /// </summary>
        public DocuSignDataSource()
        {
            m_MethodNames.Add("Get Envelope Documents");
            m_MethodNames.Add("Get Envelopes Status");
            m_MethodNames.Add("Get Recipient Information");

            DocuSignConnectorSettings.RegisterConnectorSettings();
        }
        
        /// <summary>
        /// Returns a table with no rows whose column names are the filter fields each method reads
        /// from criteria. GetCriteriaList keys must match these names exactly, such as "envelopeId"
        /// or "fromDate". An unknown query gets a table with no columns.
        /// </summary>
        public override DataTable GetAvailableKeyFields(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            
            DataTable table = new DataTable();

            // Matching ignores case and outer spaces, so " Get Envelope Documents " selects the
            // first case.
            switch (query.ToLower().Trim())
            {
                case "get envelope documents":
                    table.Columns.Add("envelopeId");
                    break;
                case "get recipient information":
                    table.Columns.Add("envelopeId");
                    break;
                case "get envelopes status":
                    table.Columns.Add("fromDate");
                    table.Columns.Add("envelopeId");
                    table.Columns.Add("status");
                    break;
                default:
                    break;
            }

            return table;
        }
       
        /// <summary>
        /// Any exception is logged with its message, and an empty table with no columns is
        /// returned. That includes a failed license check, missing settings and an invalid Log
        /// value. An unknown query returns the same empty table. The username and password
        /// arguments are replaced by the stored settings before use.
        /// </summary>
        public override DataTable GetData(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {            
            DataTable table = new DataTable();
            try
            {                
                // Run License key Verification
                if (!LicenseKeyController.HasModule(GetBusinessUnitGuid(), (IntelledoxModule)int.Parse(DocuSignConnectorSettings.GetLicenseKey())))
                    throw new IntelledoxDatasourceException("DocuSign License key not provided");
                
                // Throws ApplicationException when a required setting is blank; the catch below
                // logs it.
                var settings = DocuSignConnectorSettings.GetConnectorSettings(GetBusinessUnitGuid());
                username = settings.Username;
                password = settings.Password;
                var integratorKey = settings.IntegratorKey;
                var url = settings.URL.TrimEnd('/') + "/";

                switch (query.ToLower().Trim())
                {
                    case "get envelope documents":
                        return GetEnvelopeDocuments(username, password, integratorKey, url, criteria);
                    case "get envelopes status":
                        return GetEnvelopesStatus(username, password, integratorKey, url, criteria);
                    case "get recipient information":
                        return GetRecipientInformation(username, password, integratorKey, url, criteria);
                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                DatasourceProvider.LogEvent("DocuSign Error: " + ex.Message, Intelledox.Model.Log.LogCategory.Error);
            }
            return table;
        }
        
        /// <summary>
        /// This provider throws here; rows are only available through GetData.
        /// </summary>
        public override IDataReader GetDataReader(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Declares the columns the platform sees for each method. GetEnvelopeDocuments and
        /// GetEnvelopesStatus start from this table, so their row fields must keep these names.
        /// </summary>
        public override DataTable GetSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            DataTable response = new DataTable();

            switch (query.ToLower().Trim())
            {
                case "get envelope documents":
                    response.Columns.Add("documentId");
                    response.Columns.Add("name");
                    response.Columns.Add("order");
                    response.Columns.Add("pages");
                    response.Columns.Add("type");
                    response.Columns.Add("uri");
                    break;
                case "get envelopes status":
                    response.Columns.Add("certificateUri");
                    response.Columns.Add("documentsCombinedUri");
                    response.Columns.Add("envelopeId");
                    response.Columns.Add("status");
                    response.Columns.Add("statusChangedDateTime");
                    break;
                case "get recipient information":
                    response.Columns.Add("clientUserId");
                    response.Columns.Add("deliveredDateTime");
                    response.Columns.Add("signedDateTime");
                    response.Columns.Add("status");
                    response.Columns.Add("email");
                    response.Columns.Add("name");
                    break;
                default:
                    break;
            }
            return response;
        }
       
        /// <summary>
        /// Returns null for any object type other than Method.
        /// </summary>
        public override string[] ObjectList(string connectionString, Guid objectType, string username, string password, bool windowsAuthentication, string prefixText)
        {

            if (objectType == m_ObjectType_Method)
                return m_MethodNames.ToArray();
            
            return null;
        }
        
        public override Intelledox.Datasource.DatasourceProvider.ObjectType[] ObjectTypes()
        {
            return new[] { new Intelledox.Datasource.DatasourceProvider.ObjectType(m_ObjectType_Method, "Method", false) };
        }
        
        /// <summary>
        /// Fetches login_information with the stored credentials and returns true only on HTTP 200.
        /// HttpWebRequest.GetResponse throws WebException for error statuses, so those reach the
        /// catch, which logs the full exception text before falling through to false.
        /// </summary>
        public override bool TestConnection(string connectionString, string userName, string password, bool windowsAuthentication)
        {
            //Try build webrequest
            //Error if not able to build webrequest
            try
            {
                // Run License key Verification
                if (!LicenseKeyController.HasModule(GetBusinessUnitGuid(), (IntelledoxModule)int.Parse(DocuSignConnectorSettings.GetLicenseKey())))
                    throw new IntelledoxDatasourceException("DocuSign License key not provided");
                
                var settings = DocuSignConnectorSettings.GetConnectorSettings(GetBusinessUnitGuid());

                var username = settings.Username;
                password = settings.Password;
                var integratorKey = settings.IntegratorKey;
                // Trailing slashes are removed, so the "/restapi" path below gets exactly one
                // separator.
                var url = settings.URL.TrimEnd('/');
                const string verb = "GET";

                // Here the URL has no trailing slash, unlike in GetData, so the path starts with
                // "/".
                using (var response = (HttpWebResponse)InitializeRequest(url + "/restapi/v2/login_information", verb, null, username, password, integratorKey).GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                        return true;
                    else if (response.StatusCode == HttpStatusCode.Forbidden) { DatasourceProvider.LogEvent("Forbidden Error: DocuSign", Intelledox.Model.Log.LogCategory.Error); }
                }
            }
            catch (Exception ex)
            {
                DatasourceProvider.LogEvent(ex.ToString(), Intelledox.Model.Log.LogCategory.Error);
            }
            return false;
        }

        /// <summary>
        /// Only equality is offered, so each filter value is used verbatim as the envelopeId,
        /// status or fromDate.
        /// </summary>
        public override List<ComparisonType> SuppportedFilterComparisions(Guid objectType)
        {
            return new List<ComparisonType>(new[] { ComparisonType.Equal });
        }

        #region "Private Methods"

        /// <summary>
        /// Main method for calling Envelopes/{Envelopeid}/recipients GET request
        /// </summary>
        private DataTable GetRecipientInformation(string username, string password, string integratorKey, string url, DataFilter criteria)
        {
            // Makes two requests: login_information supplies baseUrl, then
            // "{baseUrl}/envelopes/{envelopeId}/recipients" returns the recipients. Without an
            // envelopeId filter, TryGetValue leaves the variable null, and it concatenates as an
            // empty segment.
            DataTable result = new DataTable();
            string response = string.Empty;
            string envelopeId = string.Empty;
            GetCriteriaList(criteria).TryGetValue("envelopeId", out envelopeId);
            try
            {
                url += "restapi/v2/login_information";
                url = ParseDataFromResponse(GetResponseBody(InitializeRequest(url, "GET", null, username, password, integratorKey)), "baseUrl");
                url = url + "/envelopes/" + envelopeId + "/recipients";
                response = GetResponseBody(InitializeRequest(url, "GET", null, username, password, integratorKey));

                result.Clear();
                // These columns are declared here rather than taken from GetSchema, so this list
                // and the schema's list are maintained separately.
                result.Columns.Add("deliveredDateTime");
                result.Columns.Add("recipientId");
                result.Columns.Add("recipientIdGuid");
                result.Columns.Add("requireIdLookup");
                result.Columns.Add("routingOrder");
                result.Columns.Add("signedDateTime");
                result.Columns.Add("status");
                result.Columns.Add("userId");
                result.Columns.Add("email");
                result.Columns.Add("name");
                result.Columns.Add("isBulkRecipient");

                using (XmlReader reader = XmlReader.Create(new StringReader(response)))
                {
                    while (reader.Read())
                    {
                        // Each signer element becomes one row, and other recipient kinds are not
                        // read. Every descendant element with a listed name is copied, so when a
                        // name occurs more than once inside a signer the last one wins. Fields
                        // that never appear stay DBNull.
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "signer")
                        {
                            XmlReader subReader = reader.ReadSubtree();
                            DataRow newRow = result.NewRow();
                            while (subReader.Read())
                            {
                                // Dates are converted with Convert.ToDateTime under the current
                                // culture. A value that fails throws FormatException, which is not
                                // a WebException, so it leaves this method and is logged by
                                // GetData.
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "deliveredDateTime")
                                    newRow["deliveredDateTime"] = Convert.ToDateTime(subReader.ReadString());
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "recipientId")
                                    newRow["recipientId"] = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "recipientIdGuid")
                                    newRow["recipientIdGuid"] = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "requireIdLookup")
                                    newRow["requireIdLookup"] = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "routingOrder")
                                    newRow["routingOrder"] = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "signedDateTime")
                                    newRow["signedDateTime"] = Convert.ToDateTime(subReader.ReadString());
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "status")
                                    newRow["status"] = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "userId")
                                    newRow["userId"] = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "email")
                                    newRow["email"] = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "name")
                                    newRow["name"] = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "isBulkRecipient")
                                    newRow["isBulkRecipient"] = subReader.ReadString();
                            }

                            result.Rows.Add(newRow);
                        }
                    }
                }
            }

            catch (WebException ex)
            {
                // A WebException can only come from the two requests, before any columns are
                // added, so the table returned here has neither columns nor rows.
                using (WebResponse errorResponse = ex.Response)
                {
                    // With no response (a DNS failure or timeout) the exception itself is logged.
                    using (Stream data = errorResponse?.GetResponseStream())
                        DatasourceProvider.LogEvent(data == null ? ex.ToString() : new StreamReader(data).ReadToEnd(), Intelledox.Model.Log.LogCategory.Error);
                }
            }
            return result;
        }

        /// <summary>
        /// Main method for calling Envelopes GET request
        /// </summary>
        private DataTable GetEnvelopesStatus(string username, string password, string integratorKey, string url, DataFilter criteria)
        {
            // Starting from GetSchema's columns means the table keeps its columns even when a
            // request fails.
            DataTable result = GetSchema(null, "get envelopes status", m_ObjectType_Method, null, null, null, false);
            string scheme = string.Empty;
            string response = string.Empty;
            string envelopeId = string.Empty;
            string status = string.Empty;
            string fromDate = string.Empty;
            try
            {
                url += "restapi/v2/login_information";
                // scheme holds the account baseUrl; it prefixes the envelope list URL as well as
                // each certificateUri and documentsCombinedUri value.
                scheme = ParseDataFromResponse(GetResponseBody(InitializeRequest(url, "GET", null, username, password, integratorKey)), "baseUrl");

                Dictionary<string, string> criteriaList = GetCriteriaList(criteria);
                              
                // Query parameters follow "?": the first one added has no "&" and later ones take
                // it. With envelopeId "abc", status "sent" and no fromDate, this gives
                // "{baseUrl}/envelopes?envelopeId=abc&status=sent". With no filters, the URL ends
                // in a bare "?".
                url = scheme + "/envelopes?";
                int tmpMonth = -1;
                int tmpDay = -1;
                int tmpYear = -1;
                if (criteriaList.TryGetValue("fromDate", out fromDate))
                {
                    DateTime date;

                    // DateTime.TryParse reads fromDate under the current culture.
                    if (DateTime.TryParse(fromDate, out date))
                    {
                        tmpMonth = date.Month;
                        // A parsed date is sent one day earlier, except on the 1st, which is kept
                        // as is. So 15 March 2024 gives from_date=3%2F14%2F2024, and 1 March 2024
                        // stays 3%2F1%2F2024.
                        if (date.Day == 1)
                            tmpDay = date.Day;
                        else
                            tmpDay = date.Day - 1;
                        tmpYear = date.Year;
                        // "%2F" is the URL-encoded "/", so the API receives the date as M/D/YYYY
                        // with no leading zeros.
                        url = url + "from_date=" + tmpMonth.ToString() + "%2F" + tmpDay.ToString() + "%2F" + tmpYear.ToString();
                    }
                    else
                    {
                        // An unparsable fromDate falls back to one month ago today. In January
                        // this wraps to December of the previous year, so 10 Jan 2024 becomes
                        // 12/10/2023. A day past the end of the earlier month, as on 31 March 2024,
                        // becomes that month's last day (2/29/2024).
                        tmpMonth = DateTime.Now.Month;
                        tmpDay = DateTime.Now.Day;
                        tmpYear = DateTime.Now.Year;
                        if (tmpMonth != 1)
                        {
                            tmpMonth -= 1;
                        }
                        else
                        {
                            tmpMonth = 12;
                            tmpYear -= 1;
                        }
                        tmpDay = Math.Min(tmpDay, DateTime.DaysInMonth(tmpYear, tmpMonth));

                        url = url + "from_date=" + tmpMonth.ToString() + "%2F" + tmpDay.ToString() + "%2F" + tmpYear.ToString();
                    }
                }

                if (criteriaList.TryGetValue("envelopeId", out envelopeId))
                {
                    if (url.EndsWith("?"))
                    {
                        url = url + "envelopeId=" + envelopeId;
                    }
                    else
                    {
                        url = url + "&envelopeId=" + envelopeId;
                    }
                }
                if (criteriaList.TryGetValue("status", out status))
                {
                    if (url.EndsWith("?"))
                    {
                        url = url + "status=" + status;
                    }
                    else
                    {
                        url = url + "&status=" + status;
                    }
                }

                response = GetResponseBody(InitializeRequest(url, "GET", null, username, password, integratorKey));

                // Clear drops rows but keeps the schema columns added by GetSchema.
                result.Clear();

                using (XmlReader reader = XmlReader.Create(new StringReader(response)))
                {
                    while (reader.Read())
                    {
                        // A row is created on every reader node but added only for envelope
                        // elements; the others are discarded without being attached.
                        DataRow newRow = result.NewRow();

                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "envelope")
                        {
                            XmlReader subReader = reader.ReadSubtree();
                            while (subReader.Read())
                            {
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "certificateUri")
                                    newRow["certificateUri"] = scheme + subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "documentsCombinedUri")
                                    newRow["documentsCombinedUri"] = scheme + subReader.ReadString();

                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "envelopeId")
                                    newRow["envelopeId"] = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "status")
                                    newRow["status"] = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "statusChangedDateTime")
                                    newRow["statusChangedDateTime"] = Convert.ToDateTime(subReader.ReadString());
                            }
                            result.Rows.Add(newRow);
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // The table returned here has its schema columns and no rows, because WebException
                // only arises from the requests, before parsing.
                using (WebResponse errorResponse = ex.Response)
                {
                    // With no response (a DNS failure or timeout) the exception itself is logged.
                    using (Stream data = errorResponse?.GetResponseStream())
                        DatasourceProvider.LogEvent(data == null ? ex.ToString() : new StreamReader(data).ReadToEnd(), Intelledox.Model.Log.LogCategory.Error);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unparsable statusChangedDateTime or malformed XML,
                // is rethrown as ApplicationException carrying only the message. GetData then logs
                // it and returns an empty table.
                throw new ApplicationException("DocuSign Datasource error:" + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Main method for calling Envelopes/{Envelopeid}/Documents GET request
        /// </summary>
        private DataTable GetEnvelopeDocuments(string username, string password, string integratorKey, string url, DataFilter criteria)
        {
            // Uses the same two-request pattern as GetRecipientInformation, starting from
            // GetSchema's columns; a missing envelopeId filter again leaves an empty path segment.
            DataTable result = GetSchema(null, "get envelope documents", m_ObjectType_Method, null, null, null, false);
            string scheme = string.Empty;
            string response = string.Empty;
            string envelopeId = string.Empty;
            GetCriteriaList(criteria).TryGetValue("envelopeId", out envelopeId);
            try
            {
                url += "restapi/v2/login_information";
                scheme = ParseDataFromResponse(GetResponseBody(InitializeRequest(url, "GET", null, username, password, integratorKey)), "baseUrl");
                
                url = scheme + "/envelopes/" + envelopeId + "/documents";
                response = GetResponseBody(InitializeRequest(url, "GET", null, username, password, integratorKey));

                string tmpDocumentId = string.Empty;
                string tmpName = string.Empty;
                string tmpOrder = string.Empty;
                string tmpPages = string.Empty;
                string tmpType = string.Empty;
                string tmpUri = string.Empty;

                using (XmlReader reader = XmlReader.Create(new StringReader(response)))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "envelopeDocument")
                        {
                            XmlReader subReader = reader.ReadSubtree();

                            // The six fields are reset for each envelopeDocument, so a document
                            // missing an element gets "" instead of the previous document's value.
                            // Every cell in this table is therefore a string, never DBNull.
                            tmpDocumentId = "";
                            tmpName = "";
                            tmpOrder = "";
                            tmpPages = "";
                            tmpType = "";
                            tmpUri = "";

                            while (subReader.Read())
                            {
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "documentId")
                                    tmpDocumentId = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "name")
                                    tmpName = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "order")
                                    tmpOrder = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "pages")
                                    tmpPages = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "type")
                                    tmpType = subReader.ReadString();
                                if (subReader.NodeType == XmlNodeType.Element && subReader.Name == "uri")
                                    tmpUri = subReader.ReadString();
                            }

                            DataRow newRow = result.NewRow();

                            newRow["documentId"] = tmpDocumentId;
                            newRow["name"] = tmpName;
                            newRow["order"] = tmpOrder;
                            newRow["pages"] = tmpPages;
                            newRow["type"] = tmpType;
                            // uri is prefixed with baseUrl like the URIs in GetEnvelopesStatus;
                            // with no uri element, the cell holds baseUrl alone.
                            newRow["uri"] = scheme + tmpUri;

                            result.Rows.Add(newRow);
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // Returns the table with its schema columns and no rows, because the requests fail
                // before any parsing.
                using (WebResponse errorResponse = ex.Response)
                {
                    // With no response (a DNS failure or timeout) the exception itself is logged.
                    using (Stream data = errorResponse?.GetResponseStream())
                        DatasourceProvider.LogEvent(data == null ? ex.ToString() : new StreamReader(data).ReadToEnd(), Intelledox.Model.Log.LogCategory.Error);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets info of the current business unit Id.
        /// </summary>
        private static Guid GetBusinessUnitGuid()
        {
            try
            {
                int userId;
                User user;
                if (int.TryParse(HttpContext.Current.User.Identity.Name, out userId))
                {
                    user = UserController.GetUser(userId);
                }
                else
                {
                    user = UserController.FindUserByUsername(HttpContext.Current.User.Identity.Name.Substring(HttpContext.Current.User.Identity.Name.LastIndexOf('\\') + 1));
                }

                return user.BusinessUnitGuid;
            }
            catch (System.Exception)
            {
                // Any exception lands here, such as no current HttpContext or a failed user
                // lookup. It falls back to the BusinessGUID app setting, or to the fixed Guid when
                // that setting is absent. A BusinessGUID value that is not a valid Guid throws
                // from here.
                return (WebConfigurationManager.AppSettings["BusinessGUID"] != null) ? new Guid(WebConfigurationManager.AppSettings["BusinessGUID"]) : new Guid("0CC2007E-3344-4059-B368-9BAD2B9BD42B");
            }
        }

        /// <summary>
        /// Builds the HttpWebRequest, adds headers to the request.
        /// and adds the body if specified
        /// </summary>
        private static HttpWebRequest InitializeRequest(string url, string method, string body, string email, string password, string intKey)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Headers are set before any body is written, because HttpWebRequest does not allow
            // header changes once the request stream has been opened.
            AddRequestHeaders(request, email, password, intKey);

            if (body != null)
            {
                AddRequestBody(request, body);
            }

            return request;
        }

        /// <summary>
        /// Adds the proper format for DocuSign authentication 
        ///   in the DocuSign header. This format is different
        ///   because there are many authentication forms. Adds
        ///   the headers to the request parameter.
        /// </summary>
        private static void AddRequestHeaders(HttpWebRequest request, string email, string password, string intKey)
        {
            // Credentials are sent as a small XML document in one header. HtmlEncode escapes &, <,
            // > and quotes, so a password like "a<b&c" is sent as "a&lt;b&amp;c" and the XML stays
            // well formed.
            var authHeader = "<DocuSignCredentials><Username>" + HttpUtility.HtmlEncode(email) +
                "</Username><Password>" + HttpUtility.HtmlEncode(password) + "</Password><IntegratorKey>" +
                HttpUtility.HtmlEncode(intKey) + "</IntegratorKey></DocuSignCredentials>";
            request.Headers.Add("X-DocuSign-Authentication", authHeader);
            // Accept requests XML replies, which is the format every parser in this class reads
            // with XmlReader.
            request.Accept = "application/xml";
            request.ContentType = "application/xml";
        }

        /// <summary>
        /// Adds the body to the request.
        /// </summary>
        private static void AddRequestBody(HttpWebRequest request, string requestBody)
        {
            // create byte array of request body data
            var bytes = System.Text.Encoding.UTF8.GetBytes(requestBody);
            // The byte count is used, not the string length, because UTF-8 may need several bytes
            // per character; "é" is one character but two bytes.
            var length = bytes.Length;

            //Write the request data Stream
            Stream newStream = request.GetRequestStream();
            newStream.Write(bytes, 0, length);
            // Closing the stream completes the body; this has to happen before GetResponse sends
            // the request.
            newStream.Close();
        }

        /// <summary>
        /// Sends the HTTP request and returns a string version of 
        ///   the HTTP response body.
        /// </summary>
        private static string GetResponseBody(HttpWebRequest request)
        {
            // The response is closed so its connection goes back to the pool; left open, the
            // third request to the same host waits for a free connection until it times out.
            using (WebResponse response = request.GetResponse())
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
        }

        /// <summary>
        /// Returns the text of the first element anywhere in the document whose name equals
        /// searchToken, or null if none appears. When the reply holds more than one baseUrl, the
        /// first is used.
        /// </summary>
        private static string ParseDataFromResponse(string response, string searchToken)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(response)))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == searchToken)
                    {
                        return reader.ReadString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Flattens the filter tree depth-first into a map from field name to value. A field on the
        /// node itself is added directly, but subfilter entries use Add, so a field name that
        /// repeats across branches throws ArgumentException. A null criteria gives an empty
        /// dictionary, so no filter fields are found.
        /// </summary>
        private Dictionary<string, string> GetCriteriaList(DataFilter criteria)
        {
            Dictionary<string, string> returnValue = new Dictionary<string, string>();
            if (criteria != null)
            {
                if (!string.IsNullOrEmpty(criteria.FieldName) && !returnValue.ContainsKey(criteria.FieldName))
                    returnValue.Add(criteria.FieldName, criteria.FieldValue);
                if (criteria.SubFilters != null && criteria.SubFilters.Count > 0)
                {
                    foreach (DataFilter subCriteria in criteria.SubFilters)
                    {
                        foreach (KeyValuePair<string, string> pair in GetCriteriaList(subCriteria))
                        {
                            returnValue.Add(pair.Key, pair.Value);
                        }
                    }
                }


            }
            return returnValue;
        }

        #endregion

        static Guid m_SettingsType = new Guid("AADA7C29-C6BA-4B45-B5F7-59CF60B66A89");
    }
}
