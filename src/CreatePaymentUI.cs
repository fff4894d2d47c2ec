/*
 * Runs a payment-gateway action from a form's UI. It first saves an in-progress answer file. It
 * then reads the action inputs, falling back to the business unit's connector settings, and checks
 * every required value. With the single-use token it gets from Utility, it stores a payment row
 * through a stored procedure and writes a script that sends the browser to the returned payment
 * URL. Any exception on that path is recorded against the same request id through a second stored
 * procedure, shown to the user and logged. CreatePaymentUIGuid is public so AutoSaveStateExtension
 * can detect forms that use this action.
 */
using Intelledox.Extension.Action;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Microsoft.Security.Application;
using QuickWebConnector.App_Code;
using System.Configuration;
using System.Data;

namespace QuickWebConnector {
    class CreatePaymentUI : ActionConnector {
        /// <summary>
        /// Each guid identifies one designer input. GetAvailableInputs offers it, and WriteHtml
        /// matches it against each action input's ElementTypeId.
        /// </summary>
        readonly Guid _attribute_CurrencyCode = new Guid("912310EA-0070-4B95-A709-694E46CBDF3C");
        readonly Guid _attribute_PrincipalAmount = new Guid("2DE85B3F-D6B4-48C8-BEE4-F7462BFD7C6C");
        readonly Guid _attribute_PaymentReference = new Guid("73350BB6-5CE7-45E0-8D3E-E506E8B2E6FF");
        readonly Guid _attribute_CustomerReferenceNumber = new Guid("95AC01AE-301E-4268-B2AF-FDDB0413E9DC");
        readonly Guid _attribute_CancelUrl = new Guid("7226267D-2F00-463E-8E78-D2EF0072C712");
        readonly Guid _attribute_AccountType = new Guid("CF000DAD-0839-4CAB-8479-52660D23D5C9");
        readonly Guid _attribute_RegisterPaymentAccount = new Guid("A736F7A7-297D-4D2F-8823-E0FB2A545735");
        readonly Guid _attribute_CustomField = new Guid("77786538-1127-4B73-B263-542F33BE19E4");
        readonly Guid _attribute_CancelRedirectPage = new Guid("E3663777-1820-4451-9B76-3A908586DB96");
        readonly Guid _attribute_AutoSave = new Guid("AF5F3530-C27E-43CC-A160-2B57A49B86D0");

        /// <summary>
        /// These inputs carry connection and routing settings. In WriteHtml, for all of them except
        /// Portal and PortalSave, an empty value falls back to the connector settings for the
        /// business unit.
        /// </summary>
        readonly Guid _attribute_SecureTokenRequestUrl = new Guid("B4E9E122-5DD1-4C53-98BC-862A909B5996");
        readonly Guid _attribute_HandoffUrl = new Guid("965796EF-0CD2-4C24-BC23-88F30FCDECA2");
        readonly Guid _attribute_Username = new Guid("5B509C20-AA0D-4EC0-B80F-7C7C3971C1E2");
        readonly Guid _attribute_Password = new Guid("4D7EFDBE-477E-4776-B187-B9CFD152DC21");
        readonly Guid _attribute_SupplierBusinessCode = new Guid("29890E66-75C0-4069-90F4-A12EE1AF1509");
        readonly Guid _attribute_CommunityCode = new Guid("649B7F13-F19E-42E8-8251-DEDE6B71309D");
        readonly Guid _attribute_ErrorEmailToAddress = new Guid("D2267823-45F8-4FAD-8EEF-B81F855CD86F");
        readonly Guid _attribute_ReturnUrl = new Guid("10269F32-418D-4D88-AD82-03E21A244D9A");
        readonly Guid _attribute_ServerReturnUrl = new Guid("9BFF04E6-C6DC-4714-AD67-CB2B36BFECA4");
        readonly Guid _attribute_ProxyHost = new Guid("E70787A7-FC69-4269-9057-C1C199DE84D8");
        readonly Guid _attribute_ProxyPort = new Guid("DA0760E8-408D-488A-92D6-B9216536E368");
        readonly Guid _attribute_WhitelistIpAddress = new Guid("85E092F0-3926-4B90-81F1-0F3B713A6BD8");
        readonly Guid _attribute_Portal = new Guid("830CEED8-BDDE-4B67-8F7B-7F6312188BDD");
        readonly Guid _attribute_PortalSave = new Guid("A0103516-0E42-4FFF-8F54-43D9F60E7169");

