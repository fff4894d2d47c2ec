/*
 * Saves the user's progress as an in-progress answer file on each page change, and then shows a
 * toast in the browser. This happens only when the form includes the payment action defined in
 * CreatePaymentUI and has no workflow. ChangingPage does the save and adds a marker message to
 * Wizard.Messages. WriteHtml runs after it, removes that marker and writes the script. Both
 * methods depend on the wizard's InProgressAnswerFileGuid, which ChangingPage sets so that later
 * pages update the same record.
 */
using System;
using System.IO;
using Intelledox.Extension.State;
using Intelledox.Model;
using Intelledox.Controller;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using QuickWebConnector.App_Code;

namespace QuickWebConnector {
    public class AutoSaveStateExtension : StateExtension {

        public override ExtensionIdentity ExtensionIdentity { get; protected set; } =
            new ExtensionIdentity
            {
                Id = new Guid("42730D8E-6FEC-48D2-AFFE-A060FB4D9BF7"),
                Name = "Auto Save State Extension"
            };

        /// <summary>
        /// This text is the Description of a marker message, not wording the user sees. WriteHtml
        /// matches on it exactly, so both methods must keep using this constant.
        /// </summary>
        private const string AUTOSAVEFLAG = "{{AUTOSAVEFLAG}}";
        public override void AnswerFileSaving(StateProperties properties) {

        }

        public override void ChangingPage(StateProperties properties, PageChangeArguments direction) {
            // Forms that do not include the payment action, and forms with a workflow, are skipped
            // entirely. The workflow check matches CreatePaymentUI, which refuses workflow forms.
            if (RunAutoSaveStateProvider(properties) && !properties.Context.Wizard.WizardModel.Workflow.HasWorkflow) {
                try {
                    AnswerFile answerFile = new AnswerFile();
                    var buModel = BusinessUnitController.GetBusinessUnit(properties.Context.BusinessUnitGuid);
                    // The current page's guid is passed into the serialised answers so the saved
                    // file records where the user was.
                    var currentPage = properties.Context.Wizard.Pages[properties.Context.Wizard.CurrentPageIndex].PageGuid;
                    var wizString = properties.Context.Wizard.WizardToString(true, currentPage, false, true, AnswerFileFormat.CDATA);
                    // The first save builds a new record. Later saves reload the stored record by
                    // its guid under the tenant key and replace only its description and answer
                    // string, so its other fields are kept.
                    if (properties.Context.Wizard.InProgressAnswerFileGuid == Guid.Empty) {
                        answerFile.AnswerFileGuid = Guid.NewGuid();
                        answerFile.Description = Utility.GetAnswerFileDescription(properties.Context.Wizard);
                        answerFile.AnswerString = wizString;
                        answerFile.UserGuid = properties.Context.Wizard.UserGuid;
                        answerFile.RunDateUtc = DateTime.UtcNow;
                        answerFile.ProjectGroupGuid = properties.Context.Wizard.ProjectGroupGuid;
                        answerFile.InProgress = true;
                        answerFile.FirstLaunchTimeUtc = properties.Context.Wizard.FirstLaunchTimeUtc;
                    }
                    else {
                        answerFile = AnswerFileController.GetAnswerFile(properties.Context.Wizard.InProgressAnswerFileGuid, buModel.TenantKey);
                        answerFile.Description = Utility.GetAnswerFileDescription(properties.Context.Wizard);
                        answerFile.AnswerString = wizString;
                    }
                    AnswerFileController.Update(answerFile, buModel.TenantKey);
                    // Storing the guid sends the next page change down the update branch instead
                    // of creating another answer file.
                    properties.Context.Wizard.InProgressAnswerFileGuid = answerFile.AnswerFileGuid;
                    // Tells WriteHtml that this request produced a successful save.
                    properties.Context.Wizard.Messages.Add(new Message(AUTOSAVEFLAG, MessageLevel.Success));
                } 
                catch (Exception ex) {
                    // Errors are logged and not rethrown, so a failed save never blocks the page
                    // change. No marker is added in that case, so no toast appears.
                    EventLogController.Log("Auto Save State Extension Error: " + ex.Message, EventLevel.Error);
                }
            }
        }

        public override bool UseStandardSave(StateProperties properties) {
            return true;
        }

        public override void WriteHtml(StateProperties properties, TextWriter writer) {
            if (RunAutoSaveStateProvider(properties) && properties.Context.Wizard.InProgressAnswerFileGuid != Guid.Empty) {
                // The marker is removed before the script is written, so the toast shows once per
                // save and not on every later render.
                if (properties.Context.Wizard.Messages.Exists(m => m.Description == AUTOSAVEFLAG)) {
                    properties.Context.Wizard.Messages.RemoveAll(m => m.Description == AUTOSAVEFLAG);
                    writer.Write(@"
                <script type=""text/javascript"">
                wiz.formIsDirty = false;
                setTimeout(function() {
                    toastr.options = { 'timeOut': '3000', 'extendedTimeOut': '1000' };
                    toastr.success('Progress has been automatically saved');
                }, 0);
                </script>");
                }
            }
        }

        private bool RunAutoSaveStateProvider(StateProperties properties) {
            // The payment action's type guid decides whether auto-save is active for this form.
            return properties.Context.Wizard.WizardModel.Actions.Exists(a => a.Type.RoutingTypeId == CreatePaymentUI.CreatePaymentUIGuid);
        }
    }
}
