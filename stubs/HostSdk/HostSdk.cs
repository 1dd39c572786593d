// Stand-in for the SDK of the form-automation host platform that loads this plug-in. The real SDK
// ships with the host program and is not served by any registry; this holds only the members the
// plug-in calls, plus what the host side needs to fill them (inputs, documents, settings values)
// and to read what the plug-in leaves (registrations, outputs, messages, log lines).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;

namespace Intelledox.Model
{
    public class Document
    {
        public string DisplayName { get; set; }
        public string Extension { get; set; }
        /// <summary>The document's bytes, as the host produced them.</summary>
        public byte[] Content { get; set; }
    }

    public class User
    {
        public Guid BusinessUnitGuid { get; set; }
    }

    /// <summary>Licensed modules, identified by number.</summary>
    public enum IntelledoxModule
    {
    }

    public static class Log
    {
        public enum LogCategory
        {
            Error
        }
    }

    public class ConnectorSettingsElementType
    {
        public Guid Id { get; set; }
        public Guid SettingsTypeId { get; set; }
        public string Name { get; set; }
        public bool IsPassword { get; set; }
        public int SortOrder { get; set; }
        public string DefaultValue { get; set; }
        public string ElementValue { get; set; }

        internal ConnectorSettingsElementType Copy()
        {
            return (ConnectorSettingsElementType)MemberwiseClone();
        }
    }

    /// <summary>One business unit's elements of one settings type, indexed by element Guid.</summary>
    public class ConnectorSettingsElementTypeCollection : Dictionary<Guid, ConnectorSettingsElementType>
    {
    }
}

namespace Intelledox.QAWizard
{
    public enum MessageLevel
    {
        Information
    }

    public class Message
    {
        public string Description { get; set; }
        public MessageLevel Severity { get; set; }
    }

    public class WizardVariables
    {
        public Guid RunId { get; set; } = Guid.NewGuid();
    }

    /// <summary>The running form, which collects the messages shown to its user.</summary>
    public class Wizard
    {
        public WizardVariables Variables { get; } = new WizardVariables();
        public List<Message> Messages { get; } = new List<Message>();

        public void AddMessage(Message message)
        {
            Messages.Add(message);
        }
    }
}

namespace Intelledox.QAWizard.Design
{
    /// <summary>One action input: the attribute it fills and the value the form gave it.</summary>
    public class RoutingOption
    {
        public Guid ElementTypeId { get; set; }
        public string OutputValue { get; set; }
    }
}

namespace Intelledox.Action
{
    public enum ActionResultType
    {
        OK,
        ErrorStop
    }

    public class ActionOutput
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ActionResult
    {
        public ActionResultType Result { get; set; }
        public List<ActionOutput> Outputs { get; set; } = new List<ActionOutput>();
    }

    public class ActionProperties
    {
        public Guid BusinessUnitGuid { get; set; }
        public Guid UserGuid { get; set; }
        public List<RoutingOption> ActionInputs { get; } = new List<RoutingOption>();
        public List<Document> Documents { get; } = new List<Document>();
        public Wizard Wizard { get; } = new Wizard();
        public List<string> Messages { get; } = new List<string>();

        public Stream GetDocumentStream(Document document)
        {
            return new MemoryStream(document.Content);
        }

        public void AddMessage(string message)
        {
            Messages.Add(message);
        }
    }

    public abstract class ActionProvider
    {
        /// <summary>The registered attribute and output Guids by name, as the host lists them.</summary>
        public Dictionary<string, Guid> Attributes { get; } = new Dictionary<string, Guid>();
        public Dictionary<string, Guid> Outputs { get; } = new Dictionary<string, Guid>();
        public string Name { get; private set; }
        public string LicenceKey { get; private set; }

        public abstract Guid ActionTypeID();
        public abstract ActionResult Run(ActionProperties properties);
        public abstract bool SupportsRun();
        public abstract bool SupportsUI();

        protected void RegisterActionType(Guid actionTypeId, string name, bool supportsUI, string licenceKey)
        {
            Name = name;
            LicenceKey = licenceKey;
        }