        public static readonly Guid CreatePaymentUIGuid = new Guid("DD1BA48E-3451-4D59-B23E-209C87747AF7");
        public override ExtensionIdentity ExtensionIdentity { get; protected set; } =
            new ExtensionIdentity
            {
                Id = CreatePaymentUIGuid,
                Name = "QuickWeb Create Payment UI"
            };

        /// <summary>
        /// Registers the connector's settings so that WriteHtml can read them later with
        /// GetConnectorSettings.
        /// </summary>
        public CreatePaymentUI() {
            QuickWebConnectorSettings.RegisterConnectorSettings();
        }

        /// <summary>
        /// WriteHtml parses the inputs marked [True/False] differently. Portal and PortalSave must
        /// parse as booleans or the action fails, while Register Payment Account is stored as
        /// given.
        /// </summary>
        public override List<AvailableInput> GetAvailableInputs() {
            return new List<AvailableInput>
            {
                new AvailableInput
                {
                    Id = _attribute_CurrencyCode,
                    Name = "Currency Code"
                },
                new AvailableInput
                {
                    Id = _attribute_PrincipalAmount,
                    Name = "Principal Amount"
                },
                new AvailableInput
                {
                    Id = _attribute_PaymentReference,
                    Name = "Payment Reference"
                },
                new AvailableInput
                {
                    Id = _attribute_CustomerReferenceNumber,
                    Name = "Customer Reference Number"
                },
                new AvailableInput
                {
                    Id = _attribute_CancelUrl,
                    Name = "Cancel Url"
                },
                new AvailableInput
                {
                    Id = _attribute_AccountType,
                    Name = "Account Type"
                },
                new AvailableInput
                {
                    Id = _attribute_RegisterPaymentAccount,
                    Name = "Register Payment Account [True/False]"
                },
                new AvailableInput
                {
                    Id = _attribute_CustomField,
                    Name = "Custom Field [1 per line]"
                },
                new AvailableInput
                {
                    Id = _attribute_SecureTokenRequestUrl,
                    Name = "Secure Token Request Url"
                },
                new AvailableInput
                {
                    Id = _attribute_HandoffUrl,
                    Name = "Hand-off Url"
                },
                new AvailableInput
                {
                    Id = _attribute_Username,
                    Name = "Username"
                },
                new AvailableInput
                {
                    Id = _attribute_Password,
                    Name = "Password"
                },
                new AvailableInput
                {
                    Id = _attribute_SupplierBusinessCode,
                    Name = "Supplier Business Code"
                },
                new AvailableInput
                {
                    Id = _attribute_CommunityCode,
                    Name = "Community Code"
                },
                new AvailableInput
                {
                    Id = _attribute_ErrorEmailToAddress,
                    Name = "Error Email To Address"
                },
                new AvailableInput
                {
                    Id = _attribute_ReturnUrl,
                    Name = "Return Url"
                },
                new AvailableInput
                {
                    Id = _attribute_ServerReturnUrl,
                    Name = "Server Return Url"
                },
                new AvailableInput
                {
                    Id = _attribute_ProxyHost,
                    Name = "Proxy Host"
                },
                new AvailableInput
                {
                    Id = _attribute_ProxyPort,
                    Name = "Proxy Port"
                },
                new AvailableInput
                {
                    Id = _attribute_Portal,
                    Name = "Portal [True/False]"
                },
                new AvailableInput
                {
                    Id = _attribute_PortalSave,
                    Name = "Portal Save [True/False]"
                },
                new AvailableInput
                {
                    Id = _attribute_CancelRedirectPage,
                    Name = "Cancel Redirect Page"
                },
                new AvailableInput
                {
                    Id = _attribute_WhitelistIpAddress,
                    Name = "Whitelist Ip Address"
                },
                new AvailableInput
                {
                    Id = _attribute_AutoSave,
                    Name = "AutoSave [True/False]"
                }
            };
        }

