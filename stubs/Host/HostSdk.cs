// Stand-in for the host platform's SDK, which can't be had here. It holds only the types and
// members that the connector calls, with plain in-memory behaviour, plus the setters that the
// host side (the example and the tests) needs to fill them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;

namespace Intelledox.Model {
    public class ExtensionIdentity {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class RoutingOption {
        public Guid ElementTypeId { get; set; }
        public string OutputValue { get; set; }
    }

    public class Document {
        public string Extension { get; set; }
        public byte[] Content { get; set; }
    }

    public enum AnswerFileFormat { CDATA }

    public enum EventLevel { Error }

    public class AnswerFile {
        public Guid AnswerFileGuid { get; set; }
        public string Description { get; set; }
        public string AnswerString { get; set; }
        public Guid UserGuid { get; set; }
        public DateTime RunDateUtc { get; set; }
        public Guid ProjectGroupGuid { get; set; }
        public bool InProgress { get; set; }
        public DateTime FirstLaunchTimeUtc { get; set; }
        public Guid RunID { get; set; }

        internal AnswerFile Copy() {
            return (AnswerFile)MemberwiseClone();
        }
    }

    public class BusinessUnit {
        public Guid BusinessUnitGuid { get; set; }
        public Guid TenantKey { get; set; }
    }

    public class ConnectorSettingsElementType {
        public Guid Id { get; set; }
        public Guid SettingsTypeId { get; set; }
        public string Name { get; set; }
        public string ElementValue { get; set; } = string.Empty;
    }

    public class ConnectorSettingsElementTypeCollection : Dictionary<Guid, ConnectorSettingsElementType> {
    }
}

namespace Intelledox.QAWizard.Design {
    public class WizardModel {
        public string Name { get; set; }
        public string DefaultInProgressFileName { get; set; }
        public Workflow Workflow { get; set; } = new Workflow();
        public List<ActionModel> Actions { get; set; } = new List<ActionModel>();
    }

    public class Workflow {
        public bool HasWorkflow { get; set; }
    }

    public class ActionModel {
        public ActionType Type { get; set; } = new ActionType();
    }

    public class ActionType {
        public Guid RoutingTypeId { get; set; }
    }
}

namespace Intelledox.QAWizard {
    public enum MessageLevel { Success }

    public class Message {
        public Message(string description, MessageLevel level) {
            Description = description;
            Level = level;
        }

        public string Description { get; set; }
        public MessageLevel Level { get; set; }
    }

    public class Page {
        public Guid PageGuid { get; set; }
    }

    public class WizardVariables {
        public Guid RunId { get; set; }
    }

    public class WizardSession {
        public List<Page> Pages { get; set; } = new List<Page>();
        public int CurrentPageIndex { get; set; }
        public List<Message> Messages { get; set; } = new List<Message>();
        public Guid InProgressAnswerFileGuid { get; set; }
        public Guid UserGuid { get; set; }
        public Guid ProjectGroupGuid { get; set; }
        public DateTime FirstLaunchTimeUtc { get; set; }
        public WizardVariables Variables { get; set; } = new WizardVariables();
        public Guid ProjectLog { get; set; }
        public WizardModel WizardModel { get; set; } = new WizardModel();
        /// <summary>
        /// The user's answers by question name, as the host keeps them.
        /// </summary>
        public Dictionary<string, string> Answers { get; set; } = new Dictionary<string, string>();

        public string WizardToString(bool inProgress, Guid pageGuid, bool flag1, bool flag2, AnswerFileFormat format) {
            var sb = new StringBuilder("<AnswerFile inProgress=\"" + inProgress + "\" page=\"" + pageGuid + "\">");
            foreach (var answer in Answers) {
                sb.Append("<Answer name=\"" + answer.Key + "\"><![CDATA[" + answer.Value + "]]></Answer>");
            }
            return sb.Append("</AnswerFile>").ToString();
        }
    }

    public static class AnswerExpressionBuilder {
        /// <summary>
        /// The stand-in has no questions to resolve, so the expression comes back as it is.
        /// </summary>
        public static string EvaluateValidReferences(string expression, WizardSession wizard, object context, string defaultValue, bool flag) {
            return expression;
        }
    }
}

namespace Intelledox.Extension {
    public class ExtensionContext {
        public Guid BusinessUnitGuid { get; set; }
        public Guid JobGuid { get; set; }
        public Guid UserGuid { get; set; }
        public WizardSession Wizard { get; set; }
    }

    public abstract class ExtensionProperties {
        public ExtensionContext Context { get; set; }
    }
}

namespace Intelledox.Extension.Action {
    public class AvailableInput {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class ActionProperties : ExtensionProperties {
        public List<RoutingOption> ActionInputs { get; set; } = new List<RoutingOption>();
        public List<Document> Documents { get; set; } = new List<Document>();
        /// <summary>
        /// The messages that the action added, as "title: text", for the host to show.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();

