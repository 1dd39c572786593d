using System;
using System.Collections.Generic;
using System.Linq;
using DocuSignService;
using Intelledox.Action;
using Xunit;

namespace DocuSignConnector.Tests
{
    public class ActionTests : IDisposable
    {
        private readonly DocuSignServer _server;
        private readonly string _url;
        /// <summary>
        /// A new GUID for each test instance, so settings that one test overwrites never reach
        /// another test's runs.
        /// </summary>
        private readonly Guid _businessUnit = Guid.NewGuid();

        public ActionTests()
        {
            _server = Host.StartDocuSign(out _url);
            Host.SetSettings(_businessUnit, Host.Settings(_url));
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// Name and email always come first; the caller's signer lines are appended after them. The
        /// return URL input is added only when one is given, because one test needs it to be
        /// absent.
        /// </summary>
        private ActionProperties Inputs(string signer, string returnUrl = null)
        {
            var inputs = new Dictionary<string, string>
            {
                { "Email Subject", "Please sign" }, { "Email Body", "Two documents to sign" },
                { "Signer (parameter = value)", "name = Ann Smith\nemail = ann@example.com\n" + signer }
            };
            if (returnUrl != null)
            {
                inputs.Add("Embedded Signing Return URL", returnUrl);
            }
            return Host.Properties(_businessUnit, inputs, "first.pdf", "second.pdf");
        }

        [Fact]
        public void RunSendsTheEnvelopeWithDocumentsSignerAndTabs()
        {
            // Each tab is page, then two coordinates; the asserts below read the second number as
            // XPosition and the third as YPosition, and "::" separates extra values from the
            // position.
            var properties = Inputs("signature = 1,100,100\ndatesigned = 1,100,150\ntext1 = 1,100,200 :: hello :: Name\ncheckbox1 = 1,50,50 :: agree");
            ActionResult result = Host.Run(properties);

            Assert.Equal(ActionResultType.OK, result.Result);
            string envelopeId = Host.Output(result, "Envelope Id");
            StoredEnvelope envelope = _server.Envelopes[envelopeId];
            Assert.Equal("sent", envelope.Status);
            Assert.Equal(new[] { "first.pdf", "second.pdf" }, envelope.Definition.Documents.Select(d => d.Name));
            var signer = Assert.Single(envelope.Definition.Recipients.Signers);
            Assert.Equal("Ann Smith", signer.Name);
            Assert.Equal("100", Assert.Single(signer.Tabs.SignHereTabs).XPosition);
            Assert.Equal("150", Assert.Single(signer.Tabs.DateSignedTabs).YPosition);
            Assert.Equal("text1", Assert.Single(signer.Tabs.TextTabs).TabLabel);
            Assert.Equal("checkbox1", Assert.Single(signer.Tabs.CheckboxTabs).TabLabel);
            Assert.Equal("DocuSign response: EnvelopeId: " + envelopeId + ", status: sent", Assert.Single(properties.Wizard.Messages).Description);
        }

        [Fact]
        public void RunWithWrongPasswordStopsOnLoginAndTheRightOneIsSentAsWritten()
        {
            // The constructor's server only knows the password "secret", so this login fails and
            // no envelope may be stored.
            Host.SetSettings(_businessUnit, Host.Settings(_url, "wrong"));
            var properties = Inputs("signature = 1,100,100");
            Assert.Equal(ActionResultType.ErrorStop, Host.Run(properties).Result);
            Assert.StartsWith("Send to DocuSign Action Error: \"DocuSign login failed", Assert.Single(properties.Messages));
            Assert.Empty(_server.Envelopes);

            string url;
            // A second server whose password holds &, <, > and quotes; the run succeeds only if
            // the action sends these characters unchanged.
            DocuSignServer server = Host.StartDocuSign(out url, "p&ss<\"word\">");
            try
            {
                Host.SetSettings(_businessUnit, Host.Settings(url, "p&ss<\"word\">"));
                Assert.Equal(ActionResultType.OK, Host.Run(Inputs("signature = 1,100,100")).Result);
            }
            finally
            {
                // Only this extra server is stopped here; Dispose stops the constructor's one.
                server.Stop();
            }
        }

        [Fact]
        public void EmbeddedSigningGivesTheRecipientViewWithTheEnvelopeIdInItsReturnUrl()
        {
            // The {{envelopeID}} placeholder in the return URL must be replaced by the new
            // envelope's id, which the asserts below expect URL-escaped at the end of the view
            // link.
            ActionResult result = Host.Run(Inputs("embedded = true", "https://forms.example.com/done?env={{envelopeID}}"));

            Assert.Equal(ActionResultType.OK, result.Result);
            string envelopeId = Host.Output(result, "Envelope Id");
            string view = Host.Output(result, "Embedded Signer URL");
            Assert.StartsWith(_url + "signing/" + envelopeId + "/1?returnUrl=", view);
            Assert.EndsWith(Uri.EscapeDataString("https://forms.example.com/done?env=" + envelopeId), view);

            // Embedded signing without a return URL must stop with an error instead of sending.
            var properties = Inputs("embedded = true");
            Assert.Equal(ActionResultType.ErrorStop, Host.Run(properties).Result);
            Assert.Contains("For embedded signing please provide an Embedded Signing Return URL", Assert.Single(properties.Messages));
        }

        [Fact]
        public void DraftModeStoresACreatedEnvelopeAndGivesTheSenderView()
        {
            // With draft = true the envelope stays "created", and the link points at the sending
            // view, which has no recipient number after the id.
            ActionResult result = Host.Run(Inputs("embedded = true\ndraft = true", "https://forms.example.com/done"));

            Assert.Equal(ActionResultType.OK, result.Result);
            string envelopeId = Host.Output(result, "Envelope Id");
            Assert.Equal("created", _server.Envelopes[envelopeId].Status);
            Assert.StartsWith(_url + "sending/" + envelopeId + "?returnUrl=", Host.Output(result, "Embedded Signer URL"));
        }
    }
}
