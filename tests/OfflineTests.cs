/*
 * Tests the DocuSign connector's settings reader and the action's input checks. Settings are
 * stored per business unit through Host.SetSettings, then read back by
 * DocuSignConnectorSettings.GetConnectorSettings or used by Host.Run. Each check compares the
 * returned values or the start of the error message.
 */
using System;
using System.Collections.Generic;
using Intelledox.Action;
using Xunit;

namespace DocuSignConnector.Tests
{
    public class OfflineTests
    {
        [Fact]
        public void ConnectorSettingsTakeDefaultsAndRefuseBlankOrBadValues()
        {
            Guid businessUnit = Guid.NewGuid();
            // Only the three credential keys are stored, so URL and Log must come from defaults:
            // the demo address and false.
            Host.SetSettings(businessUnit, new Dictionary<string, string> { { "Username", "ann" }, { "Password", "pw" }, { "Integrator Key", "key" } });
            var settings = DocuSignConnectorSettings.GetConnectorSettings(businessUnit);
            Assert.Equal("https://demo.docusign.net/", settings.URL);
            Assert.False(settings.Log);

            var refusals = new Dictionary<string, string>
            {
                { "Username", "Username parameter" }, { "Password", "Password parameter" },
                { "Integrator Key", "Integrator Key parameter" }, { "DocuSign Environment URL", "Url parameter" }
            };
            foreach (var refusal in refusals)
            {
                // A new unit for each case keeps every refusal apart from settings stored under
                // earlier units.
                Guid other = Guid.NewGuid();
                var values = new Dictionary<string, string> { { "Username", "ann" }, { "Password", "pw" }, { "Integrator Key", "key" } };
                // A single space rather than a missing key shows that whitespace-only values count
                // as missing. For the URL key, which the defaults would otherwise fill, this sets
                // it explicitly blank.
                values[refusal.Key] = " ";
                Host.SetSettings(other, values);
                var error = Assert.Throws<ApplicationException>(() => DocuSignConnectorSettings.GetConnectorSettings(other));
                Assert.StartsWith(refusal.Value + " in DocuSign connector settings is missing", error.Message);
            }

            // The only value stored here is the logging text "yes", and the expected error is the
            // logging one, so anything other than true or false is refused.
            Host.SetSettings(businessUnit, new Dictionary<string, string> { { "Logging", "yes" } });
            Assert.Equal("DocuSign Log Setting must be true or false", Assert.Throws<ApplicationException>(() => DocuSignConnectorSettings.GetConnectorSettings(businessUnit)).Message);
        }

        [Fact]
        public void RunStopsOnMissingOrMalformedInputsBeforeLogin()
        {
            Guid businessUnit = Guid.NewGuid();
            // Settings point at local port 9, and every case is expected to end in ErrorStop with
            // exactly one message.
            Host.SetSettings(businessUnit, Host.Settings("http://127.0.0.1:9/"));
            // Recipient inputs are newline-separated "parameter = value" lines.
            const string signer = "name = Ann Smith\nemail = ann@example.com";
            // Each case pairs inputs with the start of the expected message. The last case adds a
            // line with no "=", which the parser reports as malformed for Signer.
            var cases = new List<KeyValuePair<Dictionary<string, string>, string>>
            {
                Case("Email Subject is missing or empty", new Dictionary<string, string> { { "Email Body", "b" }, { "Signer (parameter = value)", signer } }),
                Case("Email Body is missing or empty", new Dictionary<string, string> { { "Email Subject", "s" }, { "Signer (parameter = value)", signer } }),
                Case("DocuSign requires at least one recipient", new Dictionary<string, string> { { "Email Subject", "s" }, { "Email Body", "b" } }),
                Case("Agent requires name parameter", new Dictionary<string, string> { { "Email Subject", "s" }, { "Email Body", "b" }, { "Agent (parameter = value)", "email = a@example.com" } }),
                Case("Editor requires email parameter", new Dictionary<string, string> { { "Email Subject", "s" }, { "Email Body", "b" }, { "Editor (parameter = value)", "name = Ann" } }),
                Case("Parameter malformed for Signer [parameter = value]", new Dictionary<string, string> { { "Email Subject", "s" }, { "Email Body", "b" }, { "Signer (parameter = value)", signer + "\nsignature 1,1,1" } }),
            };
            foreach (var c in cases)
            {
                var properties = Host.Properties(businessUnit, c.Key, "a.pdf");
                Assert.Equal(ActionResultType.ErrorStop, Host.Run(properties).Result);
                // The message is the fixed prefix, a quote, then the reason. StartsWith ignores
                // any trailing text, and Assert.Single fails if more than one message was added.
                Assert.StartsWith("Send to DocuSign Action Error: \"" + c.Value, Assert.Single(properties.Messages));
            }
        }

        /// <summary>
        /// The inputs become the key and the message becomes the value, the reverse of the argument
        /// order, so the loop reads c.Key as the inputs.
        /// </summary>
        private static KeyValuePair<Dictionary<string, string>, string> Case(string message, Dictionary<string, string> inputs)
        {
            return new KeyValuePair<Dictionary<string, string>, string>(inputs, message);
        }
    }
}
