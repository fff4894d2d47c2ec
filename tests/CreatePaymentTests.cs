/*
 * Tests run the action connector's WriteHtml against two local listeners made in the static
 * constructor: a SQL Server endpoint that records inserted rows, and a gateway that issues tokens.
 * NewPayment builds one valid payment, and each test changes a single thing before calling
 * WriteHtml. On success the output is a redirect script carrying the gateway's latest token, and
 * the row holding that token records the request. On failure the output is empty, there is exactly
 * one message, and the log entry ends with the RequestPaymentId. The row found by that id holds
 * the bare error text. The tests share both listeners and the event log.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Intelledox.Controller;
using Intelledox.Extension.Action;
using Intelledox.Model;
using QuickWebConnector.Example;
using QuickWebConnector.Stubs;
using Xunit;

namespace QuickWebConnector.Tests {
    public class CreatePaymentTests {
        /// <summary>
        /// Static, so every test in the class uses the same listeners and their recorded rows.
        /// </summary>
        static readonly SqlServerStandIn Sql;
        static readonly GatewayStandIn Gateway;

        // Over 4000 characters, so SqlClient sends it as a PLP value.
        static readonly string Json = "{\"invoice\":\"" + new string('7', 4500) + "\"}";

        /// <summary>
        /// Created afresh for each test through xUnit's per-test instances.
        /// </summary>
        readonly ActionConnector _action = Program.CreateExtension<ActionConnector>();

        /// <summary>
        /// An explicit static constructor, so both stand-ins are listening before the first test
        /// instance is made, not only once a test reads them. The SQL Server stand-in's port is
        /// the one in App.config's connection string.
        /// </summary>
        static CreatePaymentTests() {
            Sql = new SqlServerStandIn(14331);
            // The listener accepts only this username and password. The password holds '+', '&'
            // and '%', so token requests succeed only when these characters reach the gateway
            // intact.
            Gateway = new GatewayStandIn(18081, "merchant", "pa+ss&wo%rd");
        }

        /// <summary>
        /// Good input: the environment values in the business unit's connector settings, the
        /// payment values as action inputs, and one .txt document.
        /// </summary>
        ActionProperties NewPayment() {
            var properties = new ActionProperties { Context = Program.NewContext(3, _action.ExtensionIdentity.Id, false) };
            // Settings are stored per business unit under the same display names as the action
            // inputs, which lets ActionValuesWinOverConnectorSettingsAndEmptyOnesFallBack override
            // them one by one.
            var settings = new Dictionary<string, string> {
                ["Secure Token Request Url"] = "http://127.0.0.1:18081/token", ["Hand-off Url"] = "http://127.0.0.1:18081/handoff/",
                ["Username"] = "merchant", ["Password"] = "pa+ss&wo%rd", ["Supplier Business Code"] = "SUP1", ["Community Code"] = "COMM1",
                ["Return Url"] = "https://forms.test/return", ["Server Return Url"] = "https://forms.test/server/",
                ["Error Email To Address"] = "errors@forms.test", ["Whitelist Ip Address"] = "127.0.0.1"
            };
            foreach (var setting in settings) {
                Program.SetSetting(properties.Context.BusinessUnitGuid, setting.Key, setting.Value);
            }
            SetInput(properties, "Principal Amount", "12.50");
            // Spaces and '&' in this value exercise the query encoding, giving "INV-7%20%26%208"
            // in the recorded request.
            SetInput(properties, "Payment Reference", "INV-7 & 8");
            SetInput(properties, "Customer Reference Number", "C-100");
            SetInput(properties, "Portal [True/False]", "True");
            SetInput(properties, "Portal Save [True/False]", "False");
            // Exactly one .txt document; its text becomes the row's JSON column.
            properties.Documents.Add(Text(".txt", Json));
            return properties;
        }

        void SetInput(ActionProperties properties, string name, string value) {
            // Single throws unless exactly one available input has this name; the value is tied to
            // the input through its Id as ElementTypeId.
            properties.ActionInputs.Add(new RoutingOption { ElementTypeId = _action.GetAvailableInputs().Single(i => i.Name == name).Id, OutputValue = value });
        }

        static Document Text(string extension, string text) {
            return new Document { Extension = extension, Content = Encoding.UTF8.GetBytes(text) };
        }

        string WriteHtml(ActionProperties properties) {
            var html = new StringWriter();
            _action.WriteHtml(properties, html);
            return html.ToString();
        }

        static Dictionary<string, object> TokenRow() {
            // Rows is locked while searching. Single requires exactly one row carrying the
            // gateway's most recent token, which ties the row to the latest successful WriteHtml.
            lock (Sql.Rows) {
                return Sql.Rows.Single(r => Gateway.LastToken.Equals(r["QuickWebSingleUseToken"]));
            }
        }

        [Fact]
        public void GetAvailableInputsListsTheActionInputs() {
            var inputs = _action.GetAvailableInputs();
            // Assert.Equal on sequences compares order as well as names, so reordering the inputs
            // fails this test.
            Assert.Equal(new[] { "Currency Code", "Principal Amount", "Payment Reference", "Customer Reference Number", "Cancel Url",
                "Account Type", "Register Payment Account [True/False]", "Custom Field [1 per line]", "Secure Token Request Url",
                "Hand-off Url", "Username", "Password", "Supplier Business Code", "Community Code", "Error Email To Address",
                "Return Url", "Server Return Url", "Proxy Host", "Proxy Port", "Portal [True/False]", "Portal Save [True/False]",
                "Cancel Redirect Page", "Whitelist Ip Address", "AutoSave [True/False]" }, inputs.Select(i => i.Name));
            // All 24 inputs must have distinct ids.
            Assert.Equal(24, inputs.Select(i => i.Id).Distinct().Count());
            // Index 1 is "Principal Amount", whose id is pinned to this fixed value.
            Assert.Equal(new Guid("2DE85B3F-D6B4-48C8-BEE4-F7462BFD7C6C"), inputs[1].Id);
        }

        [Fact]
        public void GoodInputRecordsThePaymentAndRedirectsToTheGateway() {
            var properties = NewPayment();
            string html = WriteHtml(properties);

            var row = TokenRow();
            var requestId = (Guid)row["RequestPaymentId"];
            Assert.Equal("<style type=\"text/css\">body{display:none;}</style><script>window.location="
                + "'http://127.0.0.1:18081/handoff?communityCode=COMM1\\u0026token=" + Gateway.LastToken + "'</script>", html);
            Assert.Equal("C-100", row["CustomerReferenceNumber"]);
            // The amount is stored as the decimal's string in the current culture, not as the raw
            // "12.50" input.
            Assert.Equal(12.50m.ToString(), row["PrincipalAmount"]);
            Assert.Equal("INV-7 & 8", row["PaymentReference"]);
            Assert.Equal(true, row["Portal"]);
            Assert.Equal(false, row["PortalSave"]);
            Assert.Equal(Json, row["JSON"]);
            Assert.Null(row["Error"]);
            Assert.Equal(properties.Context.Wizard.Variables.RunId, row["RunID"]);
            // Parameters follow a fixed order and are percent-encoded. cancelUrl is the server
            // return URL plus "?cancel=" and the request id, and errorEmailToAddress comes last.
            Assert.Equal("returnUrl=https%3A%2F%2Fforms.test%2Freturn&supplierBusinessCode=SUP1&serverReturnUrl=https%3A%2F%2Fforms.test%2Fserver%2F"
                + "&customRequestPaymentId=" + requestId + "&principalAmount=12.50&paymentReference=INV-7%20%26%208&customerReferenceNumber=C-100"
                + "&cancelUrl=https%3A%2F%2Fforms.test%2Fserver%2F%3Fcancel%3D" + requestId + "&errorEmailToAddress=errors%40forms.test", row["Request"]);
            // After the call, SSL 3 must not be among the enabled protocols.
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
            // The row's answer file must exist under the tenant key and still be in progress.
            var answerFile = AnswerFileController.GetAnswerFile((Guid)row["AnswerFileGuid"],
                BusinessUnitController.GetBusinessUnit(properties.Context.BusinessUnitGuid).TenantKey);
            Assert.True(answerFile.InProgress);
            Assert.Empty(properties.Messages);
        }

        [Fact]
        public void ActionValuesWinOverConnectorSettingsAndEmptyOnesFallBack() {
            var properties = NewPayment();
            // Setting and action value differ for Username; the gateway accepts only "merchant",
            // so a token proves the action value won.
            Program.SetSetting(properties.Context.BusinessUnitGuid, "Username", "someone-else");
            SetInput(properties, "Username", "merchant");
            // An empty action Password falls back to the setting; a token could not be issued
            // otherwise.
            SetInput(properties, "Password", "");
            SetInput(properties, "Community Code", "ACTION-COMM");
            string html = WriteHtml(properties);

            Assert.Contains("?communityCode=ACTION-COMM\\u0026token=" + Gateway.LastToken + "'", html);
            // Supplier Business Code has no action value, so the setting's SUP1 reaches the
            // request.
            Assert.Contains("&supplierBusinessCode=SUP1&", (string)TokenRow()["Request"]);
        }

        [Fact]
        public void ADatabaseOutageIsStillShownAndLogged() {
            var properties = NewPayment();
            // Unreachable is reset in finally, before the assertions, so a failed assertion cannot
            // leave later tests without a database.
            Sql.Unreachable = true;
            try {
                Assert.Equal("", WriteHtml(properties));
            }
            finally {
                Sql.Unreachable = false;
                // The pool still holds the connections that the outage dropped.
                SqlConnection.ClearAllPools();
            }
            // Even with the database down, the failure yields one prefixed message, and the log
            // entry repeats that message before " - RequestPaymentId ".
            Assert.StartsWith("QuickWeb Create Payment UI Error: ", properties.Messages.Single());
            Assert.StartsWith("Error: " + properties.Messages[0] + " - RequestPaymentId ", EventLogController.Entries.Last());
        }

        [Fact]
        public void EachFailureIsRecordedAgainstTheRequestShownAndLogged() {
            // Each case pairs one change to a valid payment with the exact error text it should
            // produce.
            var cases = new List<Tuple<Action<ActionProperties>, string>> {
                Tuple.Create<Action<ActionProperties>, string>(p => {
                    Program.SetSetting(p.Context.BusinessUnitGuid, "Supplier Business Code", "");
                    Program.SetSetting(p.Context.BusinessUnitGuid, "Whitelist Ip Address", "");
                }, "No QuickWeb Supplier Business Code provided, check Connector Settings in Manage or Action Settings in Design."),
                Tuple.Create<Action<ActionProperties>, string>(p => Program.SetSetting(p.Context.BusinessUnitGuid, "Password", "wrong"),
                    "Token error: 'Invalid username or password'"),
                Tuple.Create<Action<ActionProperties>, string>(p => p.Documents[0] = Text(".json", "{}"),
                    "Connector supports \".txt\" document format only."),
                Tuple.Create<Action<ActionProperties>, string>(p => p.Documents.Add(Text(".TXT", "{}")),
                    "Connector must receive exactly one .txt document. Documents found: 2"),
                Tuple.Create<Action<ActionProperties>, string>(p => SetInput(p, "Principal Amount", "twelve"),
                    "Invalid Principal Amount: 'twelve'"),
                Tuple.Create<Action<ActionProperties>, string>(p => SetInput(p, "Portal [True/False]", "yes"),
                    "Invalid Portal 'yes'"),
                Tuple.Create<Action<ActionProperties>, string>(p => p.Context.Wizard.UserGuid = new Guid("99999999-9999-9999-9999-999999999999"),
                    "Guest user not supported."),
                Tuple.Create<Action<ActionProperties>, string>(p => p.Context.Wizard.WizardModel.Workflow.HasWorkflow = true,
                    "QuickWeb Connector does not support Workflow.")
            };
            foreach (var failure in cases) {
                // Each case starts from a fresh valid payment, so only its own change applies.
                var properties = NewPayment();
                failure.Item1(properties);
                Assert.Equal("", WriteHtml(properties));

                string logEntry = EventLogController.Entries.Last();
                Assert.StartsWith("Error: QuickWeb Create Payment UI Error: " + failure.Item2 + " - RequestPaymentId ", logEntry);
                Assert.Equal(new[] { "QuickWeb Create Payment UI Error: " + failure.Item2 }, properties.Messages);
                // A Guid in default format is 36 characters, so the log entry's last 36 characters
                // are the RequestPaymentId used to find the row.
                var row = Sql.FindRow(new Guid(logEntry.Substring(logEntry.Length - 36)));
                // The row stores the error without the "QuickWeb Create Payment UI Error: " prefix
                // that the message and log carry.
                Assert.Equal(failure.Item2, row["Error"]);
            }
        }
    }
}