        /// <summary>
        /// One request id ties everything together: the database row, the error row written if any
        /// step fails, and the log line.
        /// </summary>
        public override void WriteHtml(ActionProperties properties, TextWriter writer) {
            // This one id is used as the stored request key, as the default cancel query value, as
            // the default payment reference and in log lines, so it must be created once per call.
            Guid _reqPaymentId = Guid.NewGuid();

            try {
                string username = string.Empty;
                string password = string.Empty;
                string supplierBusinessCode = string.Empty;
                string communityCode = string.Empty;
                string proxyHost = string.Empty;
                string proxyPort = string.Empty;
                string secureTokenRequestUrl = string.Empty;
                string handoffUrl = string.Empty;
                string returnUrl = string.Empty;
                string serverReturnUrl = string.Empty;
                string errorEmailToAddress = string.Empty;
                string whitelistIpAddress = string.Empty;
                string secureTokenResult = string.Empty;
                string parametersRequest = string.Empty;
                string createPaymentUrl = string.Empty;

                // Collects the fields sent to the gateway. The credentials, URLs and codes are
                // kept in locals and passed to Utility separately.
                var request = new CreatePaymentRequest();
                // These per-business-unit settings supply values only where the matching action
                // input is empty.
                var globalConfig = QuickWebConnectorSettings.GetConnectorSettings(properties.Context.BusinessUnitGuid);
                // The snapshot is serialised at the last page and saved before any input is
                // checked, so a failed attempt still leaves a saved answer file. A new guid is
                // made on every call, and the stored payment row points to it through
                // @AnswerFileGuid.
                var autoSaveFile = new AnswerFile {
                    AnswerFileGuid = Guid.NewGuid(),
                    Description = Utility.GetAnswerFileDescription(properties.Context.Wizard),
                    AnswerString = properties.Context.Wizard.WizardToString(true, properties.Context.Wizard.Pages[properties.Context.Wizard.Pages.Count-1].PageGuid, false, true, AnswerFileFormat.CDATA),
                    UserGuid = properties.Context.Wizard.UserGuid,
                    RunDateUtc = DateTime.UtcNow,
                    ProjectGroupGuid = properties.Context.Wizard.ProjectGroupGuid,
                    InProgress = true,
                    FirstLaunchTimeUtc = properties.Context.Wizard.FirstLaunchTimeUtc,
                    RunID = properties.Context.Wizard.Variables.RunId
                };
                AnswerFileController.Update(autoSaveFile, BusinessUnitController.GetBusinessUnit(properties.Context.BusinessUnitGuid).TenantKey);

                // Inputs with ids not matched here are ignored. If two inputs share an id, the
                // later one overwrites the earlier.
                foreach (RoutingOption option in properties.ActionInputs) {
                    if (option.ElementTypeId == _attribute_CurrencyCode) {
                        request.CurrencyCode = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_PrincipalAmount) {
                        // decimal.TryParse without a culture uses the current culture. For
                        // example, "12.50" gives 12.50m under a culture that uses a dot as the
                        // decimal mark, while "abc" or an empty value throws, and the outer catch
                        // records that error.
                        if (!decimal.TryParse(option.OutputValue, out var dec)) {
                            throw new Exception("Invalid Principal Amount: '" + option.OutputValue + "'");
                        }
                        else {
                            request.PrincipalAmount = dec;
                        }
                    }
                    else if (option.ElementTypeId == _attribute_PaymentReference) {
                        request.PaymentReference = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_CustomerReferenceNumber) {
                        request.CustomerReferenceNumber = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_CancelUrl) {
                        request.CancelUrl = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_ErrorEmailToAddress) {
                        // The address is kept in a local for the required-value check below, and
                        // also placed on the request sent to the gateway.
                        errorEmailToAddress = option.OutputValue;
                        request.ErrorEmailToAddress = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_AccountType) {
                        request.AccountType = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_RegisterPaymentAccount) {
                        request.RegisterPaymentAccount = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_CustomField) {
                        request.CustomField = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_SecureTokenRequestUrl) {
                        secureTokenRequestUrl = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_HandoffUrl) {
                        handoffUrl = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_Username) {
                        username = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_Password) {
                        password = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_SupplierBusinessCode) {
                        supplierBusinessCode = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_CommunityCode) {
                        communityCode = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_ReturnUrl) {
                        returnUrl = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_ServerReturnUrl) {
                        serverReturnUrl = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_ProxyHost) {
                        proxyHost = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_ProxyPort) {
                        proxyPort = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_WhitelistIpAddress) {
                        whitelistIpAddress = option.OutputValue;
                    }
                    else if (option.ElementTypeId == _attribute_Portal) {
                        // bool.TryParse accepts only "true" or "false", ignoring case and
                        // surrounding spaces. "1", "yes" or an empty value throws here, while an
                        // input that is absent leaves the request's value unset.
                        if (!bool.TryParse(option.OutputValue, out var tempPortal)) {
                            throw new Exception("Invalid Portal '" + option.OutputValue + "'");
                        }
                        else {
                            request.Portal = tempPortal;
                        }
                    }
                    else if (option.ElementTypeId == _attribute_PortalSave) {
                        if (!bool.TryParse(option.OutputValue, out var tempPortalSave)) {
                            throw new Exception("Invalid Portal Save '" + option.OutputValue + "'");
                        }
                        else {
                            request.PortalSave = tempPortalSave;
                        }
                    }
                }

                // An action input always wins over the settings, and the settings fill a value
                // only when the input is null or empty. For example, an empty Username input with
                // a configured username uses the configured one, and when both are empty the check
                // below throws.
                if (!string.IsNullOrEmpty(globalConfig.Username) && string.IsNullOrEmpty(username)) {
                    username = globalConfig.Username;
                }
                if (!string.IsNullOrEmpty(globalConfig.Password) && string.IsNullOrEmpty(password)) {
                    password = globalConfig.Password;
                }
                if (!string.IsNullOrEmpty(globalConfig.SecureTokenRequestUrl) && string.IsNullOrEmpty(secureTokenRequestUrl)) {
                    secureTokenRequestUrl = globalConfig.SecureTokenRequestUrl;
                }
                if (!string.IsNullOrEmpty(globalConfig.HandoffUrl) && string.IsNullOrEmpty(handoffUrl)) {
                    handoffUrl = globalConfig.HandoffUrl;
                }
                if (!string.IsNullOrEmpty(globalConfig.SupplierBusinessCode) && string.IsNullOrEmpty(supplierBusinessCode)) {
                    supplierBusinessCode = globalConfig.SupplierBusinessCode;
                }
                if (!string.IsNullOrEmpty(globalConfig.CommunityCode) && string.IsNullOrEmpty(communityCode)) {
                    communityCode = globalConfig.CommunityCode;
                }
                if (!string.IsNullOrEmpty(globalConfig.ProxyHost) && string.IsNullOrEmpty(proxyHost)) {
                    proxyHost = globalConfig.ProxyHost;
                }
                if (!string.IsNullOrEmpty(globalConfig.ProxyPort) && string.IsNullOrEmpty(proxyPort)) {
                    proxyPort = globalConfig.ProxyPort;
                }
                if (!string.IsNullOrEmpty(globalConfig.ReturnUrl) && string.IsNullOrEmpty(returnUrl)) {
                    returnUrl = globalConfig.ReturnUrl;
                }
                if (!string.IsNullOrEmpty(globalConfig.ServerReturnUrl) && string.IsNullOrEmpty(serverReturnUrl)) {
                    serverReturnUrl = globalConfig.ServerReturnUrl;
                }
                // Unlike the other fallbacks, this one also updates the request, because the
                // gateway receives the address too.
                if (!string.IsNullOrEmpty(globalConfig.ErrorEmailToAddress) && string.IsNullOrEmpty(errorEmailToAddress)) {
                    errorEmailToAddress = globalConfig.ErrorEmailToAddress;
                    request.ErrorEmailToAddress = errorEmailToAddress;
                }
                if (!string.IsNullOrEmpty(globalConfig.WhitelistIpAddress) && string.IsNullOrEmpty(whitelistIpAddress)) {
                    whitelistIpAddress = globalConfig.WhitelistIpAddress;
                }

                // A wizard with this fixed user guid is rejected with the guest-user message.
                if (properties.Context.Wizard.UserGuid.ToString() == "99999999-9999-9999-9999-999999999999") {
                    throw new ApplicationException("Guest user not supported.");
                }

                if (properties.Context.Wizard.WizardModel.Workflow.HasWorkflow) {
                    throw new ApplicationException("QuickWeb Connector does not support Workflow.");
                }

                // These checks run after the fallbacks and in this order. The first missing value
                // throws, and its message reaches the user through the catch below.
                if (string.IsNullOrEmpty(username)) {
                    throw new ApplicationException("No QuickWeb Username provided, check Connector Settings in Manage or Action Settings in Design.");
                }

                if (string.IsNullOrEmpty(password)) {
                    throw new ApplicationException("No QuickWeb Password provided, check Connector Settings in Manage or Action Settings in Design.");
                }

                if (string.IsNullOrEmpty(secureTokenRequestUrl)) {
                    throw new ApplicationException("No QuickWeb Environment Url provided, check Connector Settings in Manage or Action Settings in Design.");
                }

                if (string.IsNullOrEmpty(handoffUrl)) {
                    throw new ApplicationException("No QuickWeb Environment Hand-off Url provided, check Connector Settings in Manage or Action Settings in Design.");
                }

                if (string.IsNullOrEmpty(supplierBusinessCode)) {
                    throw new ApplicationException("No QuickWeb Supplier Business Code provided, check Connector Settings in Manage or Action Settings in Design.");
                }

                if (string.IsNullOrEmpty(communityCode)) {
                    throw new ApplicationException("No QuickWeb Community Code provided, check Connector Settings in Manage or Action Settings in Design.");
                }

                if (string.IsNullOrEmpty(returnUrl)) {
                    throw new ApplicationException("No QuickWeb Return Url provided, check Connector Settings in Manage or Action Settings in Design.");
                }

                if (string.IsNullOrEmpty(serverReturnUrl)) {
                    throw new ApplicationException("No QuickWeb Server Return Url provided, check Connector Settings in Manage or Action Settings in Design.");
                }

                if (string.IsNullOrEmpty(errorEmailToAddress)) {
                    throw new ApplicationException("No QuickWeb Error Email To Address provided, check Connector Settings in Manage or Action Settings in Design.");
                }

                if (string.IsNullOrEmpty(whitelistIpAddress)) {
                    throw new ApplicationException("No QuickWeb Whitelist Ip Address provided, check Connector Settings in Manage or Action Settings in Design.");
                }

                // With no Payment Reference input, the request id becomes the reference.
                if (string.IsNullOrEmpty(request.PaymentReference)) {
                    request.PaymentReference = _reqPaymentId.ToString();
                }

                GlobalOptionsController.GetProduceUrl(properties.Context.BusinessUnitGuid, false);
                // Without a Cancel Url input, the gateway cancels back to the server return url
                // with the request id.
                if (string.IsNullOrEmpty(request.CancelUrl)) {
                    // Every trailing slash is trimmed first. For example, a server return url
                    // ending in "/return/" becomes ".../return/?cancel=" followed by the request
                    // id.
                    request.CancelUrl = serverReturnUrl.TrimEnd('/') + string.Format("/?cancel={0}", _reqPaymentId.ToString());
                }

                // The returned parameter string is also stored in the @Request column of the
                // payment row.
                parametersRequest = Utility.BuildParametersRequest(request, _reqPaymentId.ToString(), supplierBusinessCode, returnUrl, serverReturnUrl);
                // Returns the URL to send the browser to, and passes back the single-use token
                // through the out parameter.
                createPaymentUrl = Utility.MakePaymentRequest(secureTokenRequestUrl, handoffUrl, communityCode, parametersRequest,
                    proxyHost, proxyPort, username, password, out secureTokenResult);

                // Without a token nothing is stored and nothing redirects. The exception goes to
                // the error path.
                if (string.IsNullOrEmpty(secureTokenResult)) {
                    throw new ApplicationException("No QuickWeb Single Use Token returned, please contact system administrator.");
                }

                // Save details to DB
                using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString.Replace("Provider=SQLOLEDB.1;", ""))) {
                    SqlCommand command = new SqlCommand();

                    connection.Open();
                    command.Connection = connection;
                    command.CommandText = "spQuickWeb_CreatePayment";
                    command.CommandType = CommandType.StoredProcedure;
                    // The request id, token, customer reference, portal flags and run, job, user,
                    // log and answer-file ids are always sent. Currency, reference, account type
                    // and register flag are added only when they are non-empty.
                    command.Parameters.AddWithValue("@RequestPaymentId", _reqPaymentId);
                    command.Parameters.AddWithValue("@QuickWebSingleUseToken", secureTokenResult);
                    command.Parameters.AddWithValue("@CustomerReferenceNumber", request.CustomerReferenceNumber);
                    if (!string.IsNullOrEmpty(request.CurrencyCode)) {
                        command.Parameters.AddWithValue("@CurrencyCode", request.CurrencyCode);
                    }
                    if (!string.IsNullOrEmpty(request.PrincipalAmount.ToString())) {
                        command.Parameters.AddWithValue("@PrincipalAmount", request.PrincipalAmount.ToString());
                    }
                    if (!string.IsNullOrEmpty(request.PaymentReference)) {
                        command.Parameters.AddWithValue("@PaymentReference", request.PaymentReference);
                    }
                    if (!string.IsNullOrEmpty(request.AccountType)) {
                        command.Parameters.AddWithValue("@AccountType", request.AccountType);
                    }
                    if (!string.IsNullOrEmpty(request.RegisterPaymentAccount)) {
                        command.Parameters.AddWithValue("@RegisterPaymentAccount", request.RegisterPaymentAccount);
                    }
                    command.Parameters.AddWithValue("@Portal", request.Portal);
                    command.Parameters.AddWithValue("@PortalSave", request.PortalSave);
                    command.Parameters.AddWithValue("@RunID", properties.Context.Wizard.Variables.RunId);
                    command.Parameters.AddWithValue("@JobGuid", properties.Context.JobGuid);
                    command.Parameters.AddWithValue("@UserGuid", properties.Context.UserGuid);
                    command.Parameters.AddWithValue("@LogGuid", properties.Context.Wizard.ProjectLog);
                    command.Parameters.AddWithValue("@AnswerFileGuid", autoSaveFile.AnswerFileGuid);
                    // With no documents, @JSON is never added. A document that is not .txt throws.
                    // If there is more than one document, the count check throws at the first .txt
                    // one, so only a single .txt document reaches the reader.
                    foreach (Document doc in properties.Documents) {
                        if (doc.Extension.ToLowerInvariant() != ".txt") {
                            throw new ApplicationException("Connector supports \".txt\" document format only.");
                        }
                        else if (properties.Documents.Count > 1) {
                            throw new ApplicationException("Connector must receive exactly one .txt document. Documents found: " + properties.Documents.Count);
                        }
                        else {
                            // The whole document is read as text and stored as @JSON. Disposing
                            // the reader also disposes the document stream.
                            using (StreamReader reader = new StreamReader(properties.GetDocumentStream(doc))) {
                                string docContent = reader.ReadToEnd();
                                command.Parameters.AddWithValue("@JSON", docContent);
                            }
                        }
                    }
                    command.Parameters.AddWithValue("@RequestedDate", DateTime.UtcNow);
                    command.Parameters.AddWithValue("@Request", parametersRequest);
                    // The payment row is written before the redirect script. Any failure up to
                    // here leaves the browser on the page with an error message.
                    command.ExecuteNonQuery();
                }

