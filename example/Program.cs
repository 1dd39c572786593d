/*
 * Runs the DocuSign action once outside the host and reports what it produced. Values from
 * App.config override the connector's registered settings elements. The inputs file and the
 * remaining arguments become the action's inputs and documents, and the outputs and messages are
 * printed. The "Envelope Id" output then drives a status query through the data source. The exit
 * code is 0 only when the action returned OK.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using DocuSignConnector;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Datasource;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;

namespace Example
{
    /// <summary>
    /// Does what the host platform would: creates the action and the data source, puts the settings
    /// values from App.config into the host, runs the action on the inputs file and documents given,
    /// then asks the data source about the new envelope.
    /// Usage: Example.exe inputs.txt document.pdf [document2.pdf ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var action = new DocuSignAction();
            var dataSource = new DocuSignDataSource();
            // new Guid throws if the BusinessGUID key is missing or is not a valid Guid.
            Guid businessUnit = new Guid(ConfigurationManager.AppSettings["BusinessGUID"]);
            // Single throws unless exactly one registered settings type is named "DocuSign".
            Guid settingsType = ConnectorSettingsTypeController.SettingsTypes.Single(t => t.Value == "DocuSign").Key;
            // The assignments below stick because GetConnectorSettingsElementTypes hands back the
            // same cached collection for a business unit and type on every call.
            foreach (var element in ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnit, settingsType).Values)
            {
                // A setting that App.config does not name keeps its current value, which is its
                // registered default the first time.
                element.ElementValue = ConfigurationManager.AppSettings[element.Name] ?? element.ElementValue;
            }

            var properties = new ActionProperties { BusinessUnitGuid = businessUnit, UserGuid = Guid.NewGuid() };
            // args[0] must exist, or indexing throws before anything runs.
            foreach (var input in ReadInputs(args[0]))
            {
                // The indexer throws KeyNotFoundException for an attribute name the action never
                // registered. A repeated name adds a separate input each time.
                properties.ActionInputs.Add(new RoutingOption { ElementTypeId = action.Attributes[input.Key], OutputValue = input.Value });
            }
            foreach (string path in args.Skip(1))
            {
                // GetExtension keeps the dot, so "a.pdf" gives ".pdf".
                properties.Documents.Add(new Document { DisplayName = Path.GetFileName(path), Extension = Path.GetExtension(path), Content = File.ReadAllBytes(path) });
            }

            ActionResult result = action.Run(properties);
            Console.WriteLine("Result: " + result.Result);
            foreach (ActionOutput output in result.Outputs)
            {
                Console.WriteLine("Output " + output.Name + ": " + output.Value);
            }
            foreach (Message message in properties.Wizard.Messages)
            {
                Console.WriteLine(message.Severity + ": " + message.Description);
            }
            properties.Messages.ForEach(message => Console.WriteLine("Message: " + message));

            var methodType = dataSource.ObjectTypes().Single();
            Console.WriteLine("Data source object type: " + methodType.Name);
            Console.WriteLine("Methods: " + string.Join(", ", dataSource.ObjectList(null, methodType.Id, null, null, false, null)));
            // This is null when the action produced no "Envelope Id" output, for instance after a
            // failure. The filter then carries a null value.
            string envelopeId = result.Outputs.Where(o => o.Name == "Envelope Id").Select(o => o.Value).FirstOrDefault();
            var filter = new DataFilter { FieldName = "envelopeId", FieldValue = envelopeId };
            DataTable table = dataSource.GetData(null, "Get Envelopes Status", methodType.Id, filter, null, null, false);
            Console.WriteLine("GetData rows: " + table.Rows.Count);
            Console.WriteLine("TestConnection: " + dataSource.TestConnection(null, null, null, false));
            return result.Result == ActionResultType.OK ? 0 : 1;
        }

        /// <summary>"[Attribute name]" lines, each followed by that attribute's value lines; in file order, one input a block, so a name may repeat.</summary>
        private static List<KeyValuePair<string, string>> ReadInputs(string path)
        {
            var inputs = new List<KeyValuePair<string, string>>();
            foreach (string line in File.ReadAllLines(path))
            {
                // A header must fill the whole line. " [Subject]" with a leading space is read as
                // a value line, and "[]" gives an empty name.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inputs.Add(new KeyValuePair<string, string>(line.Substring(1, line.Length - 2), ""));
                }
                else if (inputs.Count > 0 && line.Trim().Length > 0)
                {
                    var last = inputs[inputs.Count - 1];
                    // Example: "[Subject]", "Hello", "", "World" gives ("Subject",
                    // "Hello\nWorld"). Blank lines and lines before the first header are dropped,
                    // and value lines keep their own spacing because Trim only tests emptiness.
                    inputs[inputs.Count - 1] = new KeyValuePair<string, string>(last.Key, (last.Value.Length > 0 ? last.Value + "\n" : "") + line);
                }
            }
            return inputs;
        }
    }
}