        public Stream GetDocumentStream(Document doc) {
            return new MemoryStream(doc.Content);
        }

        public void AddMessage(string text, string title) {
            Messages.Add(title + ": " + text);
        }
    }

    public abstract class ActionConnector {
        public abstract ExtensionIdentity ExtensionIdentity { get; protected set; }
        public abstract List<AvailableInput> GetAvailableInputs();
        public abstract void WriteHtml(ActionProperties properties, TextWriter writer);
        public abstract bool SupportsRun();
        public abstract bool SupportsUI();
    }
}

namespace Intelledox.Extension.State {
    public class StateProperties : ExtensionProperties {
    }

    public class PageChangeArguments {
    }

    public abstract class StateExtension {
        public abstract ExtensionIdentity ExtensionIdentity { get; protected set; }
        public abstract void AnswerFileSaving(StateProperties properties);
        public abstract void ChangingPage(StateProperties properties, PageChangeArguments direction);
        public abstract bool UseStandardSave(StateProperties properties);
        public abstract void WriteHtml(StateProperties properties, TextWriter writer);
    }
}

namespace Intelledox.Controller {
    public static class AnswerFileController {
        static readonly Dictionary<Tuple<Guid, Guid>, AnswerFile> _files = new Dictionary<Tuple<Guid, Guid>, AnswerFile>();

        public static void Update(AnswerFile answerFile, Guid tenantKey) {
            _files[Tuple.Create(tenantKey, answerFile.AnswerFileGuid)] = answerFile.Copy();
        }

        /// <summary>
        /// Null when this tenant holds no answer file of that guid.
        /// </summary>
        public static AnswerFile GetAnswerFile(Guid answerFileGuid, Guid tenantKey) {
            return _files.TryGetValue(Tuple.Create(tenantKey, answerFileGuid), out var answerFile) ? answerFile.Copy() : null;
        }
    }

    public static class BusinessUnitController {
        static readonly Dictionary<Guid, BusinessUnit> _businessUnits = new Dictionary<Guid, BusinessUnit>();

        public static void AddBusinessUnit(BusinessUnit businessUnit) {
            _businessUnits[businessUnit.BusinessUnitGuid] = businessUnit;
        }

        public static BusinessUnit GetBusinessUnit(Guid businessUnitGuid) {
            return _businessUnits[businessUnitGuid];
        }
    }

    public static class EventLogController {
        public static List<string> Entries { get; } = new List<string>();

        public static void Log(string message, EventLevel level) {
            Entries.Add(level + ": " + message);
            Console.WriteLine("event log " + level + ": " + message);
        }
    }

    public static class GlobalOptionsController {
        public static string ProduceUrl { get; set; }

        public static string GetProduceUrl(Guid businessUnitGuid, bool flag) {
            return ProduceUrl;
        }
    }

    public static class ConnectorSettingsTypeController {
        public static Dictionary<Guid, string> SettingsTypes { get; } = new Dictionary<Guid, string>();

        public static void RegisterConnectorSettingsType(Guid settingsTypeId, string name, string description) {
            SettingsTypes[settingsTypeId] = name;
        }
    }

    public static class ConnectorSettingsElementTypeController {
        static readonly Dictionary<Guid, ConnectorSettingsElementType> _elementTypes = new Dictionary<Guid, ConnectorSettingsElementType>();
        static readonly Dictionary<Tuple<Guid, Guid>, ConnectorSettingsElementType> _values = new Dictionary<Tuple<Guid, Guid>, ConnectorSettingsElementType>();

        public static void RegisterConnectorSettingsElementType(Guid elementTypeId, Guid settingsTypeId, string name, bool encrypted, int sortOrder, string description) {
            _elementTypes[elementTypeId] = new ConnectorSettingsElementType { Id = elementTypeId, SettingsTypeId = settingsTypeId, Name = name };
        }

        /// <summary>
        /// The type's registered elements with this business unit's values. The host side sets a
        /// value through the returned element's ElementValue.
        /// </summary>
        public static ConnectorSettingsElementTypeCollection GetConnectorSettingsElementTypes(Guid businessUnitGuid, Guid settingsTypeId) {
            var collection = new ConnectorSettingsElementTypeCollection();
            foreach (var elementType in _elementTypes.Values.Where(e => e.SettingsTypeId == settingsTypeId)) {
                var key = Tuple.Create(businessUnitGuid, elementType.Id);
                if (!_values.TryGetValue(key, out var element)) {
                    element = _values[key] = new ConnectorSettingsElementType { Id = elementType.Id, SettingsTypeId = settingsTypeId, Name = elementType.Name };
                }
                collection[elementType.Id] = element;
            }
            return collection;
        }
    }
}