                // Redirect
                writer.Write("<style type=\"text/css\">body{display:none;}</style><script>window.location=");
                // Encoder.JavaScriptEncode returns a quoted, escaped JavaScript string literal, so
                // the URL becomes the value assigned to window.location. The style written just
                // before this hides the page while the redirect runs.
                writer.Write(Encoder.JavaScriptEncode(createPaymentUrl));
                writer.Write("</script>");
            }
            catch (Exception ex) {
                // Opens a fresh connection. When the database can't be reached, the failure is
                // still shown to the user and logged.
                try {
                    using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString.Replace("Provider=SQLOLEDB.1;", ""))) {
                        connection.Open();
                        if (!string.IsNullOrEmpty(_reqPaymentId.ToString())) {
                            SqlCommand _updateCommand = new SqlCommand {
                                Connection = connection,
                                CommandText = "spQuickWeb_SetProcessingError",
                                CommandType = CommandType.StoredProcedure
                            };
                            // The exception message is stored against the same request id used for
                            // the payment row and the log line.
                            _updateCommand.Parameters.AddWithValue("@RequestPaymentId", _reqPaymentId.ToString());
                            _updateCommand.Parameters.AddWithValue("@Error", ex.Message);
                            _updateCommand.ExecuteNonQuery();
                        }
                    }
                }
                catch (SqlException) {
                }

                // The user sees the raw exception message, and the log line adds the request id so
                // it can be matched with the database row.
                properties.AddMessage(ex.Message, "QuickWeb Create Payment UI Error");
                EventLogController.Log("QuickWeb Create Payment UI Error: " + ex.Message + " - RequestPaymentId " + _reqPaymentId.ToString(), EventLevel.Error);
            }
        }

        /// <summary>
        /// There is no separate run step for this action. All of its work happens when WriteHtml
        /// renders the UI.
        /// </summary>
        public override bool SupportsRun() {
            return false;
        }

        public override bool SupportsUI() {
            return true;
        }
    }
}
