/*
 * Declares the DocuSign connector's settings: a settings-type Guid, one Guid per setting element,
 * and the license module key. RegisterConnectorSettings records the type and its six elements with
 * the platform controllers. Settings reads the stored values back for one business unit and
 * rejects missing required values. DocuSignDataSource calls RegisterConnectorSettings from its
 * constructor and GetConnectorSettings for each data request or connection test. Both sides key
 * every element by the same Guids, so a value stored under a changed Guid is no longer found by
 * the indexer in Settings.
 */
using System;
using Intelledox.Controller;
using Intelledox.Model;

namespace DocuSignConnector
{
    internal class DocuSignConnectorSettings
    {
        /// <summary>
        /// Kept as a string, but DocuSignDataSource parses it with int.Parse and casts it to
        /// IntelledoxModule for the license check. It is also passed when registering the settings
        /// type, so it must stay a decimal integer.
        /// </summary>
        private static string _licenseModuleKey = "9004";

        /// <summary>
        /// Identifies the settings type at registration and in every lookup in Settings, so element
        /// values are found only under this exact type.
        /// </summary>
        private static Guid _settingsType = new Guid("6F56ECB0-FF8E-41B7-BF5A-3C0FC21BFC21");
        /// <summary>
        /// Username of DocuSign Administrator
        /// </summary>
        private static Guid _settingDocuSignUsername = new Guid("02627FAF-0EA0-4FD9-9E1C-92D210282FB0");
        /// <summary>
        /// Password of DocuSign Administrator
        /// </summary>
        private static Guid _settingDocuSignPassword = new Guid("90892AB5-CE59-4D99-AEB2-82EF8B611066");
        /// <summary>
        /// API Integration Key
        /// </summary>
        private static Guid _settingDocuSignIntegratorKey = new Guid("0935BA38-6CB8-4C8F-ABAC-592893659A4E");
        /// <summary>
        /// DocuSign Environment URL, defaults to "https://demo.docusign.net/"
        /// </summary>
        private static Guid _settingDocuSignUrl = new Guid("9EC01456-E09D-4464-82F1-FBBB68A08A6B");
        /// <summary>
        /// Enables Logging on or off
        /// </summary>
        private static Guid _settingDocuSignLogging = new Guid("75BD26AD-076E-48CF-AEC5-0782526531B5");
        /// <summary>
        /// Payment gateway account ID
        /// </summary>
        private static Guid _settingDocuSignPaymentGatewayAccountID = new Guid("E047A494-AD64-4EA1-B93A-37C4048F83CD");

        public static string GetLicenseKey()
        {
            return _licenseModuleKey;
        }

        /// <summary>
        /// Registers the type, then six elements with display orders 0 to 5. The boolean argument
        /// is true only for Password, and only URL and Logging get default values. The Logging
        /// default "False" is a string that bool.TryParse in Settings accepts, so an untouched
        /// logging setting parses as false.
        /// </summary>
        public static void RegisterConnectorSettings()
        {
            ConnectorSettingsTypeController.RegisterConnectorSettingsType(_settingsType, "DocuSign", _licenseModuleKey);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingDocuSignUsername,
                _settingsType, "Username", false, 0, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingDocuSignPassword,
                _settingsType, "Password", true, 1, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(
                _settingDocuSignIntegratorKey, _settingsType, "Integrator Key", false, 2, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingDocuSignUrl,
                _settingsType, "DocuSign Environment URL", false, 3, "https://demo.docusign.net/");
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingDocuSignLogging,
                _settingsType, "Logging", false, 4, "False");
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(
                _settingDocuSignPaymentGatewayAccountID, _settingsType, "Payment Gateway Account ID", false, 5, null);
        }

        /// <summary>
        /// Each call builds a new Settings, re-reading the stored values and re-running validation;
        /// nothing is cached between calls.
        /// </summary>
        public static Settings GetConnectorSettings(Guid businessUnitGuid)
        {
            return new Settings(businessUnitGuid);
        }


        /// <summary>
        /// Snapshot of one business unit's settings; the properties have private setters and are
        /// filled only in the constructor.
        /// </summary>
        public class Settings
        {
            public string Username { get; private set; }
            public string Password { get; private set; }
            public string IntegratorKey { get; private set; }
            public string URL { get; private set; }
            public bool Log { get; private set; }
            public string PaymentGatewayAccountID { get; private set; }

            /// <summary>
            /// Values are read by element Guid and then validated. Username, Password, Integrator
            /// Key and URL must not be null, empty or whitespace, and each raises an
            /// ApplicationException with its own message. The checks run in that order, so when
            /// several are missing only the first is reported. PaymentGatewayAccountID is stored
            /// unchecked and may be empty.
            /// </summary>
            public Settings(Guid businessUnitGuid)
            {
                ConnectorSettingsElementTypeCollection settings = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnitGuid, _settingsType);

                Username = settings[_settingDocuSignUsername].ElementValue;
                Password = settings[_settingDocuSignPassword].ElementValue;
                IntegratorKey = settings[_settingDocuSignIntegratorKey].ElementValue;
                URL = settings[_settingDocuSignUrl].ElementValue;
                PaymentGatewayAccountID = settings[_settingDocuSignPaymentGatewayAccountID].ElementValue;

                if (string.IsNullOrWhiteSpace(Username))
                {
                    throw new ApplicationException("Username parameter in DocuSign connector settings is missing, check settings in Manage.");
                }

                if (string.IsNullOrWhiteSpace(Password))
                {
                    throw new ApplicationException("Password parameter in DocuSign connector settings is missing, check settings in Manage.");
                }

                if (string.IsNullOrWhiteSpace(IntegratorKey))
                {
                    throw new ApplicationException("Integrator Key parameter in DocuSign connector settings is missing, check settings in Manage.");
                }

                if (string.IsNullOrWhiteSpace(URL))
                {
                    throw new ApplicationException("Url parameter in DocuSign connector settings is missing, check settings in Manage.");
                }

                bool log = false;
                // bool.TryParse accepts "true" or "false" in any letter case, with surrounding
                // whitespace, so " TRUE " gives true. An empty value or "yes" fails and throws,
                // which means a stored logging value must be one of the two words.
                if (bool.TryParse(settings[_settingDocuSignLogging].ElementValue, out log))
                {
                    Log = log;
                }
                else
                {
                    throw new ApplicationException("DocuSign Log Setting must be true or false");
                }
            }
        }

    }
}
