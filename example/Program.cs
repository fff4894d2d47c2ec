// Does the host platform's part for the connector: finds its extensions, sets the business unit's
// connector settings, pages forward through a form that holds the payment action, calling the
// state extension on each page, and calls the action on the last page.
// Usage: Example.exe [setting:NAME=VALUE ...] [input:NAME=VALUE ...] [doc:PATH ...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Intelledox.Controller;
using Intelledox.Extension;
using Intelledox.Extension.Action;
using Intelledox.Extension.State;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;

namespace QuickWebConnector.Example {
    public static class Program {
        public static int Main(string[] args) {
            var action = CreateExtension<ActionConnector>();
            var state = CreateExtension<StateExtension>();
            var inputs = action.GetAvailableInputs();
            Console.WriteLine("Action inputs:");
            foreach (var input in inputs) {
                Console.WriteLine("  " + input.Id + " " + input.Name);
            }

            var properties = new ActionProperties { Context = NewContext(3, action.ExtensionIdentity.Id, false) };
            foreach (var arg in args) {
                string name = arg.Substring(arg.IndexOf(':') + 1).Split('=')[0];
                string value = arg.Substring(arg.IndexOf('=') + 1);
                if (arg.StartsWith("setting:")) {
                    SetSetting(properties.Context.BusinessUnitGuid, name, value);
                }
                else if (arg.StartsWith("input:")) {
                    properties.ActionInputs.Add(new RoutingOption { ElementTypeId = inputs.Single(i => i.Name == name).Id, OutputValue = value });
                }
                else if (arg.StartsWith("doc:")) {
                    properties.Documents.Add(new Document { Extension = Path.GetExtension(name), Content = File.ReadAllBytes(name) });
                }
            }

            var wizard = properties.Context.Wizard;
            var stateProperties = new StateProperties { Context = properties.Context };
            for (int page = 1; page < wizard.Pages.Count; page++) {
                wizard.Answers["Question " + page] = "Answer " + page;
                wizard.CurrentPageIndex = page;
                state.ChangingPage(stateProperties, new PageChangeArguments());
                var html = new StringWriter();
                state.WriteHtml(stateProperties, html);
                Console.WriteLine("Page " + (page + 1) + ": answer file " + wizard.InProgressAnswerFileGuid + "; state extension wrote:" + html);
            }

            var actionHtml = new StringWriter();
            action.WriteHtml(properties, actionHtml);
            Console.WriteLine("Action wrote: " + actionHtml);
            Console.WriteLine("Messages: " + string.Join(" | ", properties.Messages));
            Console.WriteLine("Event log: " + string.Join(" | ", EventLogController.Entries));
            return properties.Messages.Count == 0 ? 0 : 1;
        }

        /// <summary>
        /// Creates the one concrete extension of that kind in the connector's assembly.
        /// </summary>
        public static T CreateExtension<T>() {
            var connector = Assembly.Load("QuickWebConnector");
            return (T)Activator.CreateInstance(connector.GetTypes().Single(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract));
        }

        /// <summary>
        /// A new business unit and user running a form of that many pages, whose form holds an
        /// action of that routing type.
        /// </summary>
        public static ExtensionContext NewContext(int pages, Guid formAction, bool hasWorkflow) {
            var businessUnit = new BusinessUnit { BusinessUnitGuid = Guid.NewGuid(), TenantKey = Guid.NewGuid() };
            BusinessUnitController.AddBusinessUnit(businessUnit);
            var wizard = new WizardSession {
                UserGuid = Guid.NewGuid(),
                ProjectGroupGuid = Guid.NewGuid(),
                FirstLaunchTimeUtc = DateTime.UtcNow,
                ProjectLog = Guid.NewGuid(),
                WizardModel = new WizardModel { Name = "Payment form", Workflow = new Workflow { HasWorkflow = hasWorkflow } }
            };
            wizard.Variables.RunId = Guid.NewGuid();
            wizard.WizardModel.Actions.Add(new ActionModel { Type = new ActionType { RoutingTypeId = formAction } });
            for (int page = 0; page < pages; page++) {
                wizard.Pages.Add(new Page { PageGuid = Guid.NewGuid() });
            }
            return new ExtensionContext { BusinessUnitGuid = businessUnit.BusinessUnitGuid, JobGuid = Guid.NewGuid(), UserGuid = wizard.UserGuid, Wizard = wizard };
        }

        /// <summary>
        /// Sets the business unit's connector setting of that name, as the settings class registers it.
        /// </summary>
        public static void SetSetting(Guid businessUnitGuid, string name, string value) {
            var elements = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnitGuid, QuickWebConnectorSettings._settingsType);
            elements.Values.Single(e => e.Name == name).ElementValue = value;
        }
    }
}
