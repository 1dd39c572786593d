using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using DocuSignService;
using Intelledox.Action;
using SqlServer;
using Xunit;

namespace DocuSignConnector.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void LoggingWritesOneRowPerRecipientAndStopsWhenTheDatabaseIsDown()
        {
            string url;
            DocuSignServer docuSign = Host.StartDocuSign(out url);
            var database = new SqlServerStandIn(int.Parse(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString.Split(',', ';')[2]));
            database.Start();
            try
            {
                Guid businessUnit = Guid.NewGuid();
                Host.SetSettings(businessUnit, Host.Settings(url, logging: true));
                // 5000 characters is more than 4000, so the body travels as nvarchar(max). At
                // 10000 bytes it also spans more than one 4096-byte packet.
                string body = new string('b', 5000);
                var inputs = new Dictionary<string, string>
                {
                    { "Email Subject", "Please sign" }, { "Email Body", body },
                    { "Signer (parameter = value)", "name = Ann Smith\nemail = ann@example.com\nsignature = 1,100,100" },
                    { "Carbon Copy (parameter = value)", "name = Bob Jones\nemail = bob@example.com\norder = 2" }
                };
                var properties = Host.Properties(businessUnit, inputs, "first.pdf", "second.pdf");
                ActionResult result = Host.Run(properties);

                Assert.True(result.Result == ActionResultType.OK, string.Join(" ", properties.Messages));
                string envelopeId = Host.Output(result, "Envelope Id");
                // Only this envelope's log calls count, so calls from other runs do not affect the
                // check.
                List<ProcedureCall> rows = database.Calls.Where(c => c.Procedure == "spDocuSign_Log" && (string)c["@EnvelopeId"] == envelopeId).ToList();
                Assert.Equal(new[] { "Ann Smith", "Bob Jones" }, rows.Select(r => r["@RecipientName"]));
                Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, rows.Select(r => r["@RecipientEMail"]));
                foreach (ProcedureCall row in rows)
                {
                    Assert.Equal("Please sign", row["@EMailSubject"]);
                    Assert.Equal(body, row["@EMailBody"]);
                    Assert.Equal(false, row["@Embedded"]);
                    Assert.Equal(2, row["@NumberDocuments"]);
                    Assert.Equal(properties.Wizard.Variables.RunId, row["@RunId"]);
                }

                // With the database down, the next run must stop with a logging error rather than
                // report success.
                database.Stop();
                properties = Host.Properties(businessUnit, inputs, "first.pdf");
                Assert.Equal(ActionResultType.ErrorStop, Host.Run(properties).Result);
                Assert.StartsWith("Send to DocuSign Action Error: \"Not possible to record Log", Assert.Single(properties.Messages));
            }
            finally
            {
                // Both servers are stopped even when an assertion fails, so their ports and
                // threads are released.
                database.Stop();
                docuSign.Stop();
            }
        }
    }
}
