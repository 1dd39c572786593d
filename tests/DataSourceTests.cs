using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using DocuSignService;
using Intelledox.Action;
using Intelledox.Datasource;
using Xunit;

namespace DocuSignConnector.Tests
{
    public class DataSourceTests
    {
        [Fact]
        public void LicenceCheckRefusesDataAndConnection()
        {
            // No server is started for this test; the settings only have to exist for the fixed
            // business unit the data source uses outside a web request.
            Host.SetSettings(Host.DataSourceBusinessUnit, Host.Settings("http://127.0.0.1:9/"));
            var log = new StringWriter();
            // Standard error is redirected so the data source's error line can be checked, and it
            // is restored in the finally block so later tests write to the real stream.
            TextWriter error = Console.Error;
            Console.SetError(log);
            try
            {
                var dataSource = new DocuSignDataSource();
                DataTable table = dataSource.GetData(null, "Get Envelopes Status", Guid.Empty, null, null, null, false);
                // A sum of zero means the table has neither columns nor rows.
                Assert.Equal(0, table.Columns.Count + table.Rows.Count);
                Assert.False(dataSource.TestConnection(null, null, null, false));
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Contains("DocuSign Error: DocuSign License key not provided", log.ToString());
        }

        [Fact]
        public void ReadsEnvelopesDocumentsAndRecipientsBehindTheLicenceCheck()
        {
            string url;
            DocuSignServer server = Host.StartDocuSign(out url);
            try
            {
                Guid businessUnit = Guid.NewGuid();
                Host.SetSettings(businessUnit, Host.Settings(url));
                // One envelope is sent normally and one is left as a draft, so the status filter
                // below has two different statuses to tell apart.
                string sent = Send(businessUnit, "name = Ann Smith\nemail = ann@example.com\nsignature = 1,100,100", null);
                string draft = Send(businessUnit, "name = Bob Jones\nemail = bob@example.com\nembedded = true\ndraft = true", "https://forms.example.com/done");

                var dataSource = new DocuSignDataSource();
                // Calls the private readers directly with username, password, integrator key, URL
                // and filter. This goes past the public GetData and its licence check.
                Func<string, DataFilter, DataTable> read = (method, filter) => (DataTable)typeof(DocuSignDataSource)
                    .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(dataSource, new object[] { "ann@example.com", "secret", "key-1", url, filter });

                string today = DateTime.Now.ToString("yyyy-MM-dd");
                // A fromDate of today matches both envelopes, in the order they were sent; three
                // days ahead matches neither.
                DataTable all = read("GetEnvelopesStatus", Filter("fromDate", today));
                Assert.Equal(new[] { sent, draft }, all.Rows.Cast<DataRow>().Select(r => (string)r["envelopeId"]));
                Assert.Equal(url + "restapi/v2/accounts/" + server.AccountId + "/envelopes/" + sent + "/documents/certificate", all.Rows[0]["certificateUri"]);
                Assert.Empty(read("GetEnvelopesStatus", Filter("fromDate", DateTime.Now.AddDays(3).ToString("yyyy-MM-dd"))).Rows);
                // Extra pairs become sub-filters that narrow the result: status "created" leaves
                // only the draft.
                DataTable created = read("GetEnvelopesStatus", Filter("fromDate", today, "status", "created"));
                Assert.Equal(draft, Assert.Single(created.Rows.Cast<DataRow>())["envelopeId"]);
                DataTable one = read("GetEnvelopesStatus", Filter("fromDate", today, "envelopeId", sent));
                Assert.Equal("sent", Assert.Single(one.Rows.Cast<DataRow>())["status"]);

                DataTable documents = read("GetEnvelopeDocuments", Filter("envelopeId", sent));
                Assert.Equal(new[] { "first.pdf", "second.pdf" }, documents.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
                // Each document holds a single /Page object, so the page count is "1".
                Assert.Equal("1", documents.Rows[0]["pages"]);
                // Documents are numbered from 1, so the second file's link ends in /documents/2.
                Assert.Equal(url + "restapi/v2/accounts/" + server.AccountId + "/envelopes/" + sent + "/documents/2", documents.Rows[1]["uri"]);

                DataRow signer = Assert.Single(read("GetRecipientInformation", Filter("envelopeId", draft)).Rows.Cast<DataRow>());
                Assert.Equal(new[] { "Bob Jones", "bob@example.com", "created" }, new[] { signer["name"], signer["email"], signer["status"] });

                // A wrong password gives an empty table, not an exception.
                DataTable refused = (DataTable)typeof(DocuSignDataSource).GetMethod("GetRecipientInformation", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(dataSource, new object[] { "ann@example.com", "wrong", "key-1", url, Filter("envelopeId", sent) });
                Assert.Empty(refused.Rows);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void DesignTimeListsMethodsColumnsAndComparisons()
        {
            var dataSource = new DocuSignDataSource();
            var type = Assert.Single(dataSource.ObjectTypes());
            Assert.Equal("Method", type.Name);
            Assert.Equal(new[] { "Get Envelope Documents", "Get Envelopes Status", "Get Recipient Information" }, dataSource.ObjectList(null, type.Id, null, null, false, null));
            Func<DataTable, string[]> columns = table => table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            // Method names are matched without regard to case or surrounding spaces; an unknown
            // method gives an empty schema and no key fields.
            Assert.Equal(new[] { "fromDate", "envelopeId", "status" }, columns(dataSource.GetAvailableKeyFields(null, " get ENVELOPES status ", type.Id, null, null, null, false)));
            Assert.Equal(new[] { "envelopeId" }, columns(dataSource.GetAvailableKeyFields(null, "Get Recipient Information", type.Id, null, null, null, false)));
            Assert.Equal(6, columns(dataSource.GetSchema(null, " Get Envelope Documents", type.Id, null, null, null, false)).Length);
            Assert.Equal("statusChangedDateTime", columns(dataSource.GetSchema(null, "GET ENVELOPES STATUS", type.Id, null, null, null, false)).Last());
            Assert.Equal("name", columns(dataSource.GetSchema(null, "get recipient information ", type.Id, null, null, null, false)).Last());
            Assert.Empty(columns(dataSource.GetSchema(null, "Get Templates", type.Id, null, null, null, false)));
            Assert.Empty(columns(dataSource.GetAvailableKeyFields(null, "Get Templates", type.Id, null, null, null, false)));
            Assert.Equal(ComparisonType.Equal, Assert.Single(dataSource.SuppportedFilterComparisions(type.Id)));
        }

        /// <summary>
        /// Runs the action with the given signer lines and returns the new envelope's id.
        /// </summary>
        private static string Send(Guid businessUnit, string signer, string returnUrl)
        {
            var inputs = new Dictionary<string, string> { { "Email Subject", "s" }, { "Email Body", "b" }, { "Signer (parameter = value)", signer } };
            if (returnUrl != null)
            {
                inputs.Add("Embedded Signing Return URL", returnUrl);
            }
            ActionResult result = Host.Run(Host.Properties(businessUnit, inputs, "first.pdf", "second.pdf"));
            return Host.Output(result, "Envelope Id");
        }

        /// <summary>
        /// The first pair becomes the top-level filter and each following pair becomes a
        /// sub-filter, so more must hold an even number of strings; an odd count reads past its
        /// end.
        /// </summary>
        private static DataFilter Filter(string field, string value, params string[] more)
        {
            var filter = new DataFilter { FieldName = field, FieldValue = value };
            for (int index = 0; index < more.Length; index += 2)
            {
                filter.SubFilters.Add(new DataFilter { FieldName = more[index], FieldValue = more[index + 1] });
            }
            return filter;
        }
    }
}
