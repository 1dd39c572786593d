/*
 * Tests DocuSignAction's parsing of recipient parameters. The first test calls ProcessProperties
 * and ProcessTabParameters directly. The second runs the whole action against a local
 * DocuSignServer and inspects the envelope definition it recorded under the returned Envelope Id.
 * The server is stopped in finally, so a failed assertion does not leave it running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocuSign.eSign.Model;
using DocuSignService;
using Intelledox.Action;
using Xunit;

namespace DocuSignConnector.Tests
{
    public class ParsingTests
    {
        [Fact]
        public void PropertiesKeepEscapedSeparatorsAndTabPartsAreTrimmed()
        {
            var action = new DocuSignAction();
            // "!" escapes the separator, so "a!,b" stays one value, "a,b", instead of splitting at
            // the comma.
            Assert.Equal("a,b", action.ProcessProperties("tablabel=a!,b,required=true", ',')["tablabel"]);
            // With '+' as separator, "Yes!+please" keeps its plus as "Yes+please", and
            // "selected=true" becomes a second entry.
            var options = action.ProcessProperties("name=Yes!+please+selected=true", '+');
            Assert.Equal("Yes+please", options["name"]);
            Assert.Equal("true", options["selected"]);
            // The text is split on "::" and each part trimmed, giving the anchor "\s1\" and the
            // name "Sign here".
            Assert.Equal(new[] { @"\s1\", "Sign here" }, action.ProcessTabParameters(@"\s1\ :: Sign here", "signature", "::", 3));
        }

        [Fact]
        public void RunBuildsRecipientsAndTabsFromTheGivenParameters()
        {
            string url;
            DocuSignServer server = Host.StartDocuSign(out url);
            try
            {
                Guid businessUnit = Guid.NewGuid();
                Host.SetSettings(businessUnit, Host.Settings(url));
                // The signer lines cover a dropdown at page 1, 10,10, anchored signature and date
                // tabs, a text tab with position, value and name, and a checkbox. The bulk
                // checkbox lists two positions joined by "|".
                var properties = Host.Properties(businessUnit, new Dictionary<string, string>
                {
                    { "Email Subject", "s" }, { "Email Body", "b" }, { "Embedded Signing Return URL", "https://forms.example.com/done" },
                    { "Signer (parameter = value)", "name = Ann Smith\nemail = ann@example.com\n" +
                        "dropdownlist1 = 1,10,10 :: Yes(name=Yes please+selected=true),No\n" +
                        @"signature = \s1\ :: Sign here" + "\n" + @"datesigned = \d1\ :: Date" + "\n" +
                        "text1 = 1,100,200 :: hello :: Name\ncheckbox1 = 1,50,50 :: agree\ncheckboxbulk = 1,10,20|2,10,20" },
                    { "In Person Signer (parameter = value)", "name = Bob Jones\nemail = bob@example.com\nembedded = true" },
                    { "Intermediary (parameter = value)", "name = Cy Brown\nemail = cy@example.com" }
                }, "a.pdf");
                ActionResult result = Host.Run(properties);

                // The run's messages become the failure text, so any error from the action shows
                // in the test output.
                Assert.True(result.Result == ActionResultType.OK, string.Join(" ", properties.Messages));
                Recipients recipients = server.Envelopes[Host.Output(result, "Envelope Id")].Definition.Recipients;
                Tabs tabs = Assert.Single(recipients.Signers).Tabs;
                ListItem yes = Assert.Single(tabs.ListTabs).ListItems[0];
                // "Yes(name=Yes please+selected=true)" yields value "Yes", text "Yes please" from
                // the name option, and selected "True".
                Assert.Equal(new[] { "Yes", "Yes please", "True" }, new[] { yes.Value, yes.Text, yes.Selected });
                Assert.Equal(@"\s1\", tabs.SignHereTabs[0].AnchorString);
                Assert.Equal("Sign here", tabs.SignHereTabs[0].Name);
                Assert.Equal(@"\d1\", tabs.DateSignedTabs[0].AnchorString);
                // From "1,100,200", the third number becomes the Y position.
                Assert.Equal(new[] { "200", "hello", "Name" }, new[] { tabs.TextTabs[0].YPosition, tabs.TextTabs[0].Value, tabs.TextTabs[0].Name });
                // Three checkboxes are expected: checkbox1 on page 1, then the two bulk positions
                // on pages 1 and 2.
                Assert.Equal(new[] { "1", "1", "2" }, tabs.CheckboxTabs.Select(c => c.PageNumber));
                Assert.Equal("checkbox1", tabs.CheckboxTabs[0].TabLabel);
                Assert.Equal(new[] { "Bob Jones", "bob@example.com" }, new[] { recipients.InPersonSigners[0].Name, recipients.InPersonSigners[0].Email });
                Assert.Equal(new[] { "Cy Brown", "cy@example.com" }, new[] { recipients.Intermediaries[0].Name, recipients.Intermediaries[0].Email });
                // The inputs set a return URL and embedded = true for the in-person signer. The
                // output URL is expected to contain a signing path.
                Assert.Contains("/signing/", Host.Output(result, "Embedded Signer URL"));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
