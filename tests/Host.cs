using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DocuSignConnector;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard.Design;

namespace DocuSignConnector.Tests
{
    /// <summary>Does the host's part for the tests: settings values, action inputs and documents.</summary>
    internal static class Host
    {
        /// <summary>The business unit the data source falls back to outside a web request.</summary>
        public static readonly Guid DataSourceBusinessUnit = new Guid("0CC2007E-3344-4059-B368-9BAD2B9BD42B");

        /// <summary>
        /// Under Mono the first use of System.Web (HttpUtility, as the data source's requests make)
        /// swaps the configuration system for its web one, which in the test AppDomain no longer
        /// reads this assembly's config file. The host reads its own config, so the original system is
        /// put back once System.Web has made that swap.
        /// </summary>
        static Host()
        {
            FieldInfo configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object original = configSystem?.GetValue(null);
            System.Web.HttpUtility.HtmlEncode("");
            configSystem?.SetValue(null, original);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the DocuSign stand-in on a free port, knowing the credentials that Settings gives.</summary>
        public static DocuSignService.DocuSignServer StartDocuSign(out string url, string password = "secret")
        {
            url = "http://127.0.0.1:" + FreePort() + "/";
            var server = new DocuSignService.DocuSignServer(url, "ann@example.com", password, "key-1");
            server.Start();
            return server;
        }

        public static void SetSettings(Guid businessUnit, Dictionary<string, string> values)
        {
            new DocuSignAction();
            Guid settingsType = ConnectorSettingsTypeController.SettingsTypes.Single(t => t.Value == "DocuSign").Key;
            var elements = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnit, settingsType);
            foreach (var value in values)
            {
                elements.Values.Single(e => e.Name == value.Key).ElementValue = value.Value;
            }
        }

        public static Dictionary<string, string> Settings(string url, string password = "secret", bool logging = false)
        {
            return new Dictionary<string, string>
            {
                { "Username", "ann@example.com" }, { "Password", password }, { "Integrator Key", "key-1" },
                { "DocuSign Environment URL", url }, { "Logging", logging.ToString() }
            };
        }

        public static ActionProperties Properties(Guid businessUnit, Dictionary<string, string> inputs, params string[] documentNames)
        {
            var action = new DocuSignAction();
            var properties = new ActionProperties { BusinessUnitGuid = businessUnit, UserGuid = Guid.NewGuid() };
            foreach (var input in inputs)
            {
                properties.ActionInputs.Add(new RoutingOption { ElementTypeId = action.Attributes[input.Key], OutputValue = input.Value });
            }
            foreach (string name in documentNames)
            {
                properties.Documents.Add(new Document { DisplayName = name, Extension = ".pdf", Content = Encoding.ASCII.GetBytes("%PDF-1.4 1 0 obj << /Type /Page >> endobj %%EOF") });
            }
            return properties;
        }

        public static ActionResult Run(ActionProperties properties)
        {
            return new DocuSignAction().Run(properties);
        }

        public static string Output(ActionResult result, string name)
        {
            return result.Outputs.Single(o => o.Name == name).Value;
        }
    }
}