        protected void RegisterActionAttribute(Guid actionTypeId, Guid attributeId, string name, int minimum, bool allowsVariables)
        {
            Attributes[name] = attributeId;
        }

        protected void RegisterActionOutput(Guid actionTypeId, Guid outputId, string name)
        {
            Outputs[name] = outputId;
        }
    }
}

namespace Intelledox.Controller
{
    public static class ConnectorSettingsTypeController
    {
        public static Dictionary<Guid, string> SettingsTypes { get; } = new Dictionary<Guid, string>();

        public static void RegisterConnectorSettingsType(Guid settingsTypeId, string name, string licenceKey)
        {
            SettingsTypes[settingsTypeId] = name;
        }
    }

    public static class ConnectorSettingsElementTypeController
    {
        private static readonly Dictionary<Guid, ConnectorSettingsElementType> _registered = new Dictionary<Guid, ConnectorSettingsElementType>();
        private static readonly Dictionary<string, ConnectorSettingsElementTypeCollection> _values = new Dictionary<string, ConnectorSettingsElementTypeCollection>();

        public static void RegisterConnectorSettingsElementType(Guid elementId, Guid settingsTypeId, string name, bool isPassword, int sortOrder, string defaultValue)
        {
            lock (_registered)
            {
                _registered[elementId] = new ConnectorSettingsElementType { Id = elementId, SettingsTypeId = settingsTypeId, Name = name, IsPassword = isPassword, SortOrder = sortOrder, DefaultValue = defaultValue, ElementValue = defaultValue };
            }
        }

        /// <summary>
        /// The business unit's elements of the type; values start at their defaults and keep what
        /// the host assigns to ElementValue.
        /// </summary>
        public static ConnectorSettingsElementTypeCollection GetConnectorSettingsElementTypes(Guid businessUnitGuid, Guid settingsTypeId)
        {
            lock (_registered)
            {
                string key = businessUnitGuid + "/" + settingsTypeId;
                if (!_values.TryGetValue(key, out var collection))
                {
                    _values[key] = collection = new ConnectorSettingsElementTypeCollection();
                }
                foreach (var element in _registered.Values)
                {
                    if (element.SettingsTypeId == settingsTypeId && !collection.ContainsKey(element.Id))
                    {
                        collection[element.Id] = element.Copy();
                    }
                }
                return collection;
            }
        }
    }

    public static class LicenseKeyController
    {
        /// <summary>This stand-in holds no licence key, so no module is licensed.</summary>
        public static bool HasModule(Guid businessUnitGuid, IntelledoxModule module)
        {
            return false;
        }
    }

    /// <summary>The host's user directory, reached only inside a web request; it knows no users here.</summary>
    public static class UserController
    {
        public static User GetUser(int userId)
        {
            return null;
        }

        public static User FindUserByUsername(string username)
        {
            return null;
        }
    }
}

namespace Intelledox.Datasource
{
    public enum ComparisonType
    {
        Equal
    }

    public class DataFilter
    {
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public List<DataFilter> SubFilters { get; set; } = new List<DataFilter>();
    }

    public class IntelledoxDatasourceException : Exception
    {
        public IntelledoxDatasourceException(string message) : base(message)
        {
        }
    }

    public abstract class DatasourceProvider
    {
        public class ObjectType
        {
            public Guid Id { get; }
            public string Name { get; }
            public bool Searchable { get; }

            public ObjectType(Guid id, string name, bool searchable)
            {
                Id = id;
                Name = name;
                Searchable = searchable;
            }
        }

        public static void LogEvent(string message, Log.LogCategory category)
        {
            Console.Error.WriteLine(category + ": " + message);
        }

        public abstract DataTable GetAvailableKeyFields(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract DataTable GetData(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract IDataReader GetDataReader(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract DataTable GetSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract string[] ObjectList(string connectionString, Guid objectType, string username, string password, bool windowsAuthentication, string prefixText);
        public abstract ObjectType[] ObjectTypes();
        public abstract bool TestConnection(string connectionString, string userName, string password, bool windowsAuthentication);
        public abstract List<ComparisonType> SuppportedFilterComparisions(Guid objectType);
    }
}
