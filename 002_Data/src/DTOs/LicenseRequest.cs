/*
 * Builds the body of a license check request. An instance starts with its private-set properties
 * at their defaults and is filled through the chained Add methods. Each Add method overwrites one
 * group of fields and returns the same object, so calls can come in any order, and a repeated call
 * replaces the earlier values. The object is serialized with the JSON names given on each
 * property. Date reads the local clock each time it is accessed, so it reflects serialization time
 * rather than construction time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;


namespace Data.DTOs
{
    /// <summary>
    /// When RepositoryExternalServiceClient.TryCheckLicense sends this object, null and default
    /// values are dropped. Guid.Empty ids, a false IsMainTerminal, a zero LicenseId and the fields
    /// of any group that was never added are therefore left out of the JSON body.
    /// </summary>
    public class LicenseRequest
    {
        #region Restaurant

        /// <summary>
        /// Идентификатор организации из rms
        /// </summary>
        [JsonProperty("restaurantId")]
        public Guid RestaurantId { get; private set; } = Guid.Empty;

        /// <summary>
        /// Имя отдела
        /// </summary>
        [JsonProperty("restaurantName")]
        public string RestaurantName { get; private set; }

        /// <summary>
        /// Код отдела
        /// </summary>
        [JsonProperty("departmentCode")]
        public string DepartmentCode { get; private set; }

        /// <summary>
        /// Название юридического лица         
        /// </summary>
        [JsonProperty("legalName")]
        public string LegalName { get; private set; }

        /// <summary>
        /// Url сервера iiko отдела
        /// </summary>
        [JsonProperty("iikoServerUrl")]
        public string IikoServerUrl { get; private set; }

        /// <summary>
        /// Валюта в которой выполняется расчёт
        /// </summary>
        [JsonProperty("currency")]
        public string Currency { get; private set; }
        #endregion

        #region RMS
        /// <summary>
        /// Идентификатор в Crm
        /// </summary>
        [JsonProperty("crmId")]
        public int? CrmId { get; private set; } = null;

        /// <summary>
        /// Имя информационной базы в rms
        /// </summary>
        [JsonProperty("iikoLicenseName")]
        public string CompanyName { get; private set; }

        /// <summary>
        /// Идентификатор информационной базы для rms
        /// </summary>
        [JsonProperty("iikoLicenceId")]
        public string IikoUid { get; private set; }

        /// <summary>
        /// Hardware identifier string, set only by AddRmsInfo and serialized as "hwid".
        /// </summary>
        [JsonProperty("hwid")]
        public string Hwid { get; private set; }

        /// <summary>
        ///  Имя дилера
        /// </summary>
        [JsonProperty("dealerName")]
        public string DealerName { get; private set; }
        #endregion

        #region GroupInfo

        /// <summary>
        /// Идентификатор группы из rms
        /// </summary>
        [JsonProperty("groupId")]
        public Guid GroupId { get; private set; } = Guid.Empty;

        /// <summary>
        /// Имя группы
        /// </summary>
        [JsonProperty("groupName")]
        public string GroupName { get; private set; }

        /// <summary>
        /// Режимы обслуживания
        /// <para>Ожидаемые значения:
        /// <para>NoGuestAccounts</para>
        /// <para>NoPreparingState</para>
        /// <para>NoTransportState</para>
        /// <para>NoWarehouse</para>
        /// </para>
        /// </summary>
        [JsonProperty("groupServiceMode")]
        public string GroupServiceMode { get; private set; }
        #endregion

        #region TerminalInfo

        /// <summary>
        /// Идентификатор рабочего месста из rms
        /// </summary>
        [JsonProperty("terminalId")]
        public Guid TerminalId { get; private set; } = Guid.Empty;

        /// <summary>
        /// Имя рабочего места
        /// </summary>
        [JsonProperty("terminalName")]
        public string TerminalName { get; private set; }

        /// <summary>
        /// Является ли терминал головным
        /// </summary>
        [JsonProperty("isMainTerminal")]
        public bool IsMainTerminal { get; private set; }

        /// <summary>
        /// Текущая культура
        /// </summary>
        [JsonProperty("cultureName")]
        public string CultureName { get; private set; }
        #endregion

        #region PluginSdk Info

        /// <summary>
        /// Имя плагина
        /// </summary>
        [JsonProperty("pluginName")]
        public string PluginName { get; private set; }

        /// <summary>
        /// Идентификатор лицензии
        /// </summary>
        [JsonProperty("licenseId")]
        public int LicenseId { get; private set; }

        /// <summary>
        /// Версия iiko Front
        /// </summary>
        [JsonProperty("iikoVersion")]
        public string IikoVersion { get; private set; }

        /// <summary>
        /// Версия Sdk
        /// </summary>
        [JsonProperty("sdkVersion")]
        public string SdkVersion { get; private set; }

        /// <summary>
        /// Основная версия плагина
        /// </summary>
        [JsonProperty("mainPluginVersion")]
        public string MainPluginVersion { get; private set; }

        /// <summary>
        /// Версия плагина обновления
        /// </summary>
        [JsonProperty("updatePluginVersion")]
        public string UpdatePluginVersion { get; private set; }

        /// <summary>
        /// Версия плагина экземпляра
        /// </summary>
        [JsonProperty("instancePluginVersion")]
        public string InstancePluginVersion { get; private set; }
        #endregion

        #region Additional Info
        /// <summary>
        /// Free-form extra keys and values, serialized as a nested object under "additionalInfo".
        /// It stays null until AddAdditionalInfo is called.
        /// </summary>
        [JsonProperty("additionalInfo")]
        public Dictionary<string, object> AdditionalInfo { get; private set; }
        #endregion

        /// <summary>
        /// Дата входа
        /// </summary>
        [JsonProperty("date")]
        public DateTime Date => DateTime.Now;

        /// <summary>
        /// Static, so one list is shared by every LicenseRequest in the process. Calling
        /// AddUsersAssotiations on any instance replaces the list seen through all of them.
        /// </summary>
        [JsonProperty("usersAssotiations")]
        public static List<Guid> UsersAssotiations { get; set; }

        /// <summary>
        /// Fills the RMS group plus IikoVersion, which sits in the plugin region, and returns this
        /// for chaining.
        /// </summary>
        public LicenseRequest AddRmsInfo(int? crmId, string iikoUid, string iikoVersion, string companyName, string dealerName, string hwid)
        {
            IikoVersion = iikoVersion;
            // The conditional keeps null as null and copies any other value, so the result always
            // equals crmId.
            CrmId = crmId == null ? (int?)null : crmId;
            CompanyName = companyName;
            IikoUid = iikoUid;
            Hwid = hwid;
            DealerName = dealerName;
            return this;
        }

        /// <summary>
        /// Fills the restaurant group. Passing Guid.Empty for restaurantId leaves the id at its
        /// default, so it is omitted when default values are ignored.
        /// </summary>
        public LicenseRequest AddRestourantInfo(Guid restaurantId, string restaurantName, string departmentCode, string legalName, string currency, string iikoServerUrl)
        {
            RestaurantId = restaurantId;
            RestaurantName = restaurantName;
            DepartmentCode = departmentCode;
            LegalName = legalName;
            Currency = currency;
            IikoServerUrl = iikoServerUrl;
            return this;
        }
        /// <summary>
        /// Stores the service mode as a plain string; it is not checked against the expected values
        /// listed above.
        /// </summary>
        public LicenseRequest AddGroupInfo(Guid groupId, string groupName, string groupServiceMode)
        {
            GroupId = groupId;
            GroupName = groupName;
            GroupServiceMode = groupServiceMode;
            return this;
        }

        /// <summary>
        /// Sets the terminal fields; cultureName is kept as text rather than as a CultureInfo.
        /// </summary>
        public LicenseRequest AddTerminalInfo(Guid terminalId, string terminalName, bool isMainTerminal, string cultureName)
        {
            TerminalId = terminalId;
            TerminalName = terminalName;
            IsMainTerminal = isMainTerminal;
            CultureName = cultureName;

            return this;
        }

        /// <summary>
        /// Sets the plugin and SDK fields. Versions stay strings here, so no padding or parsing
        /// happens, unlike in the Version-typed DTOs.
        /// </summary>
        public LicenseRequest AddPluginInfo(string pluginName, int licenseId, string sdkVersion, string mainPluginVersion, string updatePluginVersion, string instancePluginVersion)
        {
            PluginName = pluginName;
            LicenseId = licenseId;
            SdkVersion = sdkVersion;
            MainPluginVersion = mainPluginVersion;
            UpdatePluginVersion = updatePluginVersion;
            InstancePluginVersion = instancePluginVersion;

            return this;
        }

        /// <summary>
        /// Writes the static list, so the effect is process-wide. The caller's list reference is
        /// stored, so later changes the caller makes to that list show up here.
        /// </summary>
        public LicenseRequest AddUsersAssotiations(List<Guid> users)
        {
            UsersAssotiations = users;

            return this;
        }

        /// <summary>
        /// Stores the dictionary reference as given; a later call replaces it entirely rather than
        /// merging keys.
        /// </summary>
        public LicenseRequest AddAdditionalInfo(Dictionary<string, object> additionalInfo)
        {
            AdditionalInfo = additionalInfo;
            return this;
        }
    }
}
