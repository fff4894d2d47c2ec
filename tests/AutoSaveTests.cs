/*
 * Tests drive the state extension's page-change hook on wizard contexts from Program.NewContext,
 * then read the stored answer file back through AnswerFileController. ChangePage sets the page
 * index and the "Question" answer before calling ChangingPage, so each save captures that page's
 * state. The first save creates an in-progress answer file and puts its guid on the wizard. Later
 * saves reuse that file and replace its content. WriteHtml shows a notice once per save, and
 * failed saves go only to the event log. Parallel runs are disabled for the assembly because tests
 * share the answer-file store and the event log.
 */
using System;
using System.IO;
using Intelledox.Controller;
using Intelledox.Extension;
using Intelledox.Extension.Action;
using Intelledox.Extension.State;
using Intelledox.QAWizard;
using QuickWebConnector.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickWebConnector.Tests {
    public class AutoSaveTests {
        /// <summary>
        /// Id of the action connector; a form whose action matches it, and that has no workflow, is
        /// the only kind the tests expect to be saved.
        /// </summary>
        static readonly Guid PaymentAction = Program.CreateExtension<ActionConnector>().ExtensionIdentity.Id;
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own state
        /// extension.
        /// </summary>
        readonly StateExtension _state = Program.CreateExtension<StateExtension>();

        /// <summary>
        /// The two arguments choose whether the auto-save applies; the third test varies both.
        /// </summary>
        static StateProperties NewForm(Guid formAction, bool hasWorkflow) {
            return new StateProperties { Context = Program.NewContext(3, formAction, hasWorkflow) };
        }

        /// <summary>
        /// Index and answer are set first because the extension reads them during ChangingPage; the
        /// saved answer string is checked for that page's guid and answer.
        /// </summary>
        void ChangePage(StateProperties properties, int page, string answer) {
            properties.Context.Wizard.CurrentPageIndex = page;
            properties.Context.Wizard.Answers["Question"] = answer;
            _state.ChangingPage(properties, new PageChangeArguments());
        }

        /// <summary>
        /// Answer files are looked up under the tenant key of the context's business unit, not the
        /// business unit guid itself.
        /// </summary>
        static Guid TenantKey(ExtensionContext context) {
            return BusinessUnitController.GetBusinessUnit(context.BusinessUnitGuid).TenantKey;
        }

        [Fact]
        public void FirstPageChangeCreatesTheAnswerFileAndLaterOnesUpdateIt() {
            var properties = NewForm(PaymentAction, false);
            var wizard = properties.Context.Wizard;
            ChangePage(properties, 1, "first");
            Guid saved = wizard.InProgressAnswerFileGuid;
            var first = AnswerFileController.GetAnswerFile(saved, TenantKey(properties.Context));
            Assert.True(first.InProgress);
            Assert.Equal("Payment form", first.Description);
            Assert.Contains(wizard.Pages[1].PageGuid.ToString(), first.AnswerString);
            Assert.Contains("first", first.AnswerString);

            // A second page change must update the same file, not create another.
            ChangePage(properties, 2, "second");
            Assert.Equal(saved, wizard.InProgressAnswerFileGuid);
            var second = AnswerFileController.GetAnswerFile(saved, TenantKey(properties.Context));
            // An unchanged RunDateUtc, a new page guid and the absence of "first" show the record
            // was overwritten in place, not appended to or recreated.
            Assert.Equal(first.RunDateUtc, second.RunDateUtc);
            Assert.Contains(wizard.Pages[2].PageGuid.ToString(), second.AnswerString);
            Assert.Contains("second", second.AnswerString);
            Assert.DoesNotContain("first", second.AnswerString);
        }

        [Fact]
        public void WriteHtmlShowsTheSavedNoticeOnceForEachSave() {
            var properties = NewForm(PaymentAction, false);
            ChangePage(properties, 1, "first");
            var html = new StringWriter();
            // After one save, WriteHtml emits the notice script and leaves no wizard message
            // behind.
            _state.WriteHtml(properties, html);
            Assert.Contains("toastr.success('Progress has been automatically saved')", html.ToString());
            Assert.Empty(properties.Context.Wizard.Messages);

            // With no save since the last call, WriteHtml writes nothing, so the notice is
            // consumed once shown.
            html = new StringWriter();
            _state.WriteHtml(properties, html);
            Assert.Equal("", html.ToString());
        }

        [Fact]
        public void FormsWithoutThePaymentActionOrWithWorkflowAreNotSaved() {
            // Case one has a random action guid and no workflow; case two has the payment action
            // with workflow.
            foreach (var properties in new[] { NewForm(Guid.NewGuid(), false), NewForm(PaymentAction, true) }) {
                ChangePage(properties, 1, "first");
                // Guid.Empty means no answer file was created.
                Assert.Equal(Guid.Empty, properties.Context.Wizard.InProgressAnswerFileGuid);
                Assert.Empty(properties.Context.Wizard.Messages);
            }
        }

        [Fact]
        public void FailedSaveIsLoggedAndNavigationGoesOn() {
            var properties = NewForm(PaymentAction, false);
            // An answer file guid that this tenant does not hold.
            properties.Context.Wizard.InProgressAnswerFileGuid = Guid.NewGuid();
            // ChangingPage must not throw: the error goes to the event log with this prefix and
            // nothing reaches the user's messages.
            ChangePage(properties, 1, "first");
            Assert.Contains(EventLogController.Entries, e => e.StartsWith("Error: Auto Save State Extension Error: "));
            Assert.Empty(properties.Context.Wizard.Messages);
        }
    }
}
