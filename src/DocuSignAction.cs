using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using System.Text.RegularExpressions;
using System.Configuration;
using System.Web.UI.WebControls;
using System.Data;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using Intelledox.Action;
using Intelledox.Model;
using DocuSign.eSign.Api;
using DocuSign.eSign.Model;
using DocuSign.eSign.Client;
using Newtonsoft.Json;
using Configuration = DocuSign.eSign.Client.Configuration;
using ListItem = DocuSign.eSign.Model.ListItem;

namespace DocuSignConnector
{
    /// <summary>
    /// Keeps no per-run state in fields: the recipient dictionaries, flags, tab lists and envelope
    /// that Run builds all live in its local variables, so separate Run calls share only the fixed
    /// GUIDs, names and font list declared here.
    /// </summary>
    public class DocuSignAction : ActionProvider
    {
        // Supported fonts, only applies to creation ( not recipient processing, that is static )
        private static readonly List<string> SUPPORTEDFONTS = new List<string>() { "arial", "arialnarrow", "calibri", "couriernew", "garamond", "georgia", "helvetica", "lucidaconsole", "tahoma", "timesnewroman", "trebuchet", "verdana", "ocra", "msgothic", "msmincho" };

        // Action Type
        private readonly System.Guid _actionTypeId = new System.Guid("AADA7C29-C6BA-4B45-B5F7-59CF60B66A89");

        // Action Attributes
        private readonly System.Guid _attribute_EmailSubject = new System.Guid("70A2F80F-BF50-4E37-8375-EE23FC17FB75");
        /// <summary>
        /// Each attribute GUID is used twice through the same field: once when the constructor
        /// registers the attribute and once when Run compares it with RoutingOption.ElementTypeId,
        /// so registration and lookup stay in step as long as both go through these fields.
        /// </summary>
        private readonly System.Guid _attribute_EmailBody = new System.Guid("7DC944B8-F766-458C-8D86-B405B37335DC");
        private readonly System.Guid _attribute_EmbeddedSignerReturnURL = new System.Guid("A94204AA-4C48-4A16-861E-70AA347653F0");
        private readonly System.Guid _attribute_BrandId = new System.Guid("C5C2B362-B7B2-4871-A6DD-32F18208F4F5");
        /// <summary>
        /// The recipient attributes from Signer to Intermediary each lead to one branch of Run's
        /// input loop. That branch tags the parsed dictionary with a lowercase type string such as
        /// "signer" or "carboncopy", and it is that string, not the GUID, that later picks the
        /// recipient-building branch.
        /// </summary>
        private readonly System.Guid _attribute_Signer = new System.Guid("AC53C4FD-8DFD-40E1-BFFF-75E1901E71BD");
        private readonly System.Guid _attribute_Agent = new System.Guid("03B2C630-65AB-4531-A3E8-F59706F13A4F");
        private readonly System.Guid _attribute_CarbonCopy = new System.Guid("C7D2CC85-947C-47B4-A463-4716EE99C2E3");
        private readonly System.Guid _attribute_CertifiedDelivery = new System.Guid("9B16CEA7-C60F-4820-8955-91DC30E48397");
        private readonly System.Guid _attribute_Editor = new System.Guid("5C2E9253-BEF7-4EA5-BA66-54F1922F1175");
        private readonly System.Guid _attribute_InPersonSigner = new System.Guid("059B01F9-6071-46FC-B45F-005E0A94DB38");
        private readonly System.Guid _attribute_Intermediary = new System.Guid("E3DF15B7-22DA-42BD-B62C-346E9CFB55BB");
        /// <summary>
        /// The supplemental documents input uses the same "key = value" line syntax as recipients;
        /// Run reads only its "v" and "va" keys, each holding a comma list of document display
        /// names.
        /// </summary>
        private readonly System.Guid _attribute_supplemental = new System.Guid("2D7D1738-B104-40DB-911F-4095F51190F5");

        // Global variables
        private System.Guid _outputAttribute_EmbedSignerUrl = new System.Guid("8F0D6F1E-7CC6-4EC2-826C-10BD48A5BAA8");
        /// <summary>
        /// Together with the field above, identifies the outputs placed in result.Outputs; the
        /// envelope ID output is added on every successful run, the signer URL output only when a
        /// recipient asked for embedded signing.
        /// </summary>
        private System.Guid _outputAttribute_EnvelopeId = new System.Guid("2D89150D-1E59-48E7-85F5-CE9358277A10");
        /// <summary>
        /// Used both as the registered output name and as the Name written onto the output object
        /// in Run, so the two always match.
        /// </summary>
        private const string EMBED_SIGNER_URL = "Embedded Signer URL";
        private const string ENVELOPE_ID = "Envelope Id";
        /// <summary>
        /// Regex alternation tries "\r\n" first, so a Windows line break splits once. If "\r" were
        /// tried first, "a\r\nb" would give "a", "" and "b", and the empty middle entry would make
        /// ExtractKeyValue throw "No parameters provided".
        /// </summary>
        private const string SPLITPATTERN = "\r\n|\r|\n";
        /// <summary>
        /// Used when a recipient has no "font" key or names a font outside SUPPORTEDFONTS; it keeps
        /// its capitalised spelling, while a chosen supported font is sent in the lowercase,
        /// space-free form used for the lookup.
        /// </summary>
        private const string DEFAULTFONT = "Calibri";

        /// <summary>
        /// Every attribute and output registration passes ActionTypeID(), the same GUID the type
        /// itself is registered under just before them, which ties all of them to this one action
        /// type.
        /// </summary>
        public DocuSignAction()
        {
            // Runs before GetLicenseKey is read for the type registration below.
            DocuSignConnectorSettings.RegisterConnectorSettings();

            // Register the Action Type
            base.RegisterActionType(ActionTypeID(), "Send to DocuSign", false, DocuSignConnectorSettings.GetLicenseKey());

            // Register Action Attributes
            base.RegisterActionAttribute(ActionTypeID(), _attribute_EmailSubject, "Email Subject", 1, true);
            // Subject and body are registered with identical arguments; Run later rejects either
            // one when it is empty or whitespace only.
            base.RegisterActionAttribute(ActionTypeID(), _attribute_EmailBody, "Email Body", 1, true);
            // Brand ID is optional; Run copies it onto the envelope only when it is not empty.
            base.RegisterActionAttribute(ActionTypeID(), _attribute_BrandId, "Brand ID", 0, true);
            // Each recipient attribute's value is a block of "parameter = value" lines. An action
            // may carry several inputs of the same attribute, and each of them becomes its own
            // recipient in input order.
            base.RegisterActionAttribute(ActionTypeID(), _attribute_Signer, "Signer (parameter = value)", 0, true);
            base.RegisterActionAttribute(ActionTypeID(), _attribute_Agent, "Agent (parameter = value)", 0, true);
            base.RegisterActionAttribute(ActionTypeID(), _attribute_CarbonCopy, "Carbon Copy (parameter = value)", 0, true);
            base.RegisterActionAttribute(ActionTypeID(), _attribute_CertifiedDelivery, "Certified Delivery (parameter = value)", 0, true);
            base.RegisterActionAttribute(ActionTypeID(), _attribute_Editor, "Editor (parameter = value)", 0, true);
            base.RegisterActionAttribute(ActionTypeID(), _attribute_InPersonSigner, "In Person Signer (parameter = value)", 0, true);
            base.RegisterActionAttribute(ActionTypeID(), _attribute_Intermediary, "Intermediary (parameter = value)", 0, true);
            // Only needed when some recipient has "embedded = true"; Run then throws if it is
            // blank, and a "{{envelopeID}}" token inside it is replaced with the new envelope's ID
            // before the view is requested.
            base.RegisterActionAttribute(ActionTypeID(), _attribute_EmbeddedSignerReturnURL, "Embedded Signing Return URL", 0, false);
            // Its lines "v = ..." and "va = ..." name documents that must be viewed, or viewed and
            // accepted, by matching on each document's display name.
            base.RegisterActionAttribute(ActionTypeID(), _attribute_supplemental, "Supplemental Documents", 0, false);

            // Register Action Outputs
            base.RegisterActionOutput(ActionTypeID(), _outputAttribute_EmbedSignerUrl, EMBED_SIGNER_URL);
            // Output values are filled in only at the end of a successful Run; a failed run sets
            // no outputs.
            base.RegisterActionOutput(ActionTypeID(), _outputAttribute_EnvelopeId, ENVELOPE_ID);
        }

        /// <summary>
        /// Returns the fixed type GUID that every registration call in the constructor passes.
        /// </summary>
        public override Guid ActionTypeID()
        {
            return _actionTypeId;
        }

