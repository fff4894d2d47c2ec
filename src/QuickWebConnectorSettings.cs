/*
 * Defines a fixed GUID for a "QuickWeb" connector settings type and for each of its twelve
 * elements. RegisterConnectorSettings declares these to the platform's connector settings
 * controllers. GetConnectorSettings builds a Settings object that loads one business unit's values
 * for them. The same static GUID fields serve both for registration and as lookup keys in
 * Settings, so a GUID changed in one place changes the other as well.
 */
using System;
using Intelledox.Controller;
using Intelledox.Model;


namespace QuickWebConnector
{
    public class QuickWebConnectorSettings
    {
        /// <summary>
        /// Returned as-is by GetLicenseModuleKey.
        /// </summary>
        private static string _licenseModuleKey = "9008";

        /// <summary>
        /// Holds no instance state, since every member besides the nested Settings class is static.
        /// </summary>
        public QuickWebConnectorSettings()
        {
        }
        public static string GetLicenseModuleKey()
        {
            return _licenseModuleKey;
        }

        /// <summary>
        /// Groups the elements below. It is passed both when registering each element and when
        /// fetching the element collection in Settings.
        /// </summary>
        public static Guid _settingsType = new Guid("702972BE-7D85-4703-B242-112B17977A26");

        /// <summary>
        /// These GUIDs are public, static and not readonly, so any code can reassign one. That
        /// would change both which element gets registered and which value Settings reads.
        /// </summary>
        public static Guid _settingsElement_SecureTokenRequestUrl = new Guid("AE3A0728-E101-48DC-ADB7-C5A0DEA0D6F2");
        public static Guid _settingsElement_HandoffUrl = new Guid("EADFC1B1-07BE-4D48-AD84-05E58465205D");
        public static Guid _settingsElement_Username = new Guid("8A056C3B-9E80-45EB-A702-4EACA76F65DA");
        public static Guid _settingsElement_Password = new Guid("936D5106-1AF9-4072-A282-83FE6864FE41");
        public static Guid _settingsElement_SupplierBusinessCode = new Guid("36BE1BF8-1C56-4B79-8EE2-EA4C52B343AB");
        public static Guid _settingsElement_CommunityCode = new Guid("9791D9DF-B4E7-4657-91D6-EB62A6EFA541");
        public static Guid _settingsElement_ErrorEmailToAddress = new Guid("6ED338EE-3BAF-4907-B691-8A188CE53086");
        public static Guid _settingsElement_ReturnUrl = new Guid("7D48BFF8-EECB-4317-BEE5-69266F18705F");
        public static Guid _settingsElement_ServerReturnUrl = new Guid("27E1A07E-886B-4924-8237-3E386DB943B7");
        public static Guid _settingsElement_ProxyHost = new Guid("D1B0E182-F8F5-400D-B619-C7AC19188AA1");
        public static Guid _settingsElement_ProxyPort = new Guid("154F4639-4C94-4EF9-ACAC-4A38DA9BA751");
        public static Guid _settingsElement_WhitelistIpAddress = new Guid("F85210D2-CEF5-4CF1-A421-D4568BDF4FE4");

        #region Connector Settings
        public static void RegisterConnectorSettings()
        {
            // The type is registered before its elements, and each element call names it through
            // _settingsType.
            ConnectorSettingsTypeController.RegisterConnectorSettingsType(_settingsType, "QuickWeb", null);

            // Every element is registered with the same settings type. The boolean argument is
            // true only for Password, and the integers run from 1 to 12 in call order.
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_SecureTokenRequestUrl, _settingsType, "Secure Token Request Url", false, 1, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_HandoffUrl, _settingsType, "Hand-off Url", false, 2, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_Username, _settingsType, "Username", false, 3, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_Password, _settingsType, "Password", true, 4, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_SupplierBusinessCode, _settingsType, "Supplier Business Code", false, 5, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_CommunityCode, _settingsType, "Community Code", false, 6, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_ProxyHost, _settingsType, "Proxy Host", false, 7, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_ProxyPort, _settingsType, "Proxy Port", false, 8, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_ReturnUrl, _settingsType, "Return Url", false, 9, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_ServerReturnUrl, _settingsType, "Server Return Url", false, 10, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_ErrorEmailToAddress, _settingsType, "Error Email To Address", false, 11, null);
            ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_WhitelistIpAddress, _settingsType, "Whitelist Ip Address", false, 12, null);
        }

        /// <summary>
        /// Fields start as empty strings, but the constructor overwrites every one of them with
        /// whatever ElementValue the platform returns.
        /// </summary>
        public class Settings
        {
            public string Username = string.Empty;
            public string Password = string.Empty;

            public string SecureTokenRequestUrl = string.Empty;
            public string HandoffUrl = string.Empty;
            public string SupplierBusinessCode = string.Empty;
            public string CommunityCode = string.Empty;

            public string ProxyHost = string.Empty;
            public string ProxyPort = string.Empty;

            public string ReturnUrl = string.Empty;
            public string ServerReturnUrl = string.Empty;
            public string ErrorEmailToAddress = string.Empty;

            public string WhitelistIpAddress = string.Empty;

            /// <summary>
            /// get settings
            /// </summary>
            public Settings(Guid businessUnitGuid)
            {
                // One controller call fetches every element of the type for this business unit.
                // Each field below is then picked out of that collection by its element GUID.
                ConnectorSettingsElementTypeCollection elementTypes = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnitGuid, _settingsType);

                Username = elementTypes[_settingsElement_Username].ElementValue;
                Password = elementTypes[_settingsElement_Password].ElementValue;

                SecureTokenRequestUrl = elementTypes[_settingsElement_SecureTokenRequestUrl].ElementValue;
                HandoffUrl = elementTypes[_settingsElement_HandoffUrl].ElementValue;
                SupplierBusinessCode = elementTypes[_settingsElement_SupplierBusinessCode].ElementValue;
                CommunityCode = elementTypes[_settingsElement_CommunityCode].ElementValue;

                ProxyHost = elementTypes[_settingsElement_ProxyHost].ElementValue;
                ProxyPort = elementTypes[_settingsElement_ProxyPort].ElementValue;

                ReturnUrl = elementTypes[_settingsElement_ReturnUrl].ElementValue;
                ServerReturnUrl = elementTypes[_settingsElement_ServerReturnUrl].ElementValue;
                ErrorEmailToAddress = elementTypes[_settingsElement_ErrorEmailToAddress].ElementValue;

                WhitelistIpAddress = elementTypes[_settingsElement_WhitelistIpAddress].ElementValue;
            }
        }

        /// <summary>
        /// Builds a new Settings each time it is called, so each call queries the controller again;
        /// nothing is cached here.
        /// </summary>
        public static Settings GetConnectorSettings(Guid businessUnitGuid)
        {
            return new Settings(businessUnitGuid);
        }
        #endregion Connector Settings
    }
}
