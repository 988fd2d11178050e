/*
 * Gathers facts about the host terminal and exposes them through static read-only properties.
 * SetProps first fills restaurant, terminal and culture values from the SDK and derives the log
 * and config paths. It then scans the plugin log for the SDK version and the cash server log for
 * the hardware id and front process id, fetches a dealer page using crm id and hardware id, and
 * reads the server URL from the config file. Each step depends on fields set by earlier ones;
 * failures in the file, network and parsing steps are logged and leave their fields at defaults.
 */
using Get.Front.SamplePlugin.Abstractions;
using HtmlAgilityPack;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using IPluginLogger = Get.Front.SamplePlugin.Abstractions.IPluginLogger;

namespace Get.Front.SamplePlugin.Helpers
{
    internal static class IikoHelper
    {
        /// <summary>
        /// Resolved when the type is first used, so DependencyInjectionHelper.Initialize must have
        /// run before any member of this class is touched, otherwise type initialization fails.
        /// </summary>
        private static readonly IPluginLogger _logger = DependencyInjectionHelper.GetService<IPluginLogger>();
        private static string _pluginLogFullName;
        private static string _cashServerLogFullName;
        private static string _iikoFrontConfigFileName;
        /// <summary>
        /// Name of the folder that holds this assembly; it names the plugin log file, e.g. a folder
        /// "Foo" gives "plugin-Foo.log".
        /// </summary>
        private static readonly string _pluginPathName = Path.GetFileName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)); 
        /// <summary>
        /// Read from the plugin context during type initialization, not in SetProps.
        /// </summary>
        private static readonly IReadOnlyList<string> _supportedSdkVersions = PluginContext.Integration.GetSupportedApiVersions(true);
        private static Guid _restaurantId;
        private static string _restaurantName;
        private static string _departmentCode;
        private static string _legalName;
        private static string _currency;
        private static string _companyName;
        private static int? _crmId;
        private static string _iikoUid;
        private static Guid _groupId;
        private static string _groupName;
        private static string _groupServiceMode;
        private static Guid _terminalId;
        private static string _terminalName;
        private static bool _isMainTerminal;
        private static string _cultureName;
        private static CultureInfo _culture;
        private static string _dealerName;
        private static Version _iikoVersion;
        private static string _currentSdkVersion;
        private static string _hwid;
        private static int _frontProcessId;
        private static string _iikoServerUrl;

        public static Guid RestaurantId => _restaurantId;
        public static string RestaurantName => _restaurantName;
        public static string DepartmentCode => _departmentCode;
        public static string LegalName => _legalName;
        public static string Currency => _currency;
        public static string CompanyName => _companyName;
        public static int? CrmId => _crmId;
        public static string IikoUid => _iikoUid;
        public static Guid GroupId => _groupId;
        public static string GroupName => _groupName;
        public static string GroupServiceMode => _groupServiceMode;
        public static Guid TerminalId => _terminalId;
        public static string TerminalName => _terminalName;
        public static bool IsMainTerminal => _isMainTerminal;
        public static string CultureName => _cultureName;
        public static CultureInfo Culture => _culture;
        /// <summary>
        /// Throws until SetPropsFromSdk has parsed the application version.
        /// </summary>
        public static Version IikoVersion => _iikoVersion ?? throw new NullReferenceException("You must first call the SetProps method");
        /// <summary>
        /// Stays unset, and so keeps throwing, when the plugin log holds no matching initialization
        /// line, even after SetProps has run.
        /// </summary>
        public static string CurrentSdkVersion
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_currentSdkVersion))
                    throw new NullReferenceException("You must first call the SetProps method");
                return _currentSdkVersion;
            }
        }
        public static IReadOnlyList<string> SupportedSdkVersion => _supportedSdkVersions;
        public static string Hwid => _hwid;
        public static string DealerName => _dealerName;
        public static int FrontProcessId => _frontProcessId;
        public static string IikoServerUrl => _iikoServerUrl;

        /// <summary>
        /// Order matters: the SDK step sets the log paths and crm id, the dealer request needs the
        /// hardware id from the log step, and the SDK version scan stops early only once the
        /// application version is set.
        /// </summary>
        public static async Task SetProps()
        {
            SetPropsFromSdk();
            SetVersionsFromLogFile();
            SetHwidFromLogFile();
            await SetDealerName();
            TrySetIikoServerUrl();
        }
        
        /// <summary>
        /// Nothing here catches exceptions, so a failing SDK call propagates out of SetProps and
        /// the remaining steps are skipped.
        /// </summary>
        private static void SetPropsFromSdk()
        {
            IRestaurant restaurant = PluginContext.Operations.GetHostRestaurant();
            ITerminalsGroup terminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
            ITerminal terminal = PluginContext.Operations.GetHostTerminal();
            IHostTerminalSettings hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
            var pluginDataPath = PluginContext.Integration.GetDataStorageDirectoryPath();
            // Cuts the data directory back to the CashServer folder; the log and config paths
            // below are built from it.
            var cashServerFolderFullPath = TrimPath(pluginDataPath, "CashServer");

            _pluginLogFullName = $"{cashServerFolderFullPath}Logs/plugin-{_pluginPathName}.log";
            _cashServerLogFullName = $"{cashServerFolderFullPath}Logs/cash-server.log";
            _iikoFrontConfigFileName = $"{cashServerFolderFullPath}config.xml";
            _restaurantId = restaurant.DepartmentId;
            _restaurantName = restaurant.Name;
            _groupId = terminalsGroup.Id;
            _groupName = terminalsGroup.Name;
            _groupServiceMode = terminalsGroup.ServiceMode.ToString();
            _terminalId = terminal.Id;
            _terminalName = terminal.Name;
            _isMainTerminal = hostTerminalSettings.IsMainTerminal;
            _cultureName = hostTerminalSettings.UICulture.Name;
            _crmId = restaurant.CrmId;
            _legalName = restaurant.LegalName;
            _currency = restaurant.Currency.ShortName;
            _companyName = restaurant.CompanyName;
            _iikoUid = restaurant.IikoUid;
            _departmentCode = restaurant.DepartmentCode;
            _iikoVersion = Version.Parse(PluginContext.Integration.GetApplicationVersion());
            _culture = hostTerminalSettings.UICulture;
        }

        /// <summary>
        /// Scans the cash server log from its end, line by line, so the newest lines are checked
        /// first; the first hardware id and the first process id found this way win, and the scan
        /// stops once both are known.
        /// </summary>
        private static void SetHwidFromLogFile()
        {
            try
            {
                // On repeated calls this returns once the hardware id is known, which also skips
                // reading the process id again.
                if (!string.IsNullOrWhiteSpace(_hwid))
                    return;

                // Without a crm id neither the hardware id nor the process id is read.
                if(_crmId is null)
                {
                    _logger.Warn("Cannot get HWID - crm id is null");
                    return;
                }

                // FileShare.ReadWrite lets the file be opened while the cash server is still
                // writing to it.
                using (var sourceFile = new FileStream(_cashServerLogFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(sourceFile, Encoding.UTF8))
                {
                    string line = null;
                    sourceFile.Seek(0, SeekOrigin.End);
                    long position = sourceFile.Length;

                    // Walks back one byte at a time; comparing a single byte with '\n' works for
                    // UTF-8 because that byte never occurs inside a multibyte character.
                    while (position > 0)
                    {
                        sourceFile.Seek(--position, SeekOrigin.Begin);
                        char c = (char)sourceFile.ReadByte();
                        if (c == '\n' || position == 0)
                        {
                            // The reader and the byte seeking share one stream, so the reader drops
                            // its buffer and reads the line that starts after the newline, or the
                            // first line.
                            if (c != '\n')
                                sourceFile.Seek(0, SeekOrigin.Begin);
                            sr.DiscardBufferedData();
                            line = sr.ReadLine();

                            // Captures the 40 word characters after a "$digits.digits$" marker,
                            // e.g. "$1.2$" followed by 40 letters yields those 40 letters.
                            Regex regexHwId = new Regex(@"[$]\d+[.]\d+[$](\w{40})");
                            Match matchHwId = !string.IsNullOrEmpty(line) && !string.IsNullOrWhiteSpace(line) ? regexHwId.Match(line) : null;
                            _hwid = matchHwId != null && matchHwId.Success && string.IsNullOrEmpty(_hwid) ? matchHwId.Groups[1].Value : _hwid;

                            Regex regexProcessId = new Regex(@"ParentProcessId=\d+");
                            Match matchProcessId = !string.IsNullOrEmpty(line) && !string.IsNullOrWhiteSpace(line) ? regexProcessId.Match(line) : null;
                            // E.g. "ParentProcessId=4321" gives 4321; the zero check keeps the
                            // first match, which is the newest line.
                            _frontProcessId = matchProcessId != null && matchProcessId.Success && _frontProcessId == 0 ? int.Parse(matchProcessId.Value.Replace("ParentProcessId=", string.Empty)) : _frontProcessId;

                            if (!string.IsNullOrEmpty(_hwid) && _frontProcessId > 0)
                            {
                                break;
                            }
                        }
                    }

                    _logger.Info($"iikoFront process id: {(_frontProcessId == 0 ? "Not Found" : (object)_frontProcessId)}");
                    _logger.Info($"HwId: \"{(string.IsNullOrEmpty(_hwid) ? "Not Found" : _hwid)}\"");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Reads the plugin log backwards in 1024-byte blocks, prepends each block to the text
        /// gathered so far and searches all of it, so a line split across two blocks is found once
        /// the earlier block is added.
        /// </summary>
        private static void SetVersionsFromLogFile()
        {
            try
            {
                // Skips the scan on repeated calls once a version is known.
                if (!string.IsNullOrWhiteSpace(_currentSdkVersion))
                    return;

                using (var sourceFile = new FileStream(_pluginLogFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    sourceFile.Seek(0, SeekOrigin.End);
                    var buffer = new byte[1024];
                    long remaining = sourceFile.Length;
                    var sb = new StringBuilder();

                    while (remaining > 0)
                    {
                        long count = Math.Min(buffer.Length, remaining);
                        remaining -= count;
                        sourceFile.Seek(remaining, SeekOrigin.Begin);
                        sourceFile.Read(buffer, 0, (int)count);

                        string chunk = Encoding.UTF8.GetString(buffer, 0, (int)count);
                        sb.Insert(0, chunk);

                        if (string.IsNullOrWhiteSpace(_currentSdkVersion))
                        {
                            // Takes the last match in the gathered text, which is the newest
                            // initialization, lowercased: "Initialized as V9 plugin" yields "v9".
                            var regexSdkVersion = new Regex(@"Initialized as (V\d?\w+) plugin");
                            var sdkVersionCollection = regexSdkVersion.Matches(sb.ToString());
                            if (sdkVersionCollection.Count > 0)
                                _currentSdkVersion = sdkVersionCollection[sdkVersionCollection.Count - 1].Groups[1].Value.ToLower();
                        }

                        // Stops as soon as both versions are known; otherwise the whole file ends
                        // up in memory before the loop ends.
                        if (!string.IsNullOrWhiteSpace(_currentSdkVersion) && _iikoVersion is not null)
                            return;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Leaves the dealer name unset when the request failed or returned a blank body.
        /// </summary>
        private static async Task SetDealerName()
        {
            string html = await TryGetDealerInfo();
            if (string.IsNullOrWhiteSpace(html))
            {
                _logger.Warn("Cannot set dealer name");
                return;
            }
            _dealerName = TryGetDealerName(html);
        }

        /// <summary>
        /// Returns the body of the partners page, or an empty string after logging any failure,
        /// including a missing hardware id or a non-success status code.
        /// </summary>
        private static async Task<string> TryGetDealerInfo()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_hwid))
                    throw new Exception("Cannot get dealer info - hwid is null");

                // Sends the crm id and hardware id as query parameters; a null crm id becomes an
                // empty crmId value.
                string url = $"{SettingsHelper.PartnersUrl}?crmId={_crmId}&salt={_hwid}";

                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync(url);
                    string responseBody = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"Send request error. Status code '{ response.StatusCode}' - {responseBody}");

                    return responseBody;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return string.Empty;
            }
        }

        private static void TrySetIikoServerUrl()
        {
            try
            {
                XDocument iikoFrontConfigXml = XDocument.Load(_iikoFrontConfigFileName);
                if (iikoFrontConfigXml is null) return;

                var serverUrlElement = iikoFrontConfigXml.Root.Element("serverUrl");
                if (serverUrlElement is null)
                {
                    _logger.Error($"Failed to get server url - element not found.");
                    return;
                }

                // Lowercases the URL and removes its trailing "resto" path segment.
                _iikoServerUrl = Regex.Replace(serverUrlElement.Value.ToLower(), "(?<=/)resto/?$", string.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to get server url: {ex}");
            }
        }

        /// <summary>
        /// Returns the inner text of the first h1 element of the page, or an empty string after
        /// logging when there is none or parsing fails.
        /// </summary>
        private static string TryGetDealerName(string html)
        {
            try
            {
                var htmlDocument = new HtmlDocument();
                htmlDocument.LoadHtml(html);
                var h1Element = htmlDocument.DocumentNode.SelectNodes("//h1").FirstOrDefault();
                if (h1Element is null)
                    throw new Exception("Not a single node with the “h1” tag in the html.");

                return h1Element.InnerText;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Cuts the path just after the last occurrence of folderName and appends a backslash, e.g.
        /// "C:\Data\CashServer\PluginConfigs\X" with "CashServer" gives "C:\Data\CashServer\"; if
        /// the name is absent the path comes back unchanged, with no trailing separator.
        /// </summary>
        private static string TrimPath(string path, string folderName)
        {
            int index = path.LastIndexOf(folderName);
            return index != -1 ? path.Substring(0, index + folderName.Length) + '\\' : path;
        }
    }
}