        /// <summary>
        /// Works in four phases: gather and validate inputs, build recipients with their tabs,
        /// attach documents and create the envelope with an optional view URL, then log and report.
        /// Recipients are handled in the order of properties.ActionInputs, and that order fixes
        /// each RecipientId as its position plus one. Local state links the phases: the embedded
        /// flag, the embedded recipient's index, name and email, and draftMode are set while
        /// building recipients and read only when the envelope is created.
        /// </summary>
        public override ActionResult Run(ActionProperties properties)
        {
            // The result starts as ErrorStop and becomes OK only in the last statement of the try
            // block, so any exception, even one thrown by the SQL logging after the envelope
            // already exists, leaves ErrorStop.
            var result = new ActionResult();
            result.Result = ActionResultType.ErrorStop;

            // Every exception below, whether thrown on purpose for bad Design input or raised by
            // the DocuSign client or the SQL code, ends in the single catch at the end of the
            // method.
            try
            {
                // Get Settings from Intelledox
                DocuSignConnectorSettings.Settings settings = DocuSignConnectorSettings.GetConnectorSettings(properties.BusinessUnitGuid);
                // Settings are read per business unit, so units can hold different credentials and
                // service URLs; the same four values feed both the login call and the envelope
                // calls.
                string username = settings.Username;
                string password = settings.Password;
                string integratorKey = settings.IntegratorKey;
                string docuSignURL = settings.URL;
                // One switch drives two things: the account list kept for a failed-login message
                // in LogIntoApi, and the per-recipient SQL log written after the envelope is
                // created.
                bool log = settings.Log;

                // Mandatory Action Properties
                var accountId = string.Empty;
                // Each of these is overwritten by the matching input, so if an attribute appears
                // more than once the later input wins.
                var emailSubject = string.Empty;
                var emailBody = string.Empty;
                var embeddedSigningReturnURL = string.Empty;
                var brandId = string.Empty;
                // Zero-based position in recipients of the single embedded recipient. It also
                // becomes that recipient's ClientUserId, and the recipient view request quotes the
                // same string; for example an embedded third recipient gives index 2 and
                // ClientUserId "2".
                int returnURLRecipientCounter = 0;
                var returnURLName = string.Empty;
                var returnURLEmail = string.Empty;
                // False until the first recipient with "embedded = true"; from then on any later
                // recipient that carries an "embedded" key at all, even "false", is rejected.
                bool embedded = false;
                // Set only inside a recipient's embedded block; when both it and embedded are true
                // at creation time, the envelope is saved as a draft and a sender view is returned
                // instead of a recipient view.
                bool draftMode = false;

                // Replaced, not merged, by each supplemental input, so only the last supplemental
                // input counts.
                Dictionary<string, string> supplementalDocuments = new Dictionary<string, string>();

                // Get Action Properties
                List<Dictionary<string, string>> recipients = new List<Dictionary<string, string>>();
                // Inputs whose ElementTypeId matches none of the attributes fall through every
                // branch and are ignored.
                foreach (RoutingOption input in properties.ActionInputs)
                {
                    // Subject and body are taken as given; their emptiness is checked only after
                    // all inputs are read.
                    if (input.ElementTypeId == _attribute_EmailSubject) //Email Subject
                    {
                        emailSubject = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _attribute_EmailBody) //Email Body
                    {
                        emailBody = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _attribute_BrandId) //Brand ID
                    {
                        brandId = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _attribute_EmbeddedSignerReturnURL) // Return URL
                    {
                        embeddedSigningReturnURL = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _attribute_Signer)
                    {
                        // Example: the three lines "name = A", "email = …" and "signature = \s1\"
                        // become three array entries, which ExtractKeyValue turns into the keys
                        // "name", "email" and "signature" with trimmed values.
                        string[] splitSigner = Regex.Split(input.OutputValue, SPLITPATTERN);
                        Dictionary<string, string> signerProcessed = ExtractKeyValue(splitSigner, "Signer");
                        // "type" is added after parsing, so a recipient block that itself contains
                        // a "type = ..." line makes Dictionary.Add throw on the duplicate key,
                        // which Run's catch reports.
                        signerProcessed.Add("type", "signer");
                        // Runs after "type" is added and before the dictionary is stored; every
                        // recipient kind must have a non-blank name and email.
                        CheckRecipientData(signerProcessed, "Signer");
                        // The position in this list becomes the RecipientId later: the first
                        // recipient added, of any kind, gets "1".
                        recipients.Add(signerProcessed);
                    }
                    else if (input.ElementTypeId == _attribute_Agent)
                    {
                        string[] splitAgent = Regex.Split(input.OutputValue, SPLITPATTERN);
                        // Agents later take routing, recursion, embedded and identity keys, but no
                        // tab keys are turned into tabs for them.
                        Dictionary<string, string> agentProcessed = ExtractKeyValue(splitAgent, "Agent");
                        agentProcessed.Add("type", "agent");
                        CheckRecipientData(agentProcessed, "Agent");
                        recipients.Add(agentProcessed);
                    }
                    else if (input.ElementTypeId == _attribute_CarbonCopy)
                    {
                        string[] splitcc = Regex.Split(input.OutputValue, SPLITPATTERN);
                        Dictionary<string, string> carboncopyProcessed = ExtractKeyValue(splitcc, "Carbon Copy");
                        // Carbon copy recipients are the only kind whose building branch later
                        // demands an explicit "order" key and throws without one.
                        carboncopyProcessed.Add("type", "carboncopy");
                        CheckRecipientData(carboncopyProcessed, "Carbon Copy");
                        recipients.Add(carboncopyProcessed);
                    }
                    else if (input.ElementTypeId == _attribute_CertifiedDelivery)
                    {
                        string[] splitCertifiedDelivery = Regex.Split(input.OutputValue, SPLITPATTERN);
                        Dictionary<string, string> certifieddeliveryProcessed = ExtractKeyValue(splitCertifiedDelivery, "Certified Delivery");
                        // Certified delivery recipients are built like agents: routing, recursion,
                        // embedded and identity keys only.
                        certifieddeliveryProcessed.Add("type", "certifieddelivery");
                        CheckRecipientData(certifieddeliveryProcessed, "Certified Delivery");
                        recipients.Add(certifieddeliveryProcessed);
                    }
                    else if (input.ElementTypeId == _attribute_Editor)
                    {
                        string[] splitEditor = Regex.Split(input.OutputValue, SPLITPATTERN);
                        Dictionary<string, string> editorProcessed = ExtractKeyValue(splitEditor, "Editor");
                        // Editors are built like agents as well; no tabs are attached to them.
                        editorProcessed.Add("type", "editor");
                        CheckRecipientData(editorProcessed, "Editor");
                        recipients.Add(editorProcessed);
                    }
                    else if (input.ElementTypeId == _attribute_InPersonSigner)
                    {
                        string[] splitInPersonSigner = Regex.Split(input.OutputValue, SPLITPATTERN);
                        Dictionary<string, string> inpersonsignerProcessed = ExtractKeyValue(splitInPersonSigner, "In Person Signer");
                        // In-person signers later accept order, recursion and embedded keys, but
                        // none of the identity keys (social, sms, phone, accesscode, id) are read
                        // for them.
                        inpersonsignerProcessed.Add("type", "inpersonsigner");
                        CheckRecipientData(inpersonsignerProcessed, "In Person Signer");
                        recipients.Add(inpersonsignerProcessed);
                    }
                    else if (input.ElementTypeId == _attribute_Intermediary)
                    {
                        string[] splitIntermediary = Regex.Split(input.OutputValue, SPLITPATTERN);
                        Dictionary<string, string> intermediaryProcessed = ExtractKeyValue(splitIntermediary, "Intermediary");
                        // Intermediaries take the same options as agents and editors.
                        intermediaryProcessed.Add("type", "intermediary");
                        CheckRecipientData(intermediaryProcessed, "Intermediary");
                        recipients.Add(intermediaryProcessed);
                    }
                    else if (input.ElementTypeId == _attribute_supplemental)
                    {
                        string[] splitSupplemental = Regex.Split(input.OutputValue, SPLITPATTERN);
                        // Keys are lowercased by ExtractKeyValue, so "V = a.pdf" is found later as
                        // "v"; unknown keys are parsed and ignored.
                        supplementalDocuments = ExtractKeyValue(splitSupplemental, "Supplemental");
                    }
                }

                // Check mandatory Action Properties
                //Email Subject
                if (string.IsNullOrWhiteSpace(emailSubject))
                {
                    // These checks run after the loop, so the first problem reported is the first
                    // one in the order subject, body, recipients.
                    throw new System.ApplicationException("Email Subject is missing or empty, check Action properties in Design.");
                }

                // Email Body
                if (string.IsNullOrWhiteSpace(emailBody))
                {
                    // Whitespace-only text counts as missing, just as for the subject.
                    throw new System.ApplicationException("Email Body is missing or empty, check Action properties in Design.");
                }

                // An action that holds only subject, body and supplemental inputs stops here,
                // before any login call is made.
                if (recipients.Count == 0)
                {
                    throw new System.ApplicationException("DocuSign requires at least one recipient, check Action properties in Design.");
                }

                // Log Into DocuSign REST API and gather Account ID
                accountId = LogIntoApi(username, password, integratorKey, docuSignURL, log);

                // Define Envelope template
                EnvelopeDefinition envDef = new EnvelopeDefinition();
                // The body text goes into the envelope's email blurb.
                envDef.EmailSubject = emailSubject;
                envDef.EmailBlurb = emailBody;

                // An empty brand ID leaves BrandId unset on the envelope.
                if (!string.IsNullOrEmpty(brandId))
                {
                    envDef.BrandId = brandId;
                }

                // The per-kind lists inside Recipients start null and are created by the first
                // recipient of each kind.
                envDef.Recipients = new Recipients();

                // Tab Lists
                List<string> radioButtonList = new List<string>();
                // These lists hold dictionary keys such as "text1" or "note2" for tab kinds that
                // can repeat; they are filled for each recipient and emptied at the end of the
                // signer branch.
                List<string> dropDownList = new List<string>();
                List<string> noteTabs = new List<string>();
                List<string> checkBoxList = new List<string>();
                List<string> textTabs = new List<string>();

                // Process Recipients                
                for (int recipientsDictionaryCounter = 0; recipientsDictionaryCounter < recipients.Count; recipientsDictionaryCounter++)
                {
                    Dictionary<string, string> currentDictionary = recipients[recipientsDictionaryCounter];

                    // Always present, because the input loop added "type" to every recipient
                    // dictionary.
                    string recipientType = currentDictionary["type"];

                    // Process tab names starting with radiobutton
                    foreach (KeyValuePair<string, string> pair in currentDictionary)
                    {
                        // Keys were lowercased during parsing, so "RadioButton1 = ..." is
                        // collected here too; any key with this prefix counts, numbered or not.
                        if (pair.Key.StartsWith("radiobutton"))
                        {
                            radioButtonList.Add(pair.Key);
                        }
                    }

                    // Process tab names starting with dropdownlist                
                    foreach (KeyValuePair<string, string> pair in currentDictionary)
                    {
                        // Each collected key later yields one list tab; the key itself becomes the
                        // tab label for anchored lists.
                        if (pair.Key.StartsWith("dropdownlist"))
                        {
                            dropDownList.Add(pair.Key);
                        }
                    }

                    // Process tab names starting with note                
                    foreach (KeyValuePair<string, string> pair in currentDictionary)
                    {
                        // Any key starting with "note" is collected, so "note", "note1" and
                        // "notes" would each become a note tab.
                        if (pair.Key.StartsWith("note"))
                        {
                            noteTabs.Add(pair.Key);
                        }
                    }

                    // Process tab names starting with checkbox                
                    foreach (KeyValuePair<string, string> pair in currentDictionary)
                    {
                        // "checkboxbulk" also starts with "checkbox" and is left out because it
                        // uses its own "|"-separated syntax further down.
                        if (pair.Key.StartsWith("checkbox") && pair.Key != "checkboxbulk")
                        {
                            checkBoxList.Add(pair.Key);
                        }
                    }

                    // Process tab names starting with text                
                    foreach (KeyValuePair<string, string> pair in currentDictionary)
                    {
                        // Keys such as "text", "text1" or "textA" are all collected; the key text
                        // becomes the tab label unless a tablabel property overrides it.
                        if (pair.Key.StartsWith("text"))
                        {
                            textTabs.Add(pair.Key);
                        }
                    }

                    // Process Signers
                    if (recipientType == "signer")
                    {
                        // Check if we have Signers already or is the first
                        if (envDef.Recipients.Signers == null)
                        {
                            // Created once by the first signer; later signers append to the same
                            // list.
                            envDef.Recipients.Signers = new List<Signer>();
                        }

                        // Signers are the only recipient kind that receives tabs; the other kinds
                        // below take only routing, embedded and identity options.
                        Signer signer = new Signer();
                        signer.Email = currentDictionary["email"];
                        signer.Name = currentDictionary["name"];
                        // RecipientId is the position in recipients plus one across every kind, so
                        // IDs stay unique within the envelope: inputs signer, carbon copy, signer
                        // give "1", "2" and "3".
                        signer.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                        // Prepare common tab properties
                        string fontToUse = DEFAULTFONT;
                        // The font name is lowercased, trimmed and stripped of spaces before the
                        // lookup: "Times New Roman" becomes "timesnewroman", which is supported;
                        // an unknown font silently keeps the default.
                        if (currentDictionary.ContainsKey("font") && SUPPORTEDFONTS.Contains(currentDictionary["font"].ToLowerInvariant().Trim().Replace(" ", string.Empty)))
                        {
                            // The same normalisation is repeated so that the stored value matches
                            // the form that was found in the list.
                            fontToUse = currentDictionary["font"].ToLowerInvariant().Trim().Replace(" ", string.Empty);
                        }

                        // Process Optional Recipient Parameters
                        signer.RoutingOrder = "1";
                        // Signers get "1" when no order is given; a given order is parsed and
                        // written back from the integer, so "02" is sent as "2".
                        if (currentDictionary.ContainsKey("order"))
                        {
                            int order = 1;
                            // A value that is not an integer, such as "first", aborts the whole
                            // run with this message.
                            if (!Int32.TryParse(currentDictionary["order"], out order))
                            {
                                throw new System.ApplicationException("Order is not a valid number, check Action properties in Design.");
                            }
                            signer.RoutingOrder = order.ToString();
                        }
                        // Recursion is an envelope-wide flag, so any recipient can set it, and the
                        // last recipient that carries the key decides the final value.
                        if (currentDictionary.ContainsKey("allowrecursion"))
                        {
                            bool allowRecursion;
                            if (bool.TryParse(currentDictionary["allowrecursion"], out allowRecursion))
                            {
                                if (allowRecursion)
                                {
                                    // Turning recursion on needs this same recipient to carry an
                                    // "order" key as well; an order on another recipient does not
                                    // count.
                                    if (currentDictionary.ContainsKey("order"))
                                    {
                                        envDef.AllowRecipientRecursion = "true";
                                    }
                                    else
                                    {
                                        throw new System.ApplicationException("Recipient Recursion requires to specify a routing order, please check settings in Design.");
                                    }
                                }
                                else
                                {
                                    // "false" is written explicitly, so a later recipient with
                                    // "allowrecursion = false" switches off an earlier "true".
                                    envDef.AllowRecipientRecursion = "false";
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Recipient Recursion requires true or false values, please check settings in Design.");
                            }
                        }
                        // Only values that bool.TryParse accepts ("true" or "false" in any letter
                        // case) are allowed; anything else aborts the run.
                        if (currentDictionary.ContainsKey("onpaper"))
                        {
                            bool onPaper;
                            if (Boolean.TryParse(currentDictionary["onpaper"], out onPaper))
                            {
                                if (onPaper)
                                {
                                    signer.RequireSignOnPaper = "true";
                                }
                                else
                                {
                                    signer.RequireSignOnPaper = "false";
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Sign On Paper requires true or false values, please check settings in Design.");
                            }
                        }
                        // The embedded block runs before the identity options below, so when they
                        // are read, embedded already tells whether this recipient took the
                        // index-based ClientUserId.
                        if (currentDictionary.ContainsKey("embedded"))
                        {
                            // Once one recipient has turned embedded signing on, any later
                            // recipient carrying an "embedded" key throws here.
                            if (embedded)
                            {
                                throw new System.ApplicationException("Embedded signing only available for one recipient per envelope, please ceck settings in Design.");
                            }
                            bool embeddedSigning;
                            // "embedded = false" is accepted and leaves the recipient as an
                            // ordinary email recipient.
                            if (Boolean.TryParse(currentDictionary["embedded"], out embeddedSigning) && !embedded)
                            {
                                if (embeddedSigning)
                                {
                                    // The return URL is required because the view request made
                                    // after envelope creation cannot be built without it.
                                    if (string.IsNullOrWhiteSpace(embeddedSigningReturnURL))
                                    {
                                        throw new System.ApplicationException("For embedded signing please provide an Embedded Signing Return URL in Design.");
                                    }
                                    else
                                    {
                                        signer.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                        // The index string kept as ClientUserId is the value the
                                        // RecipientViewRequest sends later; the two must be equal
                                        // for the service to issue the view for this recipient.
                                        returnURLRecipientCounter = recipientsDictionaryCounter;
                                        signer.ClientUserId = returnURLRecipientCounter.ToString();
                                        embedded = true;
                                        // Name and email are kept for the recipient view request,
                                        // which must identify the same person as the envelope
                                        // recipient.
                                        returnURLName = signer.Name;
                                        returnURLEmail = signer.Email;
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Embedded signing requires true or false , please check settings in Design.");
                            }

                            // Process special draft mode for the sender, only applies to embedded signing.
                            if (currentDictionary.ContainsKey("draft"))
                            {
                                // "draft" is read only inside the embedded block, so a draft key
                                // on a recipient without an "embedded" key is ignored.
                                bool signerDrafts;
                                if (Boolean.TryParse(currentDictionary["draft"], out signerDrafts))
                                {
                                    if (signerDrafts)
                                    {
                                        // draftMode changes the creation path only when embedded
                                        // ends up true; it is read nowhere else.
                                        draftMode = true;
                                    }
                                    else
                                    {
                                        draftMode = false;
                                    }
                                }
                                else
                                {
                                    throw new System.ApplicationException("Draft Mode requires true or false , please check settings in Design.");
                                }
                            }

                        }
                        // The identity options form one else-if chain in the order social, sms,
                        // phone, accesscode, id, so only the first key present takes effect; a
                        // recipient with both "sms" and "accesscode" gets SMS only.
                        if (currentDictionary.ContainsKey("social"))
                        {
                            if (!embedded)
                            {
                                // Non-embedded recipients with an identity check get a
                                // ClientUserId made of their email, "_" and their RecipientId, so
                                // the third recipient's ends in "_3"; the embedded recipient keeps
                                // its index-based value.
                                signer.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                            signer.RequireIdLookup = "true";
                            // The social value is passed as the ID check configuration name
                            // exactly as typed.
                            signer.IdCheckConfigurationName = currentDictionary["social"];
                        }
                        else if (currentDictionary.ContainsKey("sms"))
                        {
                            // The "sms" value is a single phone number and becomes the only
                            // sender-provided number.
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["sms"]);
                            signer.RequireIdLookup = "true";
                            // A fixed configuration name sent as is for SMS checks.
                            signer.IdCheckConfigurationName = "SMS Auth $";
                            RecipientSMSAuthentication smsID = new RecipientSMSAuthentication();
                            smsID.SenderProvidedNumbers = senderProvidedNumbers;
                            signer.SmsAuthentication = smsID;

                            if (!embedded)
                            {
                                signer.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("phone"))
                        {
                            // The "phone" value is likewise one number, wrapped in a list of one.
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["phone"]);
                            RecipientPhoneAuthentication phoneID = new RecipientPhoneAuthentication();
                            phoneID.SenderProvidedNumbers = senderProvidedNumbers;
                            // Sets ValidateRecipProvidedNumber to "true" next to the
                            // sender-provided number.
                            phoneID.ValidateRecipProvidedNumber = "true";
                            signer.RequireIdLookup = "true";
                            signer.PhoneAuthentication = phoneID;
                            if (!embedded)
                            {
                                signer.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("accesscode"))
                        {
                            // The access code is passed through as typed, after the trimming done
                            // by ExtractKeyValue.
                            signer.AccessCode = currentDictionary["accesscode"];
                            if (!embedded)
                            {
                                signer.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("id"))
                        {
                            bool idOption;
                            // "id = false" is accepted and adds nothing; only "true" turns on the
                            // ID check and sets the ClientUserId.
                            if (bool.TryParse(currentDictionary["id"], out idOption))
                            {
                                if (idOption)
                                {
                                    signer.RequireIdLookup = "true";
                                    // A fixed configuration name sent as is for the ID check.
                                    signer.IdCheckConfigurationName = "ID Check $";
                                    if (!embedded)
                                    {
                                        signer.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                    }
                                }                                
                            }
                            else
                            {
                                throw new System.ApplicationException("ID Authentication requires true or false , please check settings in Design.");
                            }
                        }

                        // Process Signers Tabs
                        signer.Tabs = new Tabs();

                        // Process Signature Tab Attributes
                        if (currentDictionary.ContainsKey("signature"))
                        {
                            // Single-key tabs such as signature get a new list holding exactly one
                            // tab, because a dictionary key can appear only once per recipient.
                            signer.Tabs.SignHereTabs = new List<SignHere>();
                            SignHere signHere = new SignHere();
                            signHere.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                            // Up to three parts: location, name, optional properties. Example
                            // "\s1\ :: Sign :: tablabel=sig1" gives ["\s1\", "Sign",
                            // "tablabel=sig1"]; a fourth part throws the signature syntax message.
                            string[] parameters = ProcessTabParameters(currentDictionary["signature"], "signature", "::", 3);

                            // If parameters start and end with backslash or contain a slash
                            if ((parameters[0].StartsWith("\\") && parameters[0].EndsWith("\\")) || (parameters[0].Contains("/")))
                            {
                                // The signature tab is stricter than the others: an anchor must
                                // start and end with a backslash, or contain a slash; "\s1"
                                // without the closing backslash and without a comma reaches the
                                // error below.
                                signHere.AnchorString = parameters[0];
                                // Anchored tabs are sent with AnchorIgnoreIfNotPresent "false",
                                // coordinate tabs with "true".
                                signHere.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                // Coordinate tabs always target DocumentId "1", the first attached
                                // document.
                                signHere.AnchorIgnoreIfNotPresent = "true";
                                signHere.DocumentId = "1";
                                // Each ";" group is written onto the same tab in turn, so with
                                // "1,100,200;2,50,60" the tab ends on page 2 at 50,60.
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    // Only the first group was checked for three parts; a later
                                    // group with fewer parts throws IndexOutOfRangeException here,
                                    // which Run's catch reports.
                                    string[] coordinateParameters = coordinate.Split(',');
                                    signHere.PageNumber = coordinateParameters[0];
                                    signHere.XPosition = coordinateParameters[1];
                                    signHere.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                // Neither an anchor marker nor a comma means the location cannot
                                // be read.
                                throw new System.ApplicationException("Please check structure of SignHere Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length > 1)
                            {
                                // The name part is stored even when empty: "\s1\ ::" gives Name
                                // "".
                                signHere.Name = parameters[1];

                                if (parameters.Length == 3)
                                {
                                    // Properties are comma-separated "key=value" pairs with
                                    // lowercased keys; "!," keeps a literal comma, so
                                    // "tablabel=a!,b" gives the label "a,b". Only "tablabel" is
                                    // used here; other keys are parsed and ignored.
                                    Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');
                                    if (optionalProperties.ContainsKey("tablabel"))
                                    {
                                        signHere.TabLabel = optionalProperties["tablabel"];
                                    }
                                }
                            }

                            signer.Tabs.SignHereTabs.Add(signHere);
                        }

                        // Process Date Signed Tab Attributes
                        if (currentDictionary.ContainsKey("datesigned"))
                        {
                            // Date signed, initial, company, title, name and attachment tabs below
                            // follow the signature pattern of location, name and properties.
                            signer.Tabs.DateSignedTabs = new List<DateSigned>();
                            DateSigned dateSigned = new DateSigned();
                            dateSigned.RecipientId = (recipientsDictionaryCounter + 1).ToString();
                            // Date tabs take the recipient's resolved font; the signature tab
                            // above has none set.
                            dateSigned.Font = fontToUse;

                            // Same three-part syntax as the signature tab; a fourth part throws
                            // the datesigned syntax message.
                            string[] parameters = ProcessTabParameters(currentDictionary["datesigned"], "datesigned", "::", 3);

                            // If parameters contain a backslash or slash
                            if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                            {
                                // For every tab kind except signature, a backslash or slash
                                // anywhere in the location marks an anchor string.
                                dateSigned.AnchorString = parameters[0];
                                dateSigned.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                dateSigned.AnchorIgnoreIfNotPresent = "true";
                                dateSigned.DocumentId = "1";
                                // As with the signature tab, the last ";" group is the position
                                // that is kept.
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    string[] coordinateParameters = coordinate.Split(',');
                                    dateSigned.PageNumber = coordinateParameters[0];
                                    dateSigned.XPosition = coordinateParameters[1];
                                    dateSigned.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of DateSigned Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length > 1)
                            {
                                dateSigned.Name = parameters[1];

                                if (parameters.Length == 3)
                                {
                                    Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');
                                    if (optionalProperties.ContainsKey("tablabel"))
                                    {
                                        // An explicit tablabel is the only property read for this
                                        // tab.
                                        dateSigned.TabLabel = optionalProperties["tablabel"];
                                    }
                                }
                            }

                            signer.Tabs.DateSignedTabs.Add(dateSigned);
                        }

                        // Process Initial Tab Attributes
                        if (currentDictionary.ContainsKey("initial"))
                        {
                            signer.Tabs.InitialHereTabs = new List<InitialHere>();
                            InitialHere initialHere = new InitialHere();
                            // Initials follow the same location rules as the date tab above.
                            initialHere.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                            // "\i1\ :: Init :: optional=true" gives an initials tab named "Init"
                            // that the signer may skip.
                            string[] parameters = ProcessTabParameters(currentDictionary["initial"], "initial", "::", 3);

                            // If parameters contain a backslash or slash
                            if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                            {
                                initialHere.AnchorString = parameters[0];
                                initialHere.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                initialHere.AnchorIgnoreIfNotPresent = "true";
                                initialHere.DocumentId = "1";
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    string[] coordinateParameters = coordinate.Split(',');
                                    initialHere.PageNumber = coordinateParameters[0];
                                    initialHere.XPosition = coordinateParameters[1];
                                    initialHere.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of Initial Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length > 1)
                            {
                                initialHere.Name = parameters[1];

                                if (parameters.Length == 3)
                                {
                                    Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');

                                    // Only "optional" and "tablabel" are read for initials; other
                                    // keys are ignored.
                                    bool isOptional = false;
                                    if (optionalProperties.ContainsKey("optional"))
                                    {
                                        if (!Boolean.TryParse(optionalProperties["optional"], out isOptional))
                                        {
                                            throw new System.ApplicationException("Error processing optional optional parameter");
                                        }
                                        // bool.ToString gives "True" or "False" with a capital, so
                                        // "optional = TRUE" is sent as "True".
                                        initialHere.Optional = isOptional.ToString();
                                    }

                                    if (optionalProperties.ContainsKey("tablabel"))
                                    {
                                        initialHere.TabLabel = optionalProperties["tablabel"];
                                    }
                                }
                            }

                            signer.Tabs.InitialHereTabs.Add(initialHere);
                        }

                        // Process Company Tab Attributes
                        if (currentDictionary.ContainsKey("company"))
                        {
                            signer.Tabs.CompanyTabs = new List<Company>();
                            Company company = new Company();
                            company.RecipientId = (recipientsDictionaryCounter + 1).ToString();
                            // Company, title and the name tabs use the recipient's resolved font
                            // as well.
                            company.Font = fontToUse;

                            // Same three-part syntax; the tab name passed here only selects the
                            // error text.
                            string[] parameters = ProcessTabParameters(currentDictionary["company"], "company", "::", 3);

                            // If parameters contain a backslash or slash
                            if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                            {
                                company.AnchorString = parameters[0];
                                company.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                company.AnchorIgnoreIfNotPresent = "true";
                                company.DocumentId = "1";
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    string[] coordinateParameters = coordinate.Split(',');
                                    company.PageNumber = coordinateParameters[0];
                                    company.XPosition = coordinateParameters[1];
                                    company.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of Company Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length > 1)
                            {
                                company.Name = parameters[1];

                                if (parameters.Length == 3)
                                {
                                    Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');
                                    if (optionalProperties.ContainsKey("tablabel"))
                                    {
                                        company.TabLabel = optionalProperties["tablabel"];
                                    }
                                }
                            }

                            signer.Tabs.CompanyTabs.Add(company);
                        }

                        // Process Title Tab Attributes
                        if (currentDictionary.ContainsKey("title"))
                        {
                            signer.Tabs.TitleTabs = new List<Title>();
                            Title title = new Title();
                            title.RecipientId = (recipientsDictionaryCounter + 1).ToString();
                            // Same font rule as the company tab.
                            title.Font = fontToUse;

                            // Title uses the same three-part syntax as company.
                            string[] parameters = ProcessTabParameters(currentDictionary["title"], "title", "::", 3);

                            // If parameters contain a backslash or slash
                            if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                            {
                                title.AnchorString = parameters[0];
                                title.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                title.AnchorIgnoreIfNotPresent = "true";
                                title.DocumentId = "1";
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    string[] coordinateParameters = coordinate.Split(',');
                                    title.PageNumber = coordinateParameters[0];
                                    title.XPosition = coordinateParameters[1];
                                    title.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of Title Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length > 1)
                            {
                                title.Name = parameters[1];

                                if (parameters.Length == 3)
                                {
                                    Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');
                                    if (optionalProperties.ContainsKey("tablabel"))
                                    {
                                        title.TabLabel = optionalProperties["tablabel"];
                                    }
                                }
                            }

                            signer.Tabs.TitleTabs.Add(title);
                        }

                        // Process Approve Tab Attributes Only
                        if (currentDictionary.ContainsKey("approve"))
                        {
                            signer.Tabs.ApproveTabs = new List<Approve>();
                            Approve approve = new Approve();
                            approve.RecipientId = (recipientsDictionaryCounter + 1).ToString();
                            // Approve and decline tabs carry a font but no name part.
                            approve.Font = fontToUse;

                            // Approve allows two parts at most, location and properties; "\a\ ::
                            // Approve :: x" throws, because a second part is taken as a property
                            // list, not a name.
                            string[] parameters = ProcessTabParameters(currentDictionary["approve"], "approve", "::", 2);

                            // If parameters contain a backslash or slash
                            if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                            {
                                approve.AnchorString = parameters[0];
                                approve.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                approve.AnchorIgnoreIfNotPresent = "true";
                                approve.DocumentId = "1";
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    string[] coordinateParameters = coordinate.Split(',');
                                    approve.PageNumber = coordinateParameters[0];
                                    approve.XPosition = coordinateParameters[1];
                                    approve.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of Approve Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length == 2)
                            {
                                // With two parts the second must be "key=value" pairs; a plain
                                // word such as "Approve" makes ExtractKeyValue throw the
                                // malformed-parameter message.
                                Dictionary<string, string> optionalProperties = ProcessProperties(parameters[1], ',');
                                if (optionalProperties.ContainsKey("tablabel"))
                                {
                                    approve.TabLabel = optionalProperties["tablabel"];
                                }
                            }

                            signer.Tabs.ApproveTabs.Add(approve);
                        }

                        // Process Decline Tab Attributes Only
                        if (currentDictionary.ContainsKey("decline"))
                        {
                            signer.Tabs.DeclineTabs = new List<Decline>();
                            Decline decline = new Decline();
                            decline.RecipientId = (recipientsDictionaryCounter + 1).ToString();
                            // Decline mirrors approve in syntax and limits.
                            decline.Font = fontToUse;

                            // At most two parts: location and properties.
                            string[] parameters = ProcessTabParameters(currentDictionary["decline"], "decline", "::", 2);

                            // If parameters contain a backslash or slash
                            if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                            {
                                decline.AnchorString = parameters[0];
                                decline.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                decline.AnchorIgnoreIfNotPresent = "true";
                                decline.DocumentId = "1";
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    string[] coordinateParameters = coordinate.Split(',');
                                    decline.PageNumber = coordinateParameters[0];
                                    decline.XPosition = coordinateParameters[1];
                                    decline.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of Decline Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length == 2)
                            {
                                // Only "tablabel" is read from the decline properties.
                                Dictionary<string, string> optionalProperties = ProcessProperties(parameters[1], ',');
                                if (optionalProperties.ContainsKey("tablabel"))
                                {
                                    decline.TabLabel = optionalProperties["tablabel"];
                                }
                            }

                            signer.Tabs.DeclineTabs.Add(decline);
                        }

                        // Process Signer First Name Tab Attributes
                        if (currentDictionary.ContainsKey("firstname"))
                        {
                            signer.Tabs.FirstNameTabs = new List<FirstName>();
                            FirstName firstName = new FirstName();
                            firstName.RecipientId = (recipientsDictionaryCounter + 1).ToString();
                            // First name, last name and full name tabs share the signature syntax
                            // and take the resolved font.
                            firstName.Font = fontToUse;

                            // Up to three parts: location, name and properties.
                            string[] parameters = ProcessTabParameters(currentDictionary["firstname"], "firstname", "::", 3);

                            // If parameters contain a backslash or slash
                            if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                            {
                                firstName.AnchorString = parameters[0];
                                firstName.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                firstName.AnchorIgnoreIfNotPresent = "true";
                                firstName.DocumentId = "1";
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    string[] coordinateParameters = coordinate.Split(',');
                                    firstName.PageNumber = coordinateParameters[0];
                                    firstName.XPosition = coordinateParameters[1];
                                    firstName.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of Firstname Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length > 1)
                            {
                                firstName.Name = parameters[1];

                                if (parameters.Length == 3)
                                {
                                    Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');
                                    if (optionalProperties.ContainsKey("tablabel"))
                                    {
                                        firstName.TabLabel = optionalProperties["tablabel"];
                                    }
                                }
                            }

                            signer.Tabs.FirstNameTabs.Add(firstName);
                        }

                        // Process Signer Last Name Tab Attributes
                        if (currentDictionary.ContainsKey("lastname"))
                        {
                            signer.Tabs.LastNameTabs = new List<LastName>();
                            LastName lastName = new LastName();

                            lastName.RecipientId = (recipientsDictionaryCounter + 1).ToString();
                            lastName.Font = fontToUse;

                            // Same three-part syntax as the first name tab.
                            string[] parameters = ProcessTabParameters(currentDictionary["lastname"], "lastname", "::", 3);

                            // If parameters contain a backslash or slash
                            if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                            {
                                lastName.AnchorString = parameters[0];
                                lastName.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                lastName.AnchorIgnoreIfNotPresent = "true";
                                lastName.DocumentId = "1";
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    string[] coordinateParameters = coordinate.Split(',');
                                    lastName.PageNumber = coordinateParameters[0];
                                    lastName.XPosition = coordinateParameters[1];
                                    lastName.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of Lastname Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length > 1)
                            {
                                lastName.Name = parameters[1];

                                if (parameters.Length == 3)
                                {
                                    Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');
                                    if (optionalProperties.ContainsKey("tablabel"))
                                    {
                                        lastName.TabLabel = optionalProperties["tablabel"];
                                    }
                                }
                            }

                            signer.Tabs.LastNameTabs.Add(lastName);
                        }

                        // Process Signer Full Name Tab Attributes
                        if (currentDictionary.ContainsKey("fullname"))
                        {
                            signer.Tabs.FullNameTabs = new List<FullName>();
                            FullName fullName = new FullName();
                            fullName.RecipientId = (recipientsDictionaryCounter + 1).ToString();
                            fullName.Font = fontToUse;

                            // Same three-part syntax as the other name tabs.
                            string[] parameters = ProcessTabParameters(currentDictionary["fullname"], "fullname", "::", 3);

                            // If parameters contain a backslash or slash
                            if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                            {
                                fullName.AnchorString = parameters[0];
                                fullName.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                fullName.AnchorIgnoreIfNotPresent = "true";
                                fullName.DocumentId = "1";
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    string[] coordinateParameters = coordinate.Split(',');
                                    fullName.PageNumber = coordinateParameters[0];
                                    fullName.XPosition = coordinateParameters[1];
                                    fullName.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of Fullname Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length > 1)
                            {
                                fullName.Name = parameters[1];

                                if (parameters.Length == 3)
                                {
                                    Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');
                                    if (optionalProperties.ContainsKey("tablabel"))
                                    {
                                        fullName.TabLabel = optionalProperties["tablabel"];
                                    }
                                }
                            }

                            signer.Tabs.FullNameTabs.Add(fullName);
                        }

                        // Process Note Tabs, supports multiple notes with the same syntax, they will be identified as note#
                        if (noteTabs.Count > 0)
                        {
                            // Unlike the single tabs, notes can repeat: one Note is made for each
                            // collected "note..." key.
                            signer.Tabs.NoteTabs = new List<Note>();

                            foreach (string noteTabLabel in noteTabs)
                            {
                                Note noteTab = new Note();
                                noteTab.RecipientId = (recipientsDictionaryCounter + 1).ToString();
                                noteTab.Font = fontToUse;
                                // Default size 100 high and 200 wide; the note syntax has no
                                // property for changing it.
                                noteTab.Height = "100";
                                noteTab.Width = "200";

                                // Up to four parts: location, value, name, properties. The value
                                // part is required, since index 1 is read unconditionally; "note1
                                // = \n1\" alone throws IndexOutOfRangeException, which Run
                                // reports.
                                string[] parameters = ProcessTabParameters(currentDictionary[noteTabLabel], "note", "::", 4);

                                // If parameters contain a backslash or slash
                                if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                                {
                                    noteTab.AnchorString = parameters[0];
                                    noteTab.AnchorIgnoreIfNotPresent = "false";
                                }
                                else if (parameters[0].Contains(",")) // Process if coordinate
                                {                                    
                                    // Notes take exactly one coordinate group with three parts:
                                    // "1,100,200" works, while "1,100,200;2,5,5" splits into four
                                    // parts and throws.
                                    string[] coordinateParameters = parameters[0].Split(',');
                                    if(coordinateParameters.Length != 3)
                                    {
                                        throw new System.ApplicationException("Coordinates should have only three parameters: page,x,y");
                                    }
                                    noteTab.PageNumber = coordinateParameters[0];
                                    noteTab.XPosition = coordinateParameters[1];
                                    noteTab.YPosition = coordinateParameters[2];
                                    noteTab.DocumentId = "1";
                                }
                                else
                                {
                                    throw new System.ApplicationException("Please check structure of note tab in Design. Location in document not found.");
                                }

                                // The second part is the note's text.
                                noteTab.Value = parameters[1];
                                // The key, such as "note2", is the label unless the tablabel
                                // property replaces it below.
                                noteTab.TabLabel = noteTabLabel;

                                // Process optional parameters
                                if (parameters.Length > 2)
                                {
                                    noteTab.Name = parameters[2];
                                    if (parameters.Length == 4)
                                    {
                                        Dictionary<string, string> optionalProperties = ProcessProperties(parameters[3], ',');
                                        // Conditional parent label and value together make the
                                        // note depend on another tab's value, matched by that
                                        // tab's label.
                                        if (optionalProperties.ContainsKey("conditionalparentlabel"))
                                        {
                                            noteTab.ConditionalParentLabel = optionalProperties["conditionalparentlabel"];
                                        }
                                        if (optionalProperties.ContainsKey("conditionalparentvalue"))
                                        {
                                            noteTab.ConditionalParentValue = optionalProperties["conditionalparentvalue"];
                                        }
                                        if (optionalProperties.ContainsKey("tablabel"))
                                        {
                                            noteTab.TabLabel = optionalProperties["tablabel"];
                                        }
                                    }
                                }

                                signer.Tabs.NoteTabs.Add(noteTab);
                            }
                        }

                        // Process Signer Attachment Tab Attributes
                        if (currentDictionary.ContainsKey("attachment"))
                        {
                            signer.Tabs.SignerAttachmentTabs = new List<SignerAttachment>();
                            SignerAttachment signerAttachment = new SignerAttachment();
                            // Attachment tabs take the same three-part syntax as signature tabs.
                            signerAttachment.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                            // Location, name and optional tablabel.
                            string[] parameters = ProcessTabParameters(currentDictionary["attachment"], "attachment", "::", 3);

                            // If parameters contain a backslash or slash
                            if ((parameters[0].Contains(@"\")) || (parameters[0].Contains("/")))
                            {
                                signerAttachment.AnchorString = parameters[0];
                                signerAttachment.AnchorIgnoreIfNotPresent = "false";
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                signerAttachment.AnchorIgnoreIfNotPresent = "true";
                                signerAttachment.DocumentId = "1";
                                foreach (string coordinate in ProcessCoordinates(parameters[0]))
                                {
                                    string[] coordinateParameters = coordinate.Split(',');
                                    signerAttachment.PageNumber = coordinateParameters[0];
                                    signerAttachment.XPosition = coordinateParameters[1];
                                    signerAttachment.YPosition = coordinateParameters[2];
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of Attachment Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length > 1)
                            {
                                signerAttachment.Name = parameters[1];

                                if (parameters.Length == 3)
                                {
                                    Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');
                                    if (optionalProperties.ContainsKey("tablabel"))
                                    {
                                        signerAttachment.TabLabel = optionalProperties["tablabel"];
                                    }
                                }
                            }

                            signer.Tabs.SignerAttachmentTabs.Add(signerAttachment);
                        }

                        // Process Radio Button Attributes sent as radiobutton = parameters :: radiogroupname :: optional parameters                    
                        if (radioButtonList.Count > 0)
                        {
                            // Radio groups repeat per "radiobutton..." key; each key yields one
                            // group that can hold several radios.
                            signer.Tabs.RadioGroupTabs = new List<RadioGroup>();
                            foreach (string radioButtonLabel in radioButtonList)
                            {
                                RadioGroup radioGroupTab = new RadioGroup();
                                radioGroupTab.Radios = new List<Radio>();

                                // The tab name "RadioButton" only selects the matching syntax
                                // message for more than three parts.
                                string[] parameters = ProcessTabParameters(currentDictionary[radioButtonLabel], "RadioButton", "::", 3);

                                // Check length of paramenters
                                if (parameters.Length < 1 || parameters.Length > 3)
                                {
                                    throw new System.ApplicationException("Please check structure of RadioButton Tab in Design. radiobutton{number} = localtion :: name :: optional parameters");
                                }

                                //Check radio button locations and populate accordingly
                                if (parameters[0].Contains(@"\") || parameters[0].Contains("/"))
                                {
                                    // Anchored radios: all whitespace is removed, then the
                                    // location splits on ",". Each anchor becomes a Radio whose
                                    // value is the key plus its index, so "radiobutton1" with two
                                    // anchors gives "radiobutton10" and "radiobutton11".
                                    string[] radioLocations = ProcessValues(parameters[0], ',', true);
                                    for (int radioButtonCounter = 0; radioButtonCounter < radioLocations.Length; radioButtonCounter++)
                                    {
                                        // CreateRadio also reads "(...)" properties after each
                                        // anchor; whitespace is already gone from them too.
                                        Radio radioTab = CreateRadio(radioLocations[radioButtonCounter], radioButtonLabel + radioButtonCounter);
                                        radioGroupTab.Radios.Add(radioTab);
                                    }
                                }
                                else if (parameters[0].Contains(","))
                                {
                                    // Coordinate radios split on ";" because "," separates page, x
                                    // and y: "1,10,20;1,10,40" gives two radios valued "r0" and
                                    // "r1".
                                    string[] radioLocations = ProcessValues(parameters[0], ';', true);
                                    int radioButtonCounter = 0;
                                    // Only coordinate groups are tied to DocumentId "1"; anchored
                                    // radios carry no document ID.
                                    radioGroupTab.DocumentId = "1";
                                    foreach (string radioLocation in radioLocations)
                                    {
                                        // Radio values "r0", "r1" restart at 0 in each group.
                                        Radio radioTab = CreateRadio(radioLocation, "r" + radioButtonCounter);
                                        radioGroupTab.Radios.Add(radioTab);
                                        radioButtonCounter++;
                                    }
                                }
                                else
                                {
                                    throw new System.ApplicationException("Please check structure of RadioButton Tab in Design. Location in document not found.");
                                }

                                // Process the rest of the parameters if and only if they exist
                                if (parameters.Length > 1)
                                {
                                    // The second part names the group that holds the radios.
                                    radioGroupTab.GroupName = parameters[1];

                                    if (parameters.Length == 3)
                                    {
                                        // Properties here are read at group level; per-radio
                                        // properties go inside the parentheses parsed by
                                        // CreateRadio.
                                        Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');

                                        bool requireAll = false;
                                        bool tabShared = false;
                                        bool requireInitialOnSharedChange = false;

                                        if (optionalProperties.ContainsKey("conditionalparentlabel"))
                                        {
                                            // Conditional parent label and value make the group
                                            // depend on another tab, matched by label.
                                            radioGroupTab.ConditionalParentLabel = optionalProperties["conditionalparentlabel"];
                                        }

                                        if (optionalProperties.ContainsKey("conditionalparentvalue"))
                                        {
                                            radioGroupTab.ConditionalParentValue = optionalProperties["conditionalparentvalue"];
                                        }

                                        if (optionalProperties.ContainsKey("requireall"))
                                        {
                                            if (!Boolean.TryParse(optionalProperties["requireall"], out requireAll))
                                            {
                                                throw new System.ApplicationException("Error processing requireAll optional parameter");
                                            }
                                            // "requireall" forces Shared to "true", but because
                                            // "shared" is read afterwards,
                                            // "requireall=true,shared=false" ends with Shared
                                            // "False".
                                            radioGroupTab.RequireAll = requireAll.ToString();
                                            // If requireAll is present we need to specify shared as true
                                            radioGroupTab.Shared = "true";
                                        }

                                        if (optionalProperties.ContainsKey("shared"))
                                        {
                                            // If the variable given in wizard is not boolean
                                            if (!Boolean.TryParse(optionalProperties["shared"], out tabShared))
                                            {
                                                throw new System.ApplicationException("Error processing shared optional parameter for RadioButton Tab");
                                            }
                                            // "shared" is rendered with bool.ToString, so "shared
                                            // = TRUE" is sent as "True".
                                            radioGroupTab.Shared = tabShared.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("requireinitialonsharedchange"))
                                        {
                                            // If the variable given in wizard is not boolean
                                            if (!Boolean.TryParse(optionalProperties["requireinitialonsharedchange"], out requireInitialOnSharedChange))
                                            {
                                                throw new System.ApplicationException("Error processing requireInitialOnSharedChange optional parameter for RadioButton Tab");
                                            }
                                            // Same rendering as "shared": "True" or "False" with a
                                            // capital.
                                            radioGroupTab.RequireInitialOnSharedChange = requireInitialOnSharedChange.ToString();
                                        }

                                    }
                                }

                                signer.Tabs.RadioGroupTabs.Add(radioGroupTab);
                            }
                        }

                        // Process Checkbox Attributes sent as checkbox{number} = parameters :: name :: optional parameters                    
                        if (checkBoxList.Count > 0)
                        {
                            // Checkboxes repeat per "checkbox..." key; the bulk key below adds to
                            // this same list.
                            signer.Tabs.CheckboxTabs = new List<Checkbox>();
                            foreach (string checkboxLabel in checkBoxList)
                            {
                                Checkbox checkbox = new Checkbox();

                                // Up to three parts: location, name and properties.
                                string[] parameters = ProcessTabParameters(currentDictionary[checkboxLabel], "checkbox", "::", 3);

                                // Check length of parameters
                                if (parameters.Length > 3)
                                {
                                    throw new System.ApplicationException("Please check structure of checkbox tab in Design. checkbox{number} = location :: name :: optional parameters");
                                }

                                // Process checkbox location
                                if (parameters[0].Contains(@"\") || parameters[0].Contains("/"))
                                {
                                    // An anchored checkbox takes its key, such as "checkbox1", as
                                    // the label at once.
                                    checkbox.AnchorString = parameters[0];
                                    checkbox.TabLabel = checkboxLabel;
                                }
                                else if (parameters[0].Contains(","))
                                {
                                    // Coordinates here come straight from one comma split: exactly
                                    // one "page,x,y" group is expected, and fewer than three
                                    // values throw IndexOutOfRangeException.
                                    string[] coordinates = parameters[0].Split(',');
                                    checkbox.PageNumber = coordinates[0];
                                    checkbox.XPosition = coordinates[1];
                                    checkbox.YPosition = coordinates[2];
                                    // Coordinate checkboxes land on the first document.
                                    checkbox.DocumentId = "1";
                                }
                                else
                                {
                                    throw new System.ApplicationException("Please check structure of Checkbox Tab in Design. Location in document not found.");
                                }

                                // Process the rest of the parameters if and only if they exist
                                if (parameters.Length > 1)
                                {
                                    // With a name present, the key becomes the label for both
                                    // anchored and coordinate checkboxes.
                                    checkbox.Name = parameters[1];

                                    // Checkbox label, will be tab label as long as a tab label wasn't specified
                                    checkbox.TabLabel = checkboxLabel;

                                    // Optional parameters
                                    if (parameters.Length == 3)
                                    {
                                        Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');

                                        bool locked = false;
                                        bool required = false;
                                        bool tabshared = false;
                                        bool requireInitialOnSharedChange = false;
                                        bool selected = false;

                                        if (optionalProperties.ContainsKey("conditionalparentlabel"))
                                        {
                                            checkbox.ConditionalParentLabel = optionalProperties["conditionalparentlabel"];
                                        }

                                        if (optionalProperties.ContainsKey("conditionalparentvalue"))
                                        {
                                            checkbox.ConditionalParentValue = optionalProperties["conditionalparentvalue"];
                                        }

                                        if (optionalProperties.ContainsKey("locked"))
                                        {
                                            if (!Boolean.TryParse(optionalProperties["locked"], out locked))
                                            {
                                                throw new System.ApplicationException("Error processing locked optional parameter for Checkbox Tab");
                                            }
                                            // Flag properties are written back as "True"/"False"
                                            // after parsing, so mixed case in Design does not
                                            // reach the service.
                                            checkbox.Locked = locked.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("selected"))
                                        {
                                            if (!Boolean.TryParse(optionalProperties["selected"], out selected))
                                            {
                                                throw new System.ApplicationException("Error processing selected optional parameter for Checkbox Tab");
                                            }
                                            checkbox.Selected = selected.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("required"))
                                        {
                                            if (!Boolean.TryParse(optionalProperties["required"], out required))
                                            {
                                                throw new System.ApplicationException("Error processing required optional parameter for Checkbox Tab");
                                            }
                                            checkbox.Required = required.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("tablabel"))
                                        {
                                            // Read after the key-based label is set, so an
                                            // explicit tablabel always wins.
                                            checkbox.TabLabel = optionalProperties["tablabel"];
                                        }

                                        if (optionalProperties.ContainsKey("shared"))
                                        {
                                            // If the variable given in wizard is not boolean
                                            if (!Boolean.TryParse(optionalProperties["shared"], out tabshared))
                                            {
                                                throw new System.ApplicationException("Error processing shared optional parameter for Checkbox Tab");
                                            }
                                            // Unlike radio groups and lists, checkbox "required"
                                            // does not change the shared flag.
                                            checkbox.Shared = tabshared.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("requireinitialonsharedchange"))
                                        {
                                            // If the variable given in wizard is not boolean
                                            if (!Boolean.TryParse(optionalProperties["requireinitialonsharedchange"], out requireInitialOnSharedChange))
                                            {
                                                throw new System.ApplicationException("Error processing requireInitialOnSharedChange optional parameter for Checkbox Tab");
                                            }
                                            checkbox.RequireInitialOnSharedChange = requireInitialOnSharedChange.ToString();
                                        }

                                    }
                                }

                                signer.Tabs.CheckboxTabs.Add(checkbox);
                            }
                        }

                        // Process checkboxbulk in the form of : X1,Y1|X2,Y2|XN,YN
                        // To denote multiple checkboxes, intended for multi page documents
                        if (currentDictionary.ContainsKey("checkboxbulk"))
                        {
                            // checkboxbulk runs after the checkbox{n} keys and adds the bulk
                            // checkboxes to theirs.
                            signer.Tabs.CheckboxTabs = signer.Tabs.CheckboxTabs ?? new List<Checkbox>();

                            // Check if locations use templates signs
                            if (currentDictionary["checkboxbulk"].Contains(@"\") || currentDictionary["checkboxbulk"].Contains("/"))
                            {                              
                                // Anchored bulk entries split on "|" only: "\c1\|\c2\" gives two
                                // checkboxes with no whitespace removal.
                                string[] checkboxBulkLocations = currentDictionary["checkboxbulk"].Split('|');

                                for (int checkboxLocationCounter = 0; checkboxLocationCounter < checkboxBulkLocations.Length; checkboxLocationCounter++)
                                {
                                    Checkbox checkboxBulkTab = new Checkbox();

                                    checkboxBulkTab.AnchorString = checkboxBulkLocations[checkboxLocationCounter];
                                    // Labels "Checkbox0", "Checkbox1" and so on restart at 0 for
                                    // each recipient.
                                    checkboxBulkTab.TabLabel = "Checkbox" + checkboxLocationCounter;

                                    signer.Tabs.CheckboxTabs.Add(checkboxBulkTab);
                                }
                            }
                            else // Process using coordinates
                            {
                                // Coordinate bulk entries look like "1,10,20|2,30,40", giving one
                                // checkbox on page 1 and one on page 2.
                                string[] checkboxBulkLocations = currentDictionary["checkboxbulk"].Split('|');
                                foreach (string checkboxBulkLocation in checkboxBulkLocations)
                                {
                                    // Each entry needs three comma values; fewer throws
                                    // IndexOutOfRangeException, which Run reports.
                                    string[] coordinates = checkboxBulkLocation.Split(',');

                                    Checkbox checkboxBulkTab = new Checkbox();

                                    // Process checkbox coordinates
                                    checkboxBulkTab.PageNumber = coordinates[0];
                                    checkboxBulkTab.XPosition = coordinates[1];
                                    checkboxBulkTab.YPosition = coordinates[2];

                                    // Bulk coordinate checkboxes get only page and position: no
                                    // label, name or document ID is set.
                                    signer.Tabs.CheckboxTabs.Add(checkboxBulkTab);
                                }
                            }
                        }

                        // Process Drop Down List Attributes sent as dropdownlist{number} =  location :: value1,value2 :: List Name :: optional parameters                    
                        if (dropDownList.Count > 0)
                        {
                            // List tabs repeat per "dropdownlist..." key.
                            signer.Tabs.ListTabs = new List<List>();
                            foreach (string dropdownListLabel in dropDownList)
                            {
                                List listTab = new List();

                                // Up to four parts: location, values, label, properties; "Drop
                                // Down List" only picks the matching error text.
                                string[] parameters = ProcessTabParameters(currentDictionary[dropdownListLabel], "Drop Down List", "::", 4);

                                // List items
                                List<ListItem> listItems = new List<ListItem>();

                                // Check Dropdownlist location
                                if (parameters[0].Contains(@"\") || parameters[0].Contains("/"))
                                {
                                    // List has to be static if template usage
                                    listTab.AnchorString = parameters[0];
                                    // An anchored list takes its key as label; the third part or a
                                    // tablabel property can replace it.
                                    listTab.TabLabel = dropdownListLabel;                                
                                    listTab.AnchorIgnoreIfNotPresent = "false";
                                }
                                else if (parameters[0].Contains(","))
                                {
                                    // One coordinate group of three values is expected, as for
                                    // checkboxes.
                                    string[] coordinates = parameters[0].Split(',');
                                    listTab.PageNumber = coordinates[0];
                                    listTab.XPosition = coordinates[1];
                                    listTab.YPosition = coordinates[2];
                                    listTab.DocumentId = "1";
                                }
                                else
                                {
                                    throw new System.ApplicationException("Please check structure of Drop Down List Tab in Design. Location in document not found.");
                                }

                                // Process the rest of the parameters if and only if they exist
                                if (parameters.Length > 1)
                                {
                                    // Process list of values, expected format is key:value pairs separated by comma                                        
                                    string[] dropDownListValues = ProcessValues(parameters[1], ',',false);

                                    // Each value is either plain, like "Red", or carries
                                    // "+"-separated properties in parentheses, like
                                    // "R(name=Red+selected=true)".
                                    foreach (string dropDownListValue in dropDownListValues)
                                    {
                                        ListItem listItem = new ListItem();

                                        // The "(" must follow at least one character of value
                                        // text; "(name=x)" at the start is taken as a plain value.
                                        int startOptionalIndex = dropDownListValue.IndexOf("(");
                                        if (startOptionalIndex > 0 && dropDownListValue.IndexOf(")") > startOptionalIndex)
                                        {
                                            // Get Item value
                                            listItem.Value = dropDownListValue.Substring(0, startOptionalIndex).Trim();

                                            // By default text is equal to value
                                            listItem.Text = listItem.Value;

                                            // Assumes ")" is the last character: for
                                            // "A(name=Alpha)", length 13 and "(" at 1,
                                            // Substring(2, 10) yields "name=Alpha".
                                            Dictionary<string, string> listProperties = ProcessProperties(dropDownListValue.Substring(startOptionalIndex + 1, dropDownListValue.Length - startOptionalIndex - 2), '+');

                                            if (listProperties.ContainsKey("name"))
                                            {
                                                // The displayed text defaults to the value and is
                                                // replaced by "name" when given.
                                                listItem.Text = listProperties["name"];
                                            }

                                            if (listProperties.ContainsKey("selected"))
                                            {
                                                bool selected = false;
                                                if (!Boolean.TryParse(listProperties["selected"], out selected))
                                                {
                                                    throw new System.ApplicationException("Error processing selected optional parameter for DropDownList Tab");
                                                }

                                                // Rendered with bool.ToString, so "selected=true" is
                                                // sent as "True".
                                                listItem.Selected = selected.ToString();
                                            }

                                            if (listProperties.ContainsKey("value"))
                                            {
                                                // An explicit "value" replaces the text before the
                                                // parenthesis: "A(name=Alpha+value=a1)" gives Value
                                                // "a1" and Text "Alpha".
                                                listItem.Value = listProperties["value"];
                                            }

                                        }
                                        else // The value itself includes no properties
                                        {
                                            // Values are split without whitespace removal, so
                                            // "Red, Blue" gives "Red" and " Blue" with its leading
                                            // space.
                                            listItem.Value = dropDownListValue;
                                            listItem.Text = dropDownListValue;
                                        }

                                        listItems.Add(listItem);

                                    }

                                    // The third part is used as the tab label, not as a name.
                                    if (parameters.Length > 2)
                                    {
                                        listTab.TabLabel = parameters[2];
                                    }

                                    if (parameters.Length == 4)
                                    {
                                        Dictionary<string, string> optionalProperties = ProcessProperties(parameters[3], ',');

                                        bool requireAll = false;
                                        bool required = false;
                                        bool locked = false;
                                        bool tabShared = false;
                                        bool requireInitialOnSharedChange = false;

                                        if (optionalProperties.ContainsKey("conditionalparentlabel"))
                                        {
                                            listTab.ConditionalParentLabel = optionalProperties["conditionalparentlabel"];
                                        }

                                        if (optionalProperties.ContainsKey("conditionalparentvalue"))
                                        {
                                            listTab.ConditionalParentValue = optionalProperties["conditionalparentvalue"];
                                        }

                                        if (optionalProperties.ContainsKey("requireall"))
                                        {
                                            if (!Boolean.TryParse(optionalProperties["requireall"], out requireAll))
                                            {
                                                throw new System.ApplicationException("Error processing requireAll optional parameter for DropDownList Tab");
                                            }
                                            // Once validated, the raw text is sent, so
                                            // "requireall=TRUE" goes out as "TRUE", and Shared is
                                            // forced to "true".
                                            listTab.RequireAll = optionalProperties["requireall"];
                                            listTab.Shared = "true";
                                        }

                                        if (optionalProperties.ContainsKey("required"))
                                        {
                                            if (!Boolean.TryParse(optionalProperties["required"], out required))
                                            {
                                                throw new System.ApplicationException("Error processing required optional parameter for DropDownList Tab");
                                            }
                                            // Like requireall, the original text is sent after
                                            // validation.
                                            listTab.Required = optionalProperties["required"];
                                        }

                                        if (optionalProperties.ContainsKey("defaultvalue"))
                                        {
                                            // The default value is sent as the list's value.
                                            listTab.Value = optionalProperties["defaultvalue"];
                                        }


                                        if (optionalProperties.ContainsKey("locked"))
                                        {
                                            if (!Boolean.TryParse(optionalProperties["locked"], out locked))
                                            {
                                                throw new System.ApplicationException("Error processing locked optional parameter for DropDownList Tab");
                                            }

                                            // A list may be locked only when a "defaultvalue" key
                                            // is in the same property list.
                                            if (optionalProperties.ContainsKey("defaultvalue"))
                                            {
                                                listTab.Locked = optionalProperties["locked"];
                                            }
                                            else
                                            {
                                                throw new System.ApplicationException("DropDownList Tab - Locked property requires a defaultValue, please check Design.");
                                            }
                                            
                                        }

                                        if (optionalProperties.ContainsKey("tablabel"))
                                        {
                                            // Read late, so tablabel replaces both the key and a
                                            // third-part label.
                                            listTab.TabLabel = optionalProperties["tablabel"];
                                        }

                                        if (optionalProperties.ContainsKey("shared"))
                                        {
                                            // If the variable given in wizard is not boolean
                                            if (!Boolean.TryParse(optionalProperties["shared"], out tabShared))
                                            {
                                                throw new System.ApplicationException("Error processing shared optional parameter for DropDownList Tab");
                                            }
                                            // Read after requireall, so an explicit shared value
                                            // replaces the forced "true".
                                            listTab.Shared = tabShared.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("requireinitialonsharedchange"))
                                        {
                                            // If the variable given in wizard is not boolean
                                            if (!Boolean.TryParse(optionalProperties["requireinitialonsharedchange"], out requireInitialOnSharedChange))
                                            {
                                                throw new System.ApplicationException("Error processing requireInitialOnSharedChange optional parameter for DropDownList Tab");
                                            }
                                            listTab.RequireInitialOnSharedChange = requireInitialOnSharedChange.ToString();
                                        }
                                    }
                                }

                                // Assigned even when no values part was given, leaving an empty
                                // item list.
                                listTab.ListItems = listItems;
                                signer.Tabs.ListTabs.Add(listTab);
                            }
                        }

                        // Process Text Tabs
                        // Process If tab label present
                        if (textTabs.Count > 0)
                        {
                            // Text tabs repeat per "text..." key; each starts unlocked at 150 wide
                            // and 100 high.
                            signer.Tabs.TextTabs = new List<Text>();
                            foreach (string textTabLabel in textTabs)
                            {
                                Text textTab = new Text();
                                // Placeholder label; both accepted location branches below replace
                                // it with the current key, such as "text2".
                                textTab.TabLabel = textTabs[0];
                                textTab.Locked = "false";
                                textTab.Width = "150";
                                textTab.Height = "100";

                                // Text tabs carry the recipient ID explicitly, as the single tabs
                                // do.
                                textTab.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                                // Up to four parts: location, value, name, properties.
                                string[] parameters = ProcessTabParameters(currentDictionary[textTabLabel], "text", "::", 4);

                                // Check length of parameters
                                if (parameters.Length < 2 || parameters.Length > 4)
                                {
                                    // A text tab needs at least a location and a value.
                                    throw new System.ApplicationException("Please check structure of Text Tab in Design. text{number} = location :: value :: name :: optional parameters");
                                }

                                // If parameters contain a backslash or slash
                                if (parameters[0].Contains(@"\") || parameters[0].Contains("/"))
                                {
                                    // Anchored text tabs keep the value as typed in the second
                                    // part.
                                    textTab.AnchorString = parameters[0];
                                    textTab.AnchorIgnoreIfNotPresent = "false";
                                    textTab.Value = parameters[1];
                                    textTab.TabLabel = textTabLabel;                                    
                                }
                                else if (parameters[0].Contains(",")) // Process if coordinate
                                {
                                    // Coordinates come from a single comma split; three values are
                                    // expected.
                                    textTab.AnchorIgnoreIfNotPresent = "true";
                                    string[] coordinates = parameters[0].Split(',');
                                    textTab.PageNumber = coordinates[0];
                                    textTab.XPosition = coordinates[1];
                                    textTab.YPosition = coordinates[2];
                                    textTab.DocumentId = "1";
                                    textTab.Value = parameters[1];
                                    textTab.TabLabel = textTabLabel;
                                }
                                else
                                {
                                    throw new System.ApplicationException("Please check structure of Text Tab in Design. Location in document not found.");
                                }

                                // Process optional parameters
                                if (parameters.Length > 2)
                                {
                                    // The name is read only when a third part exists.
                                    textTab.Name = parameters[2];

                                    if (parameters.Length == 4)
                                    {
                                        // Property keys are lowercased; "maxLength=20" is found as
                                        // "maxlength".
                                        Dictionary<string, string> optionalProperties = ProcessProperties(parameters[3], ',');

                                        bool requireAll = false;
                                        bool required = false;
                                        bool locked = false;
                                        bool hyperlink = false;
                                        bool tabShared = false;
                                        bool requireInitialOnSharedChange = false;
                                        int maxlength = 50;
                                        int height = 50;
                                        int width = 50;

                                        if (optionalProperties.ContainsKey("conditionalparentlabel"))
                                        {
                                            textTab.ConditionalParentLabel = optionalProperties["conditionalparentlabel"];
                                        }

                                        if (optionalProperties.ContainsKey("conditionalparentvalue"))
                                        {
                                            textTab.ConditionalParentValue = optionalProperties["conditionalparentvalue"];
                                        }

                                        if (optionalProperties.ContainsKey("requireall"))
                                        {
                                            // A requireall value that does not parse is skipped
                                            // silently here, unlike the other text properties;
                                            // when it parses, the raw text is sent and Shared
                                            // becomes "true".
                                            if (Boolean.TryParse(optionalProperties["requireall"], out requireAll))
                                            {
                                                textTab.RequireAll = optionalProperties["requireall"];
                                                textTab.Shared = "true";
                                            }
                                        }

                                        if (optionalProperties.ContainsKey("required"))
                                        {
                                            if (!Boolean.TryParse(optionalProperties["required"], out required))
                                            {
                                                throw new System.ApplicationException("Error processing required optional parameter for Text tab");
                                            }
                                            // Written back from the parsed bool as "True" or
                                            // "False".
                                            textTab.Required = required.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("locked"))
                                        {
                                            if (!Boolean.TryParse(optionalProperties["locked"], out locked))
                                            {
                                                throw new System.ApplicationException("Error processing locked optional parameter for Text tab");
                                            }
                                            textTab.Locked = locked.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("maxlength"))
                                        {
                                            if (!Int32.TryParse(optionalProperties["maxlength"], out maxlength))
                                            {
                                                throw new System.ApplicationException("Error processing maxlength optional parameter for Text tab");
                                            }
                                            // Parsed and re-rendered, so "0020" becomes "20"; a
                                            // non-number aborts the run.
                                            textTab.MaxLength = maxlength.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("height"))
                                        {
                                            if (!Int32.TryParse(optionalProperties["height"], out height))
                                            {
                                                throw new System.ApplicationException("Error processing height optional parameter for Text tab");
                                            }
                                            // Height and width replace the 100 and 150 defaults
                                            // only when given.
                                            textTab.Height = height.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("width"))
                                        {
                                            if (!Int32.TryParse(optionalProperties["width"], out width))
                                            {
                                                throw new System.ApplicationException("Error processing width optional parameter for Text tab");
                                            }
                                            textTab.Width = width.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("validationpattern"))
                                        {
                                            // The validation pattern is passed through unchecked.
                                            textTab.ValidationPattern = optionalProperties["validationpattern"];
                                        }

                                        if (optionalProperties.ContainsKey("shared"))
                                        {
                                            // If the variable given in wizard is not boolean
                                            if (!Boolean.TryParse(optionalProperties["shared"], out tabShared))
                                            {
                                                throw new System.ApplicationException("Error processing shared optional parameter for Text tab");
                                            }
                                            // Read after requireall, so it can replace the forced
                                            // "true".
                                            textTab.Shared = tabShared.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("requireinitialonsharedchange"))
                                        {
                                            // If the variable given in wizard is not boolean
                                            if (!Boolean.TryParse(optionalProperties["requireinitialonsharedchange"], out requireInitialOnSharedChange))
                                            {
                                                throw new System.ApplicationException("Error processing requireInitialOnSharedChange optional parameter for Text tab");
                                            }
                                            textTab.RequireInitialOnSharedChange = requireInitialOnSharedChange.ToString();
                                        }

                                        if (optionalProperties.ContainsKey("hyperlink"))
                                        {
                                            // If the variable given in wizard is not boolean                                            
                                            Boolean.TryParse(optionalProperties["hyperlink"], out hyperlink);
                                            // A hyperlink value that does not parse counts as
                                            // false and changes nothing.
                                            if (hyperlink)
                                            {
                                                textTab.Locked = "true";
                                                textTab.TabLabel = "#HREF";
                                                // The name set from the third part has all
                                                // whitespace removed: "My Link" becomes "MyLink".
                                                // Because "tablabel" is read after this, an explicit
                                                // tablabel replaces "#HREF".
                                                textTab.Name = Regex.Replace(textTab.Name, @"\s", ""); // No white space for name                                                
                                            }
                                        }

                                        if (optionalProperties.ContainsKey("tablabel"))
                                        {
                                            textTab.TabLabel = optionalProperties["tablabel"];
                                        }
                                    }
                                }

                                // Each text key yields exactly one tab in key order.
                                signer.Tabs.TextTabs.Add(textTab);
                            }
                        }

                        // Process Payment Tabs
                        if (currentDictionary.ContainsKey("payment"))
                        {
                            // Only one payment tab per recipient, built as a formula tab marked
                            // required on the first document.
                            signer.Tabs.FormulaTabs = new List<FormulaTab>();

                            FormulaTab formulaTab = new FormulaTab();
                            formulaTab.RecipientId = (recipientsDictionaryCounter + 1).ToString();
                            formulaTab.Required = "true";
                            formulaTab.DocumentId = "1";
                            // "Payment" is the default label; a tablabel property replaces it.
                            formulaTab.TabLabel = "Payment";
                            formulaTab.PaymentDetails = new PaymentDetails();

                            // Configure currency
                            formulaTab.PaymentDetails.CurrencyCode = "USD";

                            // Up to three parts: location, name, properties.
                            string[] parameters = ProcessTabParameters(currentDictionary["payment"], "payment", "::", 3);
                            // If parameters contain a backslash or slash
                            if (parameters[0].Contains(@"\") || parameters[0].Contains("/"))
                            {
                                // Payment anchors set only the anchor string; no
                                // AnchorIgnoreIfNotPresent value is given.
                                formulaTab.AnchorString = parameters[0];
                            }
                            else if (parameters[0].Contains(",")) // Process if coordinate
                            {
                                // One coordinate group of three values is expected.
                                string[] coordinates = parameters[0].Split(',');
                                formulaTab.PageNumber = coordinates[0];
                                formulaTab.XPosition = coordinates[1];
                                formulaTab.YPosition = coordinates[2];
                            }
                            else
                            {
                                throw new System.ApplicationException("Please check structure of Payment Tab in Design. Location in document not found.");
                            }

                            // Process optional parameters
                            if (parameters.Length > 1)
                            {
                                formulaTab.Name = parameters[1];

                                // The total check sits inside the three-part branch, so "payment =
                                // \p\ :: Pay" without properties reaches the gateway check with no
                                // formula set.
                                if (parameters.Length == 3)
                                {
                                    Dictionary<string, string> optionalProperties = ProcessProperties(parameters[2], ',');

                                    if (optionalProperties.ContainsKey("currency"))
                                    {
                                        formulaTab.PaymentDetails.CurrencyCode = optionalProperties["currency"];
                                    }

                                    if (optionalProperties.ContainsKey("total"))
                                    {
                                        // The total text is appended with "*100": "25" becomes the
                                        // formula "25*100".
                                        formulaTab.Formula = optionalProperties["total"] + "*100";
                                    }
                                    else
                                    {
                                        throw new System.ApplicationException("Total amount not provided. Check Payment parameters in Design.");
                                    }

                                    if (optionalProperties.ContainsKey("decimalplaces"))
                                    {
                                        // Passed through as typed, without a numeric check.
                                        formulaTab.RoundDecimalPlaces = optionalProperties["decimalplaces"];
                                    }

                                    if (optionalProperties.ContainsKey("tablabel"))
                                    {
                                        formulaTab.TabLabel = optionalProperties["tablabel"];
                                    }
                                }
                            }

                            // Get Payment Gateway Account ID from the connector settings
                            if (!string.IsNullOrEmpty(settings.PaymentGatewayAccountID))
                            {
                                // The gateway account ID comes from connector settings, not from
                                // Design, and a payment tab without it aborts the run.
                                formulaTab.PaymentDetails.GatewayAccountId = settings.PaymentGatewayAccountID;
                            }
                            else
                            {
                                throw new System.ApplicationException("No Payment Gateway Account ID provided. Check DocuSign Connector Settings");
                            }

                            signer.Tabs.FormulaTabs.Add(formulaTab);
                        }

                        // Clean List
                        radioButtonList.Clear();
                        // Emptying the lists here makes the next signer collect only its own keys.
                        dropDownList.Clear();
                        noteTabs.Clear();
                        checkBoxList.Clear();
                        textTabs.Clear();

                        // Add recipient
                        envDef.Recipients.Signers.Add(signer);
                    }
                    else if (recipientType == "agent")
                    {
                        // Check if we already have agents or is the first
                        if (envDef.Recipients.Agents == null)
                        {
                            // Agents use the same routing, recursion, embedded and identity
                            // handling as signers, without tabs or paper signing.
                            envDef.Recipients.Agents = new List<Agent>();
                        }

                        Agent agent = new Agent();
                        agent.Email = currentDictionary["email"];
                        agent.Name = currentDictionary["name"];
                        // Position plus one, consistent with every other recipient kind.
                        agent.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                        // Process Optional Recipient Parameters
                        if (currentDictionary.ContainsKey("order"))
                        {
                            int order = 1;
                            if (!Int32.TryParse(currentDictionary["order"], out order))
                            {
                                throw new System.ApplicationException("Order is not a valid number, check Action properties in Design.");
                            }
                            // Unlike signers, agents keep the order text as typed once it parses,
                            // so "02" stays "02".
                            agent.RoutingOrder = currentDictionary["order"];
                        }
                        else
                        {
                            // Without an order, agents route with the first group.
                            agent.RoutingOrder = "1";
                        }
                        if (currentDictionary.ContainsKey("allowrecursion"))
                        {
                            bool allowRecursion;
                            // As for signers, the last recipient that carries this key decides the
                            // envelope-wide flag.
                            if (bool.TryParse(currentDictionary["allowrecursion"], out allowRecursion))
                            {
                                if (allowRecursion)
                                {
                                    if (currentDictionary.ContainsKey("order"))
                                    {
                                        envDef.AllowRecipientRecursion = "true";
                                    }
                                    else
                                    {
                                        throw new System.ApplicationException("Recipient Recursion requires to specify a routing order, please check settings in Design.");
                                    }
                                }
                                else
                                {
                                    envDef.AllowRecipientRecursion = "false";
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Recipient Recursion requires true or false values, please check settings in Design.");
                            }
                        }
                        if (currentDictionary.ContainsKey("embedded"))
                        {
                            // Any recipient kind can be the embedded one, but only one per
                            // envelope.
                            if (embedded)
                            {
                                throw new System.ApplicationException("Embedded signing only available for one recipient per envelope, please check settings in Design.");
                            }
                            bool embeddedSigning;
                            if (Boolean.TryParse(currentDictionary["embedded"], out embeddedSigning) && !embedded)
                            {
                                if (embeddedSigning)
                                {
                                    if (string.IsNullOrWhiteSpace(embeddedSigningReturnURL))
                                    {
                                        throw new System.ApplicationException("For embedded signing please provide an Embedded Signing Return URL in Design.");
                                    }
                                    else
                                    {
                                        agent.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                        returnURLRecipientCounter = recipientsDictionaryCounter;
                                        // As for signers, the index string becomes the
                                        // ClientUserId that the view request later repeats.
                                        agent.ClientUserId = returnURLRecipientCounter.ToString();
                                        embedded = true;
                                        returnURLName = agent.Name;
                                        returnURLEmail = agent.Email;
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Embedded signing requires true or false , please check settings in Design.");
                            }

                            // Process special draft mode for the sender, only applies to embedded signing.
                            if (currentDictionary.ContainsKey("draft"))
                            {
                                bool signerDrafts;
                                if (Boolean.TryParse(currentDictionary["draft"], out signerDrafts))
                                {
                                    if (signerDrafts)
                                    {
                                        draftMode = true;
                                    }
                                    else
                                    {
                                        draftMode = false;
                                    }
                                }
                                else
                                {
                                    throw new System.ApplicationException("Draft Mode requires true or false , please check settings in Design.");
                                }
                            }
                        }
                        // Same first-match chain of identity options as for signers.
                        if (currentDictionary.ContainsKey("social"))
                        {
                            if (!embedded)
                            {
                                agent.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                            agent.RequireIdLookup = "true";
                            agent.IdCheckConfigurationName = currentDictionary["social"];
                        }
                        else if (currentDictionary.ContainsKey("sms"))
                        {
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["sms"]);
                            agent.RequireIdLookup = "true";
                            agent.IdCheckConfigurationName = "SMS Auth $";
                            RecipientSMSAuthentication smsID = new RecipientSMSAuthentication();
                            smsID.SenderProvidedNumbers = senderProvidedNumbers;
                            agent.SmsAuthentication = smsID;

                            if (!embedded)
                            {
                                agent.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("phone"))
                        {
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["phone"]);
                            RecipientPhoneAuthentication phoneID = new RecipientPhoneAuthentication();
                            phoneID.SenderProvidedNumbers = senderProvidedNumbers;
                            phoneID.ValidateRecipProvidedNumber = "true";
                            agent.RequireIdLookup = "true";
                            agent.PhoneAuthentication = phoneID;
                            if (!embedded)
                            {
                                agent.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("accesscode"))
                        {
                            agent.AccessCode = currentDictionary["accesscode"];
                            if (!embedded)
                            {
                                agent.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("id"))
                        {
                            bool idOption;
                            if (bool.TryParse(currentDictionary["id"], out idOption))
                            {
                                if (idOption)
                                {
                                    agent.RequireIdLookup = "true";
                                    agent.IdCheckConfigurationName = "ID Check $";
                                    if (!embedded)
                                    {
                                        agent.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("ID Authentication requires true or false , please check settings in Design.");
                            }
                        }


                        // Add recipient
                        envDef.Recipients.Agents.Add(agent);
                    }
                    else if (recipientType == "carboncopy")
                    {
                        // Check if we already have carbon copies or is the first
                        if (envDef.Recipients.CarbonCopies == null)
                        {
                            // Carbon copies take routing, recursion and identity keys but no
                            // embedded block.
                            envDef.Recipients.CarbonCopies = new List<CarbonCopy>();
                        }

                        CarbonCopy carbonCopy = new CarbonCopy();
                        carbonCopy.Email = currentDictionary["email"];
                        carbonCopy.Name = currentDictionary["name"];
                        carbonCopy.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                        // Process Optional Recipient Parameters
                        if (currentDictionary.ContainsKey("order"))
                        {
                            int order = 1;
                            if (!Int32.TryParse(currentDictionary["order"], out order))
                            {
                                throw new System.ApplicationException("Order is not a valid number, check Action properties in Design.");
                            }
                            // The order text is sent as typed once it parses as an integer.
                            carbonCopy.RoutingOrder = currentDictionary["order"];
                        }
                        else
                        {
                            // Unlike every other kind, a carbon copy without "order" aborts the
                            // run.
                            throw new System.ApplicationException("Carbon copy recipients require specific order, please check settings in Design.");
                        }
                        if (currentDictionary.ContainsKey("allowrecursion"))
                        {
                            bool allowRecursion;
                            if (bool.TryParse(currentDictionary["allowrecursion"], out allowRecursion))
                            {
                                if (allowRecursion)
                                {
                                    // Always true here, since a carbon copy without an order has
                                    // already thrown above.
                                    if (currentDictionary.ContainsKey("order"))
                                    {
                                        envDef.AllowRecipientRecursion = "true";
                                    }
                                    else
                                    {
                                        throw new System.ApplicationException("Recipient Recursion requires to specify a routing order, please check settings in Design.");
                                    }
                                }
                                else
                                {
                                    envDef.AllowRecipientRecursion = "false";
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Recipient Recursion requires true or false values, please check settings in Design.");
                            }
                        }
                        // Carbon copies never become embedded, so embedded reflects only earlier
                        // recipients here.
                        if (currentDictionary.ContainsKey("social"))
                        {
                            if (!embedded)
                            {
                                carbonCopy.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                            carbonCopy.RequireIdLookup = "true";
                            carbonCopy.IdCheckConfigurationName = currentDictionary["social"];
                        }
                        else if (currentDictionary.ContainsKey("sms"))
                        {
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["sms"]);
                            carbonCopy.RequireIdLookup = "true";
                            carbonCopy.IdCheckConfigurationName = "SMS Auth $";
                            RecipientSMSAuthentication smsID = new RecipientSMSAuthentication();
                            smsID.SenderProvidedNumbers = senderProvidedNumbers;
                            carbonCopy.SmsAuthentication = smsID;

                            if (!embedded)
                            {
                                carbonCopy.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("phone"))
                        {
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["phone"]);
                            RecipientPhoneAuthentication phoneID = new RecipientPhoneAuthentication();
                            phoneID.SenderProvidedNumbers = senderProvidedNumbers;
                            phoneID.ValidateRecipProvidedNumber = "true";
                            carbonCopy.RequireIdLookup = "true";
                            carbonCopy.PhoneAuthentication = phoneID;
                            if (!embedded)
                            {
                                carbonCopy.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("accesscode"))
                        {
                            carbonCopy.AccessCode = currentDictionary["accesscode"];
                            if (!embedded)
                            {
                                carbonCopy.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("id"))
                        {
                            bool idOption;
                            if (bool.TryParse(currentDictionary["id"], out idOption))
                            {
                                if (idOption)
                                {
                                    carbonCopy.RequireIdLookup = "true";
                                    carbonCopy.IdCheckConfigurationName = "ID Check $";
                                    if (!embedded)
                                    {
                                        carbonCopy.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("ID Authentication requires true or false , please check settings in Design.");
                            }
                        }


                        // Add recipient
                        envDef.Recipients.CarbonCopies.Add(carbonCopy);
                    }
                    else if (recipientType == "certifieddelivery")
                    {
                        // Check if we already have certified deliveries or is the first
                        if (envDef.Recipients.CertifiedDeliveries == null)
                        {
                            // Certified delivery recipients share the agent pattern, including the
                            // embedded block.
                            envDef.Recipients.CertifiedDeliveries = new List<CertifiedDelivery>();
                        }

                        CertifiedDelivery certifiedDelivery = new CertifiedDelivery();
                        certifiedDelivery.Email = currentDictionary["email"];
                        certifiedDelivery.Name = currentDictionary["name"];
                        certifiedDelivery.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                        // Process Optional Recipient Parameters
                        if (currentDictionary.ContainsKey("order"))
                        {
                            int order = 1;
                            if (!Int32.TryParse(currentDictionary["order"], out order))
                            {
                                throw new System.ApplicationException("Order is not a valid number, check Action properties in Design.");
                            }
                            // Order text is kept as typed after validation.
                            certifiedDelivery.RoutingOrder = currentDictionary["order"];
                        }
                        else
                        {
                            certifiedDelivery.RoutingOrder = "1";
                        }
                        if (currentDictionary.ContainsKey("allowrecursion"))
                        {
                            bool allowRecursion;
                            if (bool.TryParse(currentDictionary["allowrecursion"], out allowRecursion))
                            {
                                if (allowRecursion)
                                {
                                    if (currentDictionary.ContainsKey("order"))
                                    {
                                        envDef.AllowRecipientRecursion = "true";
                                    }
                                    else
                                    {
                                        throw new System.ApplicationException("Recipient Recursion requires to specify a routing order, please check settings in Design.");
                                    }
                                }
                                else
                                {
                                    envDef.AllowRecipientRecursion = "false";
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Recipient Recursion requires true or false values, please check settings in Design.");
                            }
                        }
                        // Only one embedded recipient per envelope, whatever its kind.
                        if (currentDictionary.ContainsKey("embedded"))
                        {
                            if (embedded)
                            {
                                throw new System.ApplicationException("Embedded signing only available for one recipient per envelope, please ceck settings in Design.");
                            }
                            bool embeddedSigning;
                            if (Boolean.TryParse(currentDictionary["embedded"], out embeddedSigning) && !embedded)
                            {
                                if (embeddedSigning)
                                {
                                    if (string.IsNullOrWhiteSpace(embeddedSigningReturnURL))
                                    {
                                        throw new System.ApplicationException("For embedded signing please provide an Embedded Signing Return URL in Design.");
                                    }
                                    else
                                    {
                                        certifiedDelivery.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                        returnURLRecipientCounter = recipientsDictionaryCounter;
                                        certifiedDelivery.ClientUserId = returnURLRecipientCounter.ToString();
                                        embedded = true;
                                        returnURLName = certifiedDelivery.Name;
                                        returnURLEmail = certifiedDelivery.Email;
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Embedded signing requires true or false , please check settings in Design.");
                            }

                            // Process special draft mode for the sender, only applies to embedded signing.
                            if (currentDictionary.ContainsKey("draft"))
                            {
                                bool signerDrafts;
                                if (Boolean.TryParse(currentDictionary["draft"], out signerDrafts))
                                {
                                    if (signerDrafts)
                                    {
                                        draftMode = true;
                                    }
                                    else
                                    {
                                        draftMode = false;
                                    }
                                }
                                else
                                {
                                    throw new System.ApplicationException("Draft Mode requires true or false , please check settings in Design.");
                                }
                            }
                        }
                        // Same first-match identity chain.
                        if (currentDictionary.ContainsKey("social"))
                        {
                            if (!embedded)
                            {
                                certifiedDelivery.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                            certifiedDelivery.RequireIdLookup = "true";
                            certifiedDelivery.IdCheckConfigurationName = currentDictionary["social"];
                        }
                        else if (currentDictionary.ContainsKey("sms"))
                        {
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["sms"]);
                            certifiedDelivery.RequireIdLookup = "true";
                            certifiedDelivery.IdCheckConfigurationName = "SMS Auth $";
                            RecipientSMSAuthentication smsID = new RecipientSMSAuthentication();
                            smsID.SenderProvidedNumbers = senderProvidedNumbers;
                            certifiedDelivery.SmsAuthentication = smsID;

                            if (!embedded)
                            {
                                certifiedDelivery.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("phone"))
                        {
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["phone"]);
                            RecipientPhoneAuthentication phoneID = new RecipientPhoneAuthentication();
                            phoneID.SenderProvidedNumbers = senderProvidedNumbers;
                            phoneID.ValidateRecipProvidedNumber = "true";
                            certifiedDelivery.RequireIdLookup = "true";
                            certifiedDelivery.PhoneAuthentication = phoneID;
                            if (!embedded)
                            {
                                certifiedDelivery.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("accesscode"))
                        {
                            certifiedDelivery.AccessCode = currentDictionary["accesscode"];
                            if (!embedded)
                            {
                                certifiedDelivery.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("id"))
                        {
                            bool idOption;
                            if (bool.TryParse(currentDictionary["id"], out idOption))
                            {
                                if (idOption)
                                {
                                    certifiedDelivery.RequireIdLookup = "true";
                                    certifiedDelivery.IdCheckConfigurationName = "ID Check $";
                                    if (!embedded)
                                    {
                                        certifiedDelivery.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("ID Authentication requires true or false , please check settings in Design.");
                            }
                        }


                        // Add recipient
                        envDef.Recipients.CertifiedDeliveries.Add(certifiedDelivery);
                    }
                    else if (recipientType == "editor")
                    {
                        // Check if we already have editors or is the first
                        if (envDef.Recipients.Editors == null)
                        {
                            // Editors share the agent pattern, including the embedded block.
                            envDef.Recipients.Editors = new List<Editor>();
                        }

                        Editor editor = new Editor();
                        editor.Email = currentDictionary["email"];
                        editor.Name = currentDictionary["name"];
                        editor.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                        // Process Optional Recipient Parameters
                        if (currentDictionary.ContainsKey("order"))
                        {
                            int order = 1;
                            if (!Int32.TryParse(currentDictionary["order"], out order))
                            {
                                throw new System.ApplicationException("Order is not a valid number, check Action properties in Design.");
                            }
                            // Order text is kept as typed after validation.
                            editor.RoutingOrder = currentDictionary["order"];
                        }
                        else
                        {
                            editor.RoutingOrder = "1";
                        }
                        if (currentDictionary.ContainsKey("allowrecursion"))
                        {
                            bool allowRecursion;
                            if (bool.TryParse(currentDictionary["allowrecursion"], out allowRecursion))
                            {
                                if (allowRecursion)
                                {
                                    if (currentDictionary.ContainsKey("order"))
                                    {
                                        envDef.AllowRecipientRecursion = "true";
                                    }
                                    else
                                    {
                                        throw new System.ApplicationException("Recipient Recursion requires to specify a routing order, please check settings in Design.");
                                    }
                                }
                                else
                                {
                                    envDef.AllowRecipientRecursion = "false";
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Recipient Recursion requires true or false values, please check settings in Design.");
                            }
                        }
                        // Only one embedded recipient per envelope.
                        if (currentDictionary.ContainsKey("embedded"))
                        {
                            if (embedded)
                            {
                                throw new System.ApplicationException("Embedded signing only available for one recipient per envelope, please ceck settings in Design.");
                            }
                            bool embeddedSigning;
                            if (Boolean.TryParse(currentDictionary["embedded"], out embeddedSigning) && !embedded)
                            {
                                if (embeddedSigning)
                                {
                                    if (string.IsNullOrWhiteSpace(embeddedSigningReturnURL))
                                    {
                                        throw new System.ApplicationException("For embedded signing please provide an Embedded Signing Return URL in Design.");
                                    }
                                    else
                                    {
                                        editor.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                        returnURLRecipientCounter = recipientsDictionaryCounter;
                                        editor.ClientUserId = returnURLRecipientCounter.ToString();
                                        embedded = true;
                                        returnURLName = editor.Name;
                                        returnURLEmail = editor.Email;
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Embedded signing requires true or false , please check settings in Design.");
                            }

                            // Process special draft mode for the sender, only applies to embedded signing.
                            if (currentDictionary.ContainsKey("draft"))
                            {
                                bool signerDrafts;
                                if (Boolean.TryParse(currentDictionary["draft"], out signerDrafts))
                                {
                                    if (signerDrafts)
                                    {
                                        draftMode = true;
                                    }
                                    else
                                    {
                                        draftMode = false;
                                    }
                                }
                                else
                                {
                                    throw new System.ApplicationException("Draft Mode requires true or false , please check settings in Design.");
                                }
                            }
                        }
                        // Same first-match identity chain.
                        if (currentDictionary.ContainsKey("social"))
                        {
                            if (!embedded)
                            {
                                editor.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                            editor.RequireIdLookup = "true";
                            editor.IdCheckConfigurationName = currentDictionary["social"];
                        }
                        else if (currentDictionary.ContainsKey("sms"))
                        {
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["sms"]);
                            editor.RequireIdLookup = "true";
                            editor.IdCheckConfigurationName = "SMS Auth $";
                            RecipientSMSAuthentication smsID = new RecipientSMSAuthentication();
                            smsID.SenderProvidedNumbers = senderProvidedNumbers;
                            editor.SmsAuthentication = smsID;

                            if (!embedded)
                            {
                                editor.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("phone"))
                        {
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["phone"]);
                            RecipientPhoneAuthentication phoneID = new RecipientPhoneAuthentication();
                            phoneID.SenderProvidedNumbers = senderProvidedNumbers;
                            phoneID.ValidateRecipProvidedNumber = "true";
                            editor.RequireIdLookup = "true";
                            editor.PhoneAuthentication = phoneID;
                            if (!embedded)
                            {
                                editor.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("accesscode"))
                        {
                            editor.AccessCode = currentDictionary["accesscode"];
                            if (!embedded)
                            {
                                editor.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("id"))
                        {
                            bool idOption;
                            if (bool.TryParse(currentDictionary["id"], out idOption))
                            {
                                if (idOption)
                                {
                                    editor.RequireIdLookup = "true";
                                    editor.IdCheckConfigurationName = "ID Check $";
                                    if (!embedded)
                                    {
                                        editor.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("ID Authentication requires true or false , please check settings in Design.");
                            }
                        }


                        // Add recipient
                        envDef.Recipients.Editors.Add(editor);
                    }
                    else if (recipientType == "inpersonsigner")
                    {
                        // Check if we already have in person signers or is the first
                        if (envDef.Recipients.InPersonSigners == null)
                        {
                            // In-person signers take routing, recursion and embedded keys only;
                            // identity keys on them are ignored.
                            envDef.Recipients.InPersonSigners = new List<InPersonSigner>();
                        }

                        InPersonSigner inpersonsigner = new InPersonSigner();
                        inpersonsigner.Email = currentDictionary["email"];
                        inpersonsigner.Name = currentDictionary["name"];
                        inpersonsigner.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                        // Process Optional Recipient Parameters
                        if (currentDictionary.ContainsKey("order"))
                        {
                            int order = 1;
                            if (!Int32.TryParse(currentDictionary["order"], out order))
                            {
                                throw new System.ApplicationException("Order is not a valid number, check Action properties in Design.");
                            }
                            // Order text is kept as typed after validation.
                            inpersonsigner.RoutingOrder = currentDictionary["order"];
                        }
                        else
                        {
                            inpersonsigner.RoutingOrder = "1";
                        }
                        if (currentDictionary.ContainsKey("allowrecursion"))
                        {
                            bool allowRecursion;
                            if (bool.TryParse(currentDictionary["allowrecursion"], out allowRecursion))
                            {
                                if (allowRecursion)
                                {
                                    if (currentDictionary.ContainsKey("order"))
                                    {
                                        envDef.AllowRecipientRecursion = "true";
                                    }
                                    else
                                    {
                                        throw new System.ApplicationException("Recipient Recursion requires to specify a routing order, please check settings in Design.");
                                    }
                                }
                                else
                                {
                                    envDef.AllowRecipientRecursion = "false";
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Recipient Recursion requires true or false values, please check settings in Design.");
                            }
                        }
                        // Only one embedded recipient per envelope.
                        if (currentDictionary.ContainsKey("embedded"))
                        {
                            if (embedded)
                            {
                                throw new System.ApplicationException("Embedded signing only available for one recipient per envelope, please ceck settings in Design.");
                            }
                            bool embeddedSigning;
                            if (Boolean.TryParse(currentDictionary["embedded"], out embeddedSigning) && !embedded)
                            {
                                if (embeddedSigning)
                                {
                                    if (string.IsNullOrWhiteSpace(embeddedSigningReturnURL))
                                    {
                                        throw new System.ApplicationException("For embedded signing please provide an Embedded Signing Return URL in Design.");
                                    }
                                    else
                                    {
                                        inpersonsigner.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                        returnURLRecipientCounter = recipientsDictionaryCounter;
                                        inpersonsigner.ClientUserId = returnURLRecipientCounter.ToString();
                                        embedded = true;
                                        returnURLName = inpersonsigner.Name;
                                        returnURLEmail = inpersonsigner.Email;
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Embedded signing requires true or false , please check settings in Design.");
                            }

                            // Process special draft mode for the sender, only applies to embedded signing.
                            if (currentDictionary.ContainsKey("draft"))
                            {
                                bool signerDrafts;
                                if (Boolean.TryParse(currentDictionary["draft"], out signerDrafts))
                                {
                                    if (signerDrafts)
                                    {
                                        draftMode = true;
                                    }
                                    else
                                    {
                                        draftMode = false;
                                    }
                                }
                                else
                                {
                                    throw new System.ApplicationException("Draft Mode requires true or false , please check settings in Design.");
                                }
                            }
                        }
                        // Add recipient

                        envDef.Recipients.InPersonSigners.Add(inpersonsigner);
                    }
                    else if (recipientType == "intermediary")
                    {
                        // Check if we already have intermediaries or is the first
                        if (envDef.Recipients.Intermediaries == null)
                        {
                            // Intermediaries share the agent pattern, including the embedded block
                            // and identity chain.
                            envDef.Recipients.Intermediaries = new List<Intermediary>();
                        }

                        Intermediary intermediary = new Intermediary();
                        intermediary.Email = currentDictionary["email"];
                        intermediary.Name = currentDictionary["name"];
                        intermediary.RecipientId = (recipientsDictionaryCounter + 1).ToString();

                        // Process Optional Recipient Parameters
                        if (currentDictionary.ContainsKey("order"))
                        {
                            int order = 1;
                            if (!Int32.TryParse(currentDictionary["order"], out order))
                            {
                                throw new System.ApplicationException("Order is not a valid number, check Action properties in Design.");
                            }
                            // Order text is kept as typed after validation.
                            intermediary.RoutingOrder = currentDictionary["order"];
                        }
                        else
                        {
                            intermediary.RoutingOrder = "1";
                        }
                        if (currentDictionary.ContainsKey("allowrecursion"))
                        {
                            bool allowRecursion;
                            if (bool.TryParse(currentDictionary["allowrecursion"], out allowRecursion))
                            {
                                if (allowRecursion)
                                {
                                    if (currentDictionary.ContainsKey("order"))
                                    {
                                        envDef.AllowRecipientRecursion = "true";
                                    }
                                    else
                                    {
                                        throw new System.ApplicationException("Recipient Recursion requires to specify a routing order, please check settings in Design.");
                                    }
                                }
                                else
                                {
                                    envDef.AllowRecipientRecursion = "false";
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Recipient Recursion requires true or false values, please check settings in Design.");
                            }
                        }
                        // Only one embedded recipient per envelope.
                        if (currentDictionary.ContainsKey("embedded"))
                        {
                            if (embedded)
                            {
                                throw new System.ApplicationException("Embedded signing only available for one recipient per envelope, please ceck settings in Design.");
                            }
                            bool embeddedSigning;
                            if (Boolean.TryParse(currentDictionary["embedded"], out embeddedSigning) && !embedded)
                            {
                                if (embeddedSigning)
                                {
                                    if (string.IsNullOrWhiteSpace(embeddedSigningReturnURL))
                                    {
                                        throw new System.ApplicationException("For embedded signing please provide an Embedded Signing Return URL in Design.");
                                    }
                                    else
                                    {
                                        intermediary.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                        returnURLRecipientCounter = recipientsDictionaryCounter;
                                        intermediary.ClientUserId = returnURLRecipientCounter.ToString();
                                        embedded = true;
                                        returnURLName = intermediary.Name;
                                        returnURLEmail = intermediary.Email;
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("Embedded signing requires true or false , please check settings in Design.");
                            }

                            // Process special draft mode for the sender, only applies to embedded signing.
                            if (currentDictionary.ContainsKey("draft"))
                            {
                                bool signerDrafts;
                                if (Boolean.TryParse(currentDictionary["draft"], out signerDrafts))
                                {
                                    if (signerDrafts)
                                    {
                                        draftMode = true;
                                    }
                                    else
                                    {
                                        draftMode = false;
                                    }
                                }
                                else
                                {
                                    throw new System.ApplicationException("Draft Mode requires true or false , please check settings in Design.");
                                }
                            }
                        }
                        // Same first-match identity chain.
                        if (currentDictionary.ContainsKey("social"))
                        {
                            if (!embedded)
                            {
                                intermediary.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                            intermediary.RequireIdLookup = "true";
                            intermediary.IdCheckConfigurationName = currentDictionary["social"];
                        }
                        else if (currentDictionary.ContainsKey("sms"))
                        {
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["sms"]);
                            intermediary.RequireIdLookup = "true";
                            intermediary.IdCheckConfigurationName = "SMS Auth $";
                            RecipientSMSAuthentication smsID = new RecipientSMSAuthentication();
                            smsID.SenderProvidedNumbers = senderProvidedNumbers;
                            intermediary.SmsAuthentication = smsID;

                            if (!embedded)
                            {
                                intermediary.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("phone"))
                        {
                            List<string> senderProvidedNumbers = new List<string>();
                            senderProvidedNumbers.Add(currentDictionary["phone"]);
                            RecipientPhoneAuthentication phoneID = new RecipientPhoneAuthentication();
                            phoneID.SenderProvidedNumbers = senderProvidedNumbers;
                            phoneID.ValidateRecipProvidedNumber = "true";
                            intermediary.RequireIdLookup = "true";
                            intermediary.PhoneAuthentication = phoneID;
                            if (!embedded)
                            {
                                intermediary.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("accesscode"))
                        {
                            intermediary.AccessCode = currentDictionary["accesscode"];
                            if (!embedded)
                            {
                                intermediary.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                            }
                        }
                        else if (currentDictionary.ContainsKey("id"))
                        {
                            bool idOption;
                            if (bool.TryParse(currentDictionary["id"], out idOption))
                            {
                                if (idOption)
                                {
                                    intermediary.RequireIdLookup = "true";
                                    intermediary.IdCheckConfigurationName = "ID Check $";
                                    if (!embedded)
                                    {
                                        intermediary.ClientUserId = currentDictionary["email"] + "_" + (recipientsDictionaryCounter + 1).ToString();
                                    }
                                }
                            }
                            else
                            {
                                throw new System.ApplicationException("ID Authentication requires true or false , please check settings in Design.");
                            }
                        }


                        // Add recipient
                        envDef.Recipients.Intermediaries.Add(intermediary);
                    }
                }

                // Process Documents
                int documentIdCounter = 1;

                // Process optional parameters
                bool supplemental = false;
                // Filled only when the supplemental input has a "v" key.
                string[] standardVisibilityDocuments = null;
                string[] forceViewAccept = null;
                // Filled only when the supplemental input has a "va" key.
                bool supplementalMustViewAccept = false;

                // Check if we have supplemental optional parameter
                if (supplementalDocuments.ContainsKey("v"))
                {
                    supplemental = true;
                    // Names are split on "," without trimming and compared to each document's
                    // display name ignoring case, so "a, b" gives " b", which does not match a
                    // document named "b".
                    standardVisibilityDocuments = ProcessValues(supplementalDocuments["v"], ',', false);
                }

                // Check if we have supplemental mustviewaccept optional parameter
                if (supplementalDocuments.ContainsKey("va"))
                {
                    supplementalMustViewAccept = true;
                    // Same splitting rules as the "v" list.
                    forceViewAccept = ProcessValues(supplementalDocuments["va"], ',', false);
                }

                // Documents are numbered 1, 2, 3 in the order the host supplies them; coordinate
                // tabs always point at document "1".
                foreach (Intelledox.Model.Document currentDocument in properties.Documents)
                {
                    byte[] currentByteDocument;
                    using (MemoryStream currentMemoryStream = new MemoryStream())
                    {
                        // The whole document stream is copied into memory before base64 encoding.
                        properties.GetDocumentStream(currentDocument).CopyTo(currentMemoryStream);
                        currentByteDocument = currentMemoryStream.ToArray();
                    }

                    DocuSign.eSign.Model.Document currentDocuSignDocument = new DocuSign.eSign.Model.Document();

                    // Process standard visibility documents ( ensure that the supplemental documents have the view acknowledgement )
                    if (supplemental)
                    {
                        // "va" is checked after "v", so a document named in both lists ends with
                        // "view_accept".
                        foreach (string standardVisibilityDocument in standardVisibilityDocuments)
                        {
                            if (string.Compare(standardVisibilityDocument, currentDocument.DisplayName, true) == 0)
                            {
                                currentDocuSignDocument.Display = "modal";
                                currentDocuSignDocument.SignerMustAcknowledge = "view";
                            }
                        }
                    }

                    // Process documents that must view and accpet acknowledgement
                    if (supplementalMustViewAccept)
                    {
                        foreach (string viewAndAccept in forceViewAccept)
                        {
                            if (string.Compare(viewAndAccept, currentDocument.DisplayName, true) == 0)
                            {
                                currentDocuSignDocument.Display = "modal";
                                currentDocuSignDocument.SignerMustAcknowledge = "view_accept";
                            }
                        }
                    }

                    // Display name and extension come straight from the host document.
                    currentDocuSignDocument.Name = currentDocument.DisplayName;
                    currentDocuSignDocument.FileExtension = currentDocument.Extension;
                    // Sequential IDs as strings: "1" for the first document.
                    currentDocuSignDocument.DocumentId = Convert.ToString(documentIdCounter);
                    currentDocuSignDocument.DocumentBase64 = Convert.ToBase64String(currentByteDocument);

                    // Created on the first document; with no documents, Documents stays null.
                    if (envDef.Documents == null)
                    {
                        envDef.Documents = new List<DocuSign.eSign.Model.Document>();
                    }

                    envDef.Documents.Add(currentDocuSignDocument);

                    // After the loop this counter is the document count plus one.
                    documentIdCounter = documentIdCounter + 1;
                }

                // Send
                envDef.Status = "sent";

                // Process embedded siging
                EnvelopesApi envelopesApi = new EnvelopesApi(GetConfiguration(username, password, integratorKey, docuSignURL));
                // Collects the outputs; the view URL output object below is added only on embedded
                // paths.
                List<ActionOutput> outputs = new List<ActionOutput>();
                ActionOutput output = new ActionOutput();
                
                // Assigned on every creation path below, so the envelope ID output always has a
                // summary to read.
                EnvelopeSummary envelopeSummary;

                // Four embedded paths: draft or sent status, each with or without the
                // "{{envelopeID}}" token in the return URL.
                if (embedded)
                {
                    // Check if return URL has place holder to store envelope ID
                    if (draftMode)
                    {
                        // Token search ignores case, so "{{EnvelopeId}}" also matches.
                        if (embeddedSigningReturnURL.IndexOf("{{envelopeID}}", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            // Status "created" keeps the envelope as a draft, and a sender view is
                            // requested instead of a recipient view.
                            envDef.Status = "created";
                            // The envelope must exist first, because its new ID is substituted
                            // into the return URL.
                            envelopeSummary = envelopesApi.CreateEnvelope(accountId, envDef);
                            ReturnUrlRequest returnUrl = new ReturnUrlRequest()
                            {
                                ReturnUrl = Regex.Replace(embeddedSigningReturnURL, "{{envelopeID}}", envelopeSummary.EnvelopeId, RegexOptions.IgnoreCase)
                            };
                            // The sender view URL becomes the embedded signer URL output.
                            ViewUrl viewUrl = envelopesApi.CreateSenderView(accountId, envelopeSummary.EnvelopeId, returnUrl);
                            // Setup output
                            output.ID = _outputAttribute_EmbedSignerUrl;
                            output.Name = EMBED_SIGNER_URL;
                            output.Value = viewUrl.Url;
                            outputs.Add(output);
                        }
                        else
                        {
                            // Without the token, the return URL is used unchanged.
                            envDef.Status = "created";
                            ReturnUrlRequest returnUrl = new ReturnUrlRequest()
                            {
                                ReturnUrl = embeddedSigningReturnURL
                            };
                            envelopeSummary = envelopesApi.CreateEnvelope(accountId, envDef);
                            ViewUrl viewUrl = envelopesApi.CreateSenderView(accountId, envelopeSummary.EnvelopeId, returnUrl);
                            // Setup output
                            output.ID = _outputAttribute_EmbedSignerUrl;
                            output.Name = EMBED_SIGNER_URL;
                            output.Value = viewUrl.Url;
                            outputs.Add(output);
                        }

                    }
                    else // We have actual envelope to send and embedded signing
                    {
                        // Check if return URL has place holder to store envelope ID
                        if (embeddedSigningReturnURL.IndexOf("{{envelopeID}}", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            // Created with status "sent"; the recipient view can be requested only
                            // after creation because it needs the envelope ID.
                            envelopeSummary = envelopesApi.CreateEnvelope(accountId, envDef);
                            // ClientUserId, name and email must match the embedded recipient as
                            // built in the loop, which is why those three values were kept.
                            RecipientViewRequest viewOptions = new RecipientViewRequest()
                            {
                                ReturnUrl = Regex.Replace(embeddedSigningReturnURL, "{{envelopeID}}", envelopeSummary.EnvelopeId, RegexOptions.IgnoreCase),
                                ClientUserId = returnURLRecipientCounter.ToString(),
                                AuthenticationMethod = "email",
                                UserName = returnURLName,
                                Email = returnURLEmail
                            };
                            // The recipient view URL becomes the embedded signer URL output.
                            ViewUrl viewUrl = envelopesApi.CreateRecipientView(accountId, envelopeSummary.EnvelopeId, viewOptions);
                            // Setup output
                            output.ID = _outputAttribute_EmbedSignerUrl;
                            output.Name = EMBED_SIGNER_URL;
                            output.Value = viewUrl.Url;
                            outputs.Add(output);
                        }
                        else
                        {
                            // Built before creation, since it does not depend on the envelope ID.
                            RecipientViewRequest viewOptions = new RecipientViewRequest()
                            {
                                ReturnUrl = embeddedSigningReturnURL,
                                ClientUserId = returnURLRecipientCounter.ToString(),
                                AuthenticationMethod = "email",
                                UserName = returnURLName,
                                Email = returnURLEmail
                            };
                            envelopeSummary = envelopesApi.CreateEnvelope(accountId, envDef);
                            ViewUrl viewUrl = envelopesApi.CreateRecipientView(accountId, envelopeSummary.EnvelopeId, viewOptions);
                            // Setup output
                            output.ID = _outputAttribute_EmbedSignerUrl;
                            output.Name = EMBED_SIGNER_URL;
                            output.Value = viewUrl.Url;
                            outputs.Add(output);
                        }
                    }
                }
                else
                {
                    // The ordinary path: one creation call with status "sent" and no view URL.
                    envelopeSummary = envelopesApi.CreateEnvelope(accountId, envDef);
                }

                // Added on every successful path, after any view URL output.
                ActionOutput envelopeIdOutput = new ActionOutput();
                envelopeIdOutput.ID = _outputAttribute_EnvelopeId;
                envelopeIdOutput.Name = ENVELOPE_ID;
                envelopeIdOutput.Value = envelopeSummary.EnvelopeId;
                outputs.Add(envelopeIdOutput);


                // Process Outputs
                result.Outputs = outputs;

                // Log transactions in SQL DB table
                if (log)
                {
                    // The counter is one past the last ID, so three documents leave it at 4 and 3
                    // is logged. A logging failure throws after the envelope exists, turning the
                    // result into ErrorStop.
                    LogTransaction(properties, recipients, envelopeSummary.EnvelopeId, emailSubject, emailBody, embedded, documentIdCounter - 1);
                }

                // Add Messages to Design
                properties.Wizard.AddMessage(new Message()
                {
                    Description = string.Format("DocuSign response: EnvelopeId: {0}, status: {1}", envelopeSummary.EnvelopeId, envelopeSummary.Status),
                    Severity = MessageLevel.Information
                });
                
                result.Result = ActionResultType.OK; // Success!
            }
            catch (System.Exception exception)
            {
                // The message is JSON-serialized, so it appears in quotes with escaped characters.
                properties.AddMessage("Send to DocuSign Action Error: " + JsonConvert.SerializeObject(exception.Message));
                result.Result = ActionResultType.ErrorStop;
            }

            return result;
        }

        /// <summary>
        /// Tells the host that this action runs through Run.
        /// </summary>
        public override bool SupportsRun()
        {
            return true;
        }

        /// <summary>
        /// No UI of its own is offered.
        /// </summary>
        public override bool SupportsUI()
        {
            return false;
        }

        /// <summary>
        /// Applies to every recipient kind; whitespace-only name or email counts as missing.
        /// </summary>
        private void CheckRecipientData(Dictionary<string, string> recipientData, string recipientType)
        {
            // Name is mandatory for all
            if (!recipientData.ContainsKey("name") || string.IsNullOrWhiteSpace(recipientData["name"]))
            {
                throw new System.ApplicationException(recipientType + " requires name parameter and value, check Action properties in Design.");
            }

            // Email is mandatory for all
            if (!recipientData.ContainsKey("email") || string.IsNullOrWhiteSpace(recipientData["email"]))
            {
                throw new System.ApplicationException(recipientType + " requires email parameter and value, check Action properties in Design.");
            }
        }

        /// <summary>
        /// Turns lines of "key = value" into a dictionary with lowercased, trimmed keys and trimmed
        /// values. Splitting on the first "=" lets values contain "=": "validationpattern = a=b"
        /// gives the value "a=b". An empty line, for example from a trailing newline, throws, and a
        /// repeated key throws from Dictionary.Add.
        /// </summary>
        public Dictionary<string, string> ExtractKeyValue(string[] split, string type)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            for (int paramCount = 0; paramCount < split.Length; paramCount++)
            {
                // Blank entries are rejected, so an input ending in a line break fails here.
                if (string.IsNullOrEmpty(split[paramCount]))
                {
                    throw new System.ApplicationException("No parameters provided. Check action properties in Design.");
                }

                // Every line must contain "=".
                if (!split[paramCount].Contains("="))
                {
                    throw new System.ApplicationException("Parameter malformed for " + type + " [parameter = value] . Check action properties in Design.");
                }

                // Key and value are trimmed separately: "  Name  =  A " gives "Name" and "A".
                string paramKey = split[paramCount].Substring(0, split[paramCount].IndexOf('=')).Trim();
                string paramValue = split[paramCount].Substring(split[paramCount].IndexOf('=') + 1).Trim();

                // "key =" or "= value" is rejected, so every stored key and value is non-empty.
                if (string.IsNullOrEmpty(paramKey) || string.IsNullOrEmpty(paramValue))
                {
                    throw new System.ApplicationException("Parameter malformed for " + type + " [parameter = value] . Check action properties in Design.");
                }

                // Only the key is lowercased; values keep their case.
                parameters.Add(paramKey.ToLowerInvariant(), paramValue);
            }
            return parameters;
        }

        /// <summary>
        /// Splits a tab value on the separator and enforces only an upper bound on part count. The
        /// tab name only selects the error text, and callers check the lower bound and meaning of
        /// each part.
        /// </summary>
        public string[] ProcessTabParameters(string value, string tabName, string splitString, int parameters)
        {
            // Each part is trimmed, so spaces around "::" are not kept. The result always has at
            // least one element.
            string[] parameterSplitted = value.Split(new string[] { splitString }, StringSplitOptions.None).Select(part => part.Trim()).ToArray();
            // "a :: b :: c :: d" gives four parts, which fails against a limit of 3.
            if (parameterSplitted.Length > parameters)
            {
                // To return a more specific error message
                if (tabName == "signature")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: signature = location :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "datesigned")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: datesigned = location :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "initial")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: initial = location :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "company")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: company = location :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "title")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: title = location :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "approve")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: approve = location :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "decline")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: decline location :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "firstname")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: firstname = location :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "lastname")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: lastname = location :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "fullname")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: fullname = location :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "attachment")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: attachment = location :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "note")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: note{number} = location :: value :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "RadioButton")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: radiobutton{number} = localtion :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "checkbox")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: checkbox{number} = location :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "Drop Down List")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: dropdownlist{number}= location :: values :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "text")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: text{number} = location :: value :: name :: optional parameters. Please check Action attributes in Design.");
                }
                else if (tabName == "payment")
                {
                    throw new System.ApplicationException("Wrong number of parameters for " + tabName + ". Syntax: payment = location :: parameters. Please check Action attributes in Design.");
                }
            }
            // A value without the separator comes back as a one-element array.
            return parameterSplitted;
        }

        /// <summary>
        /// Splits a location into ";" groups and checks that the first group has exactly three
        /// comma values. Example "1,100,200;2,50,60" returns two groups, and "1,100" throws.
        /// </summary>
        public string[] ProcessCoordinates(string value)
        {
            string[] parameterSplitted = value.Split(';');
            // Validate parameters
            string[] coordinates = parameterSplitted[0].Split(',');
            // Later groups are returned without this check.
            if (coordinates.Length != 3)
            {
                throw new System.ApplicationException("Coordinates should have only three parameters: page,x,y");
            }
            // Callers receive all groups and split each one on "," again.
            return parameterSplitted;
        }

        /// <summary>
        /// Optionally strips all whitespace, then splits on one character.
        /// </summary>
        public string[] ProcessValues(string value, char splitChar, bool removeWhiteSpace)
        {
            string parameters = string.Empty;
            if (removeWhiteSpace)
            {
                // Removes spaces, tabs and line breaks everywhere, so anchors with inner spaces
                // are changed too: "\a b\" becomes "\ab\".
                parameters = Regex.Replace(value, @"\s", "");
            }
            else
            {
                parameters = value;
            }
            // String from the properties file is kept as given in editor.
            string[] parameterSplitted = parameters.Split(splitChar);
            return parameterSplitted;
        }

        /// <summary>
        /// Splits "key=value" pairs on a separator while letting "!" escape a literal separator.
        /// Example with ",": "tablabel=a!,b,required=true" gives "tablabel=a,b" and
        /// "required=true". The result then goes through ExtractKeyValue, so every pair needs an
        /// "=".
        /// </summary>
        public Dictionary<string, string> ProcessProperties(string value, char splitChar)
        {
            string[] parameterSplitted = null;

            // Escaped separators are hidden as "{placeholder}" before splitting, so text that
            // already contains "{placeholder}" also becomes the separator character.
            parameterSplitted = Regex.Replace(value, Regex.Escape("!" + splitChar.ToString()), "{placeholder}").Split(splitChar);
            for (int parameterCount = 0; parameterCount < parameterSplitted.Length; parameterCount++)
            {
                // Restores each hidden separator inside its own piece, after the split.
                parameterSplitted[parameterCount] = Regex.Replace(parameterSplitted[parameterCount], "{placeholder}", splitChar.ToString());
            }

            // Keys come back lowercased and values trimmed, and a repeated key throws.
            return ExtractKeyValue(parameterSplitted, "Optional Parameters");
        }

        /// <summary>
        /// Builds the client configuration used by both the login and the envelope calls. The base
        /// URL is trimmed of trailing slashes and "/restapi" is appended, so "X/" and "X" both
        /// become "X/restapi".
        /// </summary>
        public Configuration GetConfiguration(string username, string password, string integratorKey, string baseUrl)
        {
            ApiClient apiClient = new ApiClient(baseUrl.TrimEnd('/') + "/restapi");
            Configuration configuration = new Configuration(apiClient);
            // The legacy DocuSign authentication header is a JSON object with username, password
            // and integrator key. It is sent on every call made with this configuration.
            // Each value is written as a JSON string, so quotes, backslashes and characters such
            // as & or < reach the service as typed.
            string authHeader = "{\"Username\":" + JsonConvert.ToString(username) + ", \"Password\":" + JsonConvert.ToString(password) + ", \"IntegratorKey\":" + JsonConvert.ToString(integratorKey) + "}";
            // Added as a default header, so every request made through this configuration carries
            // the credentials.
            configuration.AddDefaultHeader("X-DocuSign-Authentication", authHeader);
            return configuration;
        }

        /// <summary>
        /// Logs in with the legacy header, picks the account flagged default, else the first one,
        /// and returns its ID. Any failure inside is wrapped as "DocuSign login failed: ..." and
        /// surfaces through Run's catch.
        /// </summary>
        public string LogIntoApi(string username, string password, string integratorKey, string docuSignUrl, bool log)
        {
            // This is for Log Into DocuSign REST API and gather Account ID            
            string accountId = null;
            string loginLog = string.Empty;
            try
            {
                // We will first make a call to the Login() API method to retrieve your userId and baseUrl
                AuthenticationApi authApi = new AuthenticationApi(GetConfiguration(username, password, integratorKey, docuSignUrl));
                // The login call sends the credentials header built by GetConfiguration.
                LoginInformation loginInfo = authApi.Login();

                if (log)
                {
                    // List the accounts the user has access to
                    loginLog = "Number of accounts: " + loginInfo.LoginAccounts.Count + System.Environment.NewLine;
                    foreach (var account in loginInfo.LoginAccounts)
                    {
                        loginLog = loginLog + "AccountId: " + account.AccountId + ". Base URL: " + account.BaseUrl + ". Is Default: " + account.IsDefault + System.Environment.NewLine;
                    }
                }
                // Find default account for this user
                foreach (var loginAccount in loginInfo.LoginAccounts)
                {
                    // Matches only the exact lowercase string "true".
                    if (loginAccount.IsDefault == "true")
                    {
                        accountId = loginAccount.AccountId;
                        break;
                    }
                }

                // Test if we don't have default account, no problem is the first one in the list
                if (accountId == null)
                {
                    // With no default, the first account is used; an empty account list throws
                    // here and is wrapped by the catch below.
                    accountId = loginInfo.LoginAccounts[0].AccountId;
                }

            }
            catch (System.Exception e)
            {
                // Only the inner message is kept, not the original exception.
                throw new System.ApplicationException("DocuSign login failed: " + e.Message);
            }
            // Check if final attempt to get the account ID failed
            if (accountId == null)
            {
                // Reached when the chosen account had no ID; the message includes the account list
                // when logging was on.
                throw new System.ApplicationException("DocuSign login failed, check connector settings in Manage. " + loginLog);
            }
            return accountId;

        }

        /// <summary>
        /// Writes one row per recipient dictionary, of any kind, through a stored procedure, all
        /// sharing the envelope ID and subject. The parameter named signers therefore holds every
        /// recipient.
        /// </summary>
        private void LogTransaction(ActionProperties properties, List<Dictionary<string, string>> signers, string envelopeId, string emailSubject, string emailBody, bool embedded, int documentCounter)
        {
            // Obtain Infiniti DB Connection string
            SqlConnection sqlConnection = null;
            try
            {
                // SqlConnection does not accept the OLE DB "Provider" keyword, so that fragment is
                // stripped from the shared connection string.
                sqlConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString.Replace("Provider=SQLOLEDB.1;", ""));
                sqlConnection.Open();
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlConnection;

                // One command object is reused for each row, which is why its parameters are
                // cleared after each execution.
                for (int signerCounter = 0; signerCounter < signers.Count; signerCounter++)
                {
                    // Configure SQL Parameters
                    sqlCommand.CommandText = "spDocuSign_Log";
                    sqlCommand.CommandType = CommandType.StoredProcedure;

                    // Parameters
                    sqlCommand.Parameters.AddWithValue("@DocuSignLogId", Guid.NewGuid());
                    sqlCommand.Parameters.AddWithValue("@RunId", properties.Wizard.Variables.RunId);
                    sqlCommand.Parameters.AddWithValue("@UserGuid", properties.UserGuid);
                    sqlCommand.Parameters.AddWithValue("@BusinessUnit", properties.BusinessUnitGuid);
                    // Name and email always exist, since CheckRecipientData enforced them for
                    // every recipient.
                    sqlCommand.Parameters.AddWithValue("@RecipientName", signers[signerCounter]["name"]);
                    sqlCommand.Parameters.AddWithValue("@RecipientEMail", signers[signerCounter]["email"]);
                    sqlCommand.Parameters.AddWithValue("@EnvelopeId", envelopeId);
                    sqlCommand.Parameters.AddWithValue("@EMailSubject", emailSubject);
                    sqlCommand.Parameters.AddWithValue("@EMailBody", emailBody);
                    sqlCommand.Parameters.AddWithValue("@Embedded", embedded);
                    // Time is taken per row, so rows from one run can differ slightly.
                    sqlCommand.Parameters.AddWithValue("@DateTimeUTC", DateTime.UtcNow);
                    sqlCommand.Parameters.AddWithValue("@NumberDocuments", documentCounter);

                    // Parameters are cleared right after this call; without that, the next row
                    // would add duplicate parameter names.
                    sqlCommand.ExecuteNonQuery();

                    // Clear SQL parameters
                    sqlCommand.Parameters.Clear();
                }

                // Close DB connection
                sqlConnection.Close();
            }
            catch (System.Exception exception)
            {
                // The full exception text, stack included, is wrapped, and Run's catch then
                // reports it.
                throw new System.ApplicationException("Not possible to record Log in Infiniti DB: " + exception.ToString());
            }
            finally
            {
                // Also releases the connection when a call above throws.
                sqlConnection?.Dispose();
            }
        }

        /// <summary>
        /// Builds one radio from "location" or "location(key=value+key=value)". The default value,
        /// such as "r0", is both the radio's value and its tab ID; a "value" property changes only
        /// the value.
        /// </summary>
        private Radio CreateRadio(string definition, string defaultValue)
        {
            Radio radioTab = new Radio();
            radioTab.Value = defaultValue;
            radioTab.TabId = defaultValue;

            int startOptionalIndex = definition.IndexOf("(");
            // "(" must follow at least one character and ")" must come after it; otherwise the
            // whole text is treated as a location.
            if (startOptionalIndex > 0 && definition.IndexOf(")") > startOptionalIndex)
            {
                SetRadioLocation(radioTab, definition.Substring(0, startOptionalIndex).Trim());

                // Assumes ")" is the last character: for "1,10,20(selected=true)" the text between
                // the parentheses is "selected=true", with properties split on "+".
                Dictionary<string, string> radioProperties = ProcessProperties(definition.Substring(startOptionalIndex + 1, definition.Length - startOptionalIndex - 2), '+');
                bool radioPropertyOption = false;

                if (radioProperties.ContainsKey("locked"))
                {
                    if (!Boolean.TryParse(radioProperties["locked"], out radioPropertyOption))
                    {
                        throw new System.ApplicationException("Error processing locked optional parameter");
                    }
                    // Flags are written back as "True" or "False".
                    radioTab.Locked = radioPropertyOption.ToString();
                }

                if (radioProperties.ContainsKey("selected"))
                {
                    if (!Boolean.TryParse(radioProperties["selected"], out radioPropertyOption))
                    {
                        throw new System.ApplicationException("Error processing selected optional parameter");
                    }
                    radioTab.Selected = radioPropertyOption.ToString();

                }

                if (radioProperties.ContainsKey("required"))
                {
                    if (!Boolean.TryParse(radioProperties["required"], out radioPropertyOption))
                    {
                        throw new System.ApplicationException("Error processing required optional parameter");
                    }
                    radioTab.Required = radioPropertyOption.ToString();
                }

                if (radioProperties.ContainsKey("value"))
                {
                    // The tab ID keeps the default even when the value is replaced.
                    radioTab.Value = radioProperties["value"];
                }
            }
            else
            {
                // Without properties the whole definition is the location.
                SetRadioLocation(radioTab, definition);
            }

            return radioTab;
        }

        /// <summary>
        /// Sets either an anchor or page and coordinates on a radio: a backslash or slash marks an
        /// anchor; otherwise three comma values are expected, and fewer throw
        /// IndexOutOfRangeException.
        /// </summary>
        private void SetRadioLocation(Radio radioToSet, string locationInfo)
        {
            if(locationInfo.Contains(@"\") || locationInfo.Contains("/"))
            {
                radioToSet.AnchorString = locationInfo.Trim();
                return;
            }

            // "1,10,20" gives page "1", x "10", y "20"; values are not checked as numbers.
            string[] radioLocation = locationInfo.Split(',');
            radioToSet.PageNumber = radioLocation[0];
            radioToSet.XPosition = radioLocation[1];
            radioToSet.YPosition = radioLocation[2];
        }
    }
}
