/*
 * Keeps the application's persisted settings in one lazily created shared instance, backed by an
 * XML file in the user's roaming application-data folder. migrateConfig rebuilds an existing file
 * on the built-in template so that newly added elements appear, LoadConfig reads every element
 * into the public fields and then starts logging, and SaveConfig writes the fields back to the
 * same XPath locations. Saved login tokens take a separate path: SaveLoginInfo stores an encrypted
 * string in a private field and persists it through SaveConfig, and LoadConfig passes any stored
 * string to the session's cached login info for decryption.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;

namespace SynoLix
{
    public class Config
    {
        /// <summary>
        /// Backing field for I; stays null until the getter first runs.
        /// </summary>
        private static Config? _instance;

        /// <summary>
        /// Folder holding both the configuration file and the logs subfolder that InitLog writes
        /// to; it is built from the roaming application-data folder plus two fixed subfolders.
        /// </summary>
        private readonly string _configFileBasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalterex Networks", "SOLRITRA VPN");
        private const string _configFileName = "config.xml";
        /// <summary>
        /// Encrypted login string exactly as stored in /config/login/data; an empty value means no
        /// saved login, and SaveConfig writes it back verbatim.
        /// </summary>
        private string _loginData = string.Empty;
        /// <summary>
        /// Element layout that LoadConfig and SaveConfig address by XPath, so every path they
        /// select must exist here or SelectSingleNode returns null and the resulting
        /// NullReferenceException is handled as a corrupt file. Seeded values: startMinimized 0,
        /// showWinNotifications 2 (minimizedOnly), closeButtonMinimizes 1, logging enabled at level
        /// 2 (Information in Serilog's LogEventLevel) and a 512000-byte file size; empty elements
        /// leave the field initializers below in effect.
        /// </summary>
        private string _configFileTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                                             "<config>\r\n" +
                                                "\t<systemStart>\r\n" +
                                                    "\t\t<startWithWindows></startWithWindows>\r\n" +
                                                    "\t\t<startMinimized>0</startMinimized>\r\n" +
                                                "\t</systemStart>\r\n" +
                                                "\t<autoconnect>\r\n" +
                                                    "\t\t<connect></connect>\r\n" +
                                                    "\t\t<hubId quickHub=\"0\"></hubId>\r\n" +
                                                    "\t\t<state>\r\n" +
                                                        "\t\t\t<lastPid></lastPid>\r\n" +
                                                        "\t\t\t<lastPort></lastPort>\r\n" +
                                                    "\t\t</state>\r\n" +
                                                "\t</autoconnect>\r\n" +
                                                "\t<login>\r\n" +
                                                    "\t\t<data></data>\r\n" +
                                                "\t</login>\r\n" +
                                                "\t<guiTheme>\r\n" +
                                                    "\t\t<autoselect></autoselect>\r\n" +
                                                    "\t\t<current></current>\r\n" +
                                                "\t</guiTheme>\r\n" +
                                                "\t<dialogs>\r\n" +
                                                    "\t\t<ignoreConnect></ignoreConnect>\r\n" +
                                                    "\t\t<ignoreSessionConnect></ignoreSessionConnect>\r\n" +
                                                    "\t\t<ignoreDisconnect></ignoreDisconnect>\r\n" +
                                                "\t</dialogs>\r\n" +
                                                "\t<settings>\r\n" +
                                                    "\t\t<showWinNotifications>2</showWinNotifications>\r\n" +
                                                    "\t\t<hubsListLengthIndex></hubsListLengthIndex>\r\n" +
                                                    "\t\t<closeButtonMinimizes>1</closeButtonMinimizes>\r\n" +
                                                    "\t\t<minimizedNotificationShown></minimizedNotificationShown>\r\n" +
                                                "\t</settings>\r\n" +
                                                "\t<logging>\r\n" +
                                                    "\t\t<enabled>1</enabled>\r\n" +
                                                    "\t\t<level>2</level>\r\n" +
                                                    "\t\t<fileSize>512000</fileSize>\r\n" +
                                                "\t</logging>\r\n" +
                                             "</config>";
        /// <summary>
        /// LoadConfig only ever sets these flags to true (startWithWindows aside), so the false
        /// initializers are what an empty or unrecognised value leaves in place.
        /// </summary>
        public bool startWithWindows = false;
        public bool startMinimized = false;
        public bool autoconnect = false;
        public bool isHubQuickConnect = false;
        public string autoconnectHubId = string.Empty;
        public int autoconnectLastPid = 0;
        public int autoconnectLastPort = 0;
        public bool autoselectGuiTheme = false;
        public string currentGuiTheme = String.Empty;
        public bool dialogIgnoreConnect = false;
        public bool dialogIgnoreSessionConnect = false;
        public bool dialogIgnoreDisconnect = false;
        /// <summary>
        /// Used only when the file value is not a defined notificationsMode; a fresh template
        /// supplies 2 instead.
        /// </summary>
        public int showWinNotifications = (int)notificationsMode.inactive;
        /// <summary>
        /// Taken from the file with no range check.
        /// </summary>
        public int hubsListLengthIndex = 0;
        public bool closeButtonMinimizes = false;
        public bool minimizedNotificationShown = false;
        public bool loggingEnabled = false;
        /// <summary>
        /// Holds a Serilog LogEventLevel as an int (Information = 2), not a logLevelEnum value,
        /// whose numbering differs.
        /// </summary>
        public int logLevel = (int)Serilog.Events.LogEventLevel.Information;
        /// <summary>
        /// File sizes outside 102400 bytes (100 KiB) to 1073741824 bytes (1 GiB) are ignored by
        /// LoadConfig and the current logFileSize is kept.
        /// </summary>
        public const int minLogFileSize = 102400; // in bytes
        public const int maxLogFileSize = 1073741824; // in bytes
        /// <summary>
        /// A long because it is handed to the Serilog file sink as its size limit.
        /// </summary>
        public long logFileSize = 512000; // in bytes

        /// <summary>
        /// Creates the instance on first access and returns that same object on every later access.
        /// </summary>
        public static Config I
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Config();
                }
                return _instance;
            }
        }

        private Config()
        {
        }

        public string GetConfigBasePath()
        {
            return _configFileBasePath;
        }

        /// <summary>
        /// Reads the file, creating it from the template when missing, and copies each element into
        /// its field. A flag becomes true when its trimmed, lowercased text is "1", "true" or
        /// "yes"; any other text leaves the field unchanged. Numbers go through TryParse, so empty
        /// or non-numeric text also keeps the current value. On success it starts logging; on any
        /// error it exits the process.
        /// </summary>
        public void LoadConfig()
        {
            string readXml = string.Empty;
            string readContents = string.Empty;
            string configPath = Path.Combine(GetConfigBasePath(), _configFileName);
            // Short-circuits, so CreateConfigFile runs only when the file is absent.
            if (!File.Exists(configPath) && !CreateConfigFile(configPath))
            {
                Common.I.ShowErrorMsg("Unable to create configuration file. Exiting");
                App.Current.Shutdown();
                // Shutdown does not leave this method, so the return keeps the code below from
                // reading a file that could not be created.
                return;
            }
            StreamReader configReader = new StreamReader(configPath);
            readXml = configReader.ReadToEnd();
            configReader.Close();

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(readXml);
                readContents = xmlDoc.SelectSingleNode("/config/systemStart/startWithWindows").InnerText.Trim().ToLower();
                if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                {
                    startWithWindows = true;
                }
                // When this call returns false the field is inverted, so a failed enable records
                // false and a failed removal records true; the next SaveConfig writes that value
                // back.
                if (!Common.EnableOrCheckStartWithWindows(startWithWindows))
                {
                    if (startWithWindows)
                    {
                        startWithWindows = false;
                        Common.I.ShowErrorMsg("Unable to setup application to start with Windows");
                    }
                    else
                    {
                        startWithWindows = true;
                        Common.I.ShowErrorMsg("Unable to remove application from Windows startup");
                    }
                }
                readContents = xmlDoc.SelectSingleNode("/config/systemStart/startMinimized").InnerText.Trim().ToLower();
                if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                {
                    startMinimized = true;
                }

                readContents = xmlDoc.SelectSingleNode("/config/autoconnect/connect").InnerText.Trim().ToLower();
                if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                {
                    autoconnect = true;
                }
                // quickHub is an attribute rather than text, so it is read apart from the element;
                // when the attribute is absent, isHubQuickConnect keeps its value.
                XmlAttributeCollection hubIdAttributes = xmlDoc.SelectSingleNode("/config/autoconnect/hubId").Attributes;
                if (hubIdAttributes != null)
                {
                    if (hubIdAttributes["quickHub"] != null)
                    {
                        readContents = hubIdAttributes["quickHub"].Value.Trim().ToLower();
                        if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                        {
                            isHubQuickConnect = true;
                        }
                    }
                }
                autoconnectHubId = xmlDoc.SelectSingleNode("/config/autoconnect/hubId").InnerText.Trim();
                // readInt is reused by every later integer parse; a failed parse, such as an empty
                // lastPid, leaves autoconnectLastPid at 0.
                if (int.TryParse(xmlDoc.SelectSingleNode("/config/autoconnect/state/lastPid").InnerText.Trim(), out int readInt))
                {
                    autoconnectLastPid = readInt;
                }
                if (int.TryParse(xmlDoc.SelectSingleNode("/config/autoconnect/state/lastPort").InnerText.Trim(), out readInt))
                {
                    autoconnectLastPort = readInt;
                }
                readContents = xmlDoc.SelectSingleNode("/config/guiTheme/autoselect").InnerText.Trim().ToLower();
                if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                {
                    autoselectGuiTheme = true;
                }
                currentGuiTheme = xmlDoc.SelectSingleNode("/config/guiTheme/current").InnerText.Trim();

                // Kept trimmed in _loginData so that SaveConfig writes it back unchanged; only a
                // non-empty value is passed on for decryption.
                _loginData = xmlDoc.SelectSingleNode("/config/login/data").InnerText.Trim();
                if (!String.IsNullOrEmpty(_loginData))
                {
                    GUI.Session.I.cachedLoginInfo.DecryptData(_loginData);
                }

                readContents = xmlDoc.SelectSingleNode("/config/dialogs/ignoreConnect").InnerText.Trim().ToLower();
                if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                {
                    dialogIgnoreConnect = true;
                }
                readContents = xmlDoc.SelectSingleNode("/config/dialogs/ignoreSessionConnect").InnerText.Trim().ToLower();
                if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                {
                    dialogIgnoreSessionConnect = true;
                }
                readContents = xmlDoc.SelectSingleNode("/config/dialogs/ignoreDisconnect").InnerText.Trim().ToLower();
                if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                {
                    dialogIgnoreDisconnect = true;
                }

                // Two checks apply: "2" parses and is defined, giving minimizedOnly, while "7"
                // parses but is not defined, so the field stays at 3.
                if (int.TryParse(xmlDoc.SelectSingleNode("/config/settings/showWinNotifications").InnerText.Trim(), out readInt))
                {
                    if (Enum.IsDefined(typeof(notificationsMode), readInt))
                    {
                        showWinNotifications = readInt;
                    }
                }
                if (int.TryParse(xmlDoc.SelectSingleNode("/config/settings/hubsListLengthIndex").InnerText.Trim(), out readInt))
                {
                    hubsListLengthIndex = readInt;
                }
                readContents = xmlDoc.SelectSingleNode("/config/settings/closeButtonMinimizes").InnerText.Trim().ToLower();
                if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                {
                    closeButtonMinimizes = true;
                }
                readContents = xmlDoc.SelectSingleNode("/config/settings/minimizedNotificationShown").InnerText.Trim().ToLower();
                if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                {
                    minimizedNotificationShown = true;
                }

                readContents = xmlDoc.SelectSingleNode("/config/logging/enabled").InnerText.Trim().ToLower();
                if (readContents.Equals("1") || readContents.Equals("true") || readContents.Equals("yes"))
                {
                    loggingEnabled = true;
                }
                // "2" is accepted as Information; "9" is not a defined LogEventLevel and is
                // ignored.
                if (int.TryParse(xmlDoc.SelectSingleNode("/config/logging/level").InnerText.Trim(), out readInt))
                {
                    if (Enum.IsDefined(typeof(Serilog.Events.LogEventLevel), readInt))
                    {
                        logLevel = readInt;
                    }
                }
                // A value such as "50000" parses but falls below 102400, so logFileSize stays
                // 512000.
                if (long.TryParse(xmlDoc.SelectSingleNode("/config/logging/fileSize").InnerText.Trim(), out long readLong))
                {
                    if (readLong >= minLogFileSize && readLong <= maxLogFileSize)
                    {
                        logFileSize = readLong;
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing element (null from SelectSingleNode) or malformed XML counts as
                // corruption, and the file is overwritten with the template, losing every setting.
                // Any other exception gets its own message, and the process exits with code 1 on
                // every path through this block.
                if (ex is NullReferenceException || ex is XmlException)
                {
                    if (!CreateConfigFile(configPath))
                    {
                        Common.I.ShowErrorMsg("Unable to create configuration file. Exiting");
                    }
                    else
                    {
                        Common.I.ShowErrorMsg("Unable to load configuration.\nA corrupt configuration file was recreated but all your saved settings are lost. Please run application again");
                    }
                }
                else
                {
                    Common.I.ShowErrorMsg("Unknown error occured while loading configuration. Exiting");
                }
                // Ends the process at once, so InitLog below runs only after a clean read.
                Environment.Exit(1);
            }

            // Runs after every field is read because it uses loggingEnabled, logLevel and
            // logFileSize.
            InitLog();
            Common.I.PrintEnvInfoToLog();
        }

        /// <summary>
        /// Creates the folder chain and then writes the template, replacing any existing file. It
        /// returns false instead of throwing on any failure.
        /// </summary>
        private bool CreateConfigFile(string path)
        {
            bool result = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, _configFileTemplate);
                result = true;
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Reads the current file, overwrites only the known elements and saves, so other content
        /// in the file is kept. Flags are written as "0" or "1" through Convert.ToInt32. Errors
        /// follow LoadConfig's path, so a save against a damaged file resets it to the template and
        /// exits the process.
        /// </summary>
        public void SaveConfig()
        {
            string readXml = string.Empty;
            string readContents = string.Empty;
            string configPath = Path.Combine(GetConfigBasePath(), _configFileName);
            if (!File.Exists(configPath) && !CreateConfigFile(configPath))
            {
                Common.I.ShowErrorMsg("Unable to create configuration file. Exiting");
                App.Current.Shutdown();
                return;
            }
            StreamReader configReader = new StreamReader(configPath);
            readXml = configReader.ReadToEnd();
            configReader.Close();

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(readXml);
                xmlDoc.SelectSingleNode("/config/systemStart/startWithWindows").InnerText = Convert.ToInt32(startWithWindows).ToString();
                xmlDoc.SelectSingleNode("/config/systemStart/startMinimized").InnerText = Convert.ToInt32(startMinimized).ToString();
                xmlDoc.SelectSingleNode("/config/autoconnect/connect").InnerText = Convert.ToInt32(autoconnect).ToString();
                xmlDoc.SelectSingleNode("/config/autoconnect/hubId").InnerText = autoconnectHubId;
                // The flag is an attribute, so it is set on the element itself; the indexer
                // returns the first child element named hubId.
                xmlDoc.SelectSingleNode("/config/autoconnect")["hubId"]!.SetAttribute("quickHub", Convert.ToInt32(isHubQuickConnect).ToString());
                xmlDoc.SelectSingleNode("/config/autoconnect/state/lastPid").InnerText = autoconnectLastPid.ToString();
                xmlDoc.SelectSingleNode("/config/autoconnect/state/lastPort").InnerText = autoconnectLastPort.ToString();
                xmlDoc.SelectSingleNode("/config/guiTheme/autoselect").InnerText = Convert.ToInt32(autoselectGuiTheme).ToString();
                xmlDoc.SelectSingleNode("/config/guiTheme/current").InnerText = currentGuiTheme;
                // Written from the private field, which SaveLoginInfo updates before it calls this
                // method.
                xmlDoc.SelectSingleNode("/config/login/data").InnerText = _loginData;
                xmlDoc.SelectSingleNode("/config/dialogs/ignoreConnect").InnerText = Convert.ToInt32(dialogIgnoreConnect).ToString();
                xmlDoc.SelectSingleNode("/config/dialogs/ignoreSessionConnect").InnerText = Convert.ToInt32(dialogIgnoreSessionConnect).ToString();
                xmlDoc.SelectSingleNode("/config/dialogs/ignoreDisconnect").InnerText = Convert.ToInt32(dialogIgnoreDisconnect).ToString();

                xmlDoc.SelectSingleNode("/config/settings/showWinNotifications").InnerText = showWinNotifications.ToString();
                xmlDoc.SelectSingleNode("/config/settings/hubsListLengthIndex").InnerText = hubsListLengthIndex.ToString();
                xmlDoc.SelectSingleNode("/config/settings/closeButtonMinimizes").InnerText = Convert.ToInt32(closeButtonMinimizes).ToString();
                xmlDoc.SelectSingleNode("/config/settings/minimizedNotificationShown").InnerText = Convert.ToInt32(minimizedNotificationShown).ToString();

                xmlDoc.SelectSingleNode("/config/logging/enabled").InnerText = Convert.ToInt32(loggingEnabled).ToString();
                xmlDoc.SelectSingleNode("/config/logging/level").InnerText = logLevel.ToString();
                xmlDoc.SelectSingleNode("/config/logging/fileSize").InnerText = logFileSize.ToString();

                // Written back to the same path it was read from.
                xmlDoc.Save(configPath);
            }
            catch (Exception ex)
            {
                if (ex is NullReferenceException || ex is XmlException)
                {
                    if (!CreateConfigFile(configPath))
                    {
                        Common.I.ShowErrorMsg("Unable to create configuration file. Exiting");
                    }
                    else
                    {
                        Common.I.ShowErrorMsg("Unable to load configuration.\nA corrupt configuration file was recreated but all your saved settings are lost. Please run application again");
                    }
                }
                else
                {
                    Common.I.ShowErrorMsg("Unknown error occured while saving configuration. Exiting");
                }
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Clears the saved login first, so an empty token, or an encryption that does not succeed,
        /// persists an empty login. Both tokens are joined with a colon before encryption, for
        /// example "abc" and "def" become "abc:def". It returns false only when an exception
        /// reaches its own catch, because SaveConfig exits the process on the errors it handles.
        /// </summary>
        public bool SaveLoginInfo(string accessToken, string refreshToken)
        {
            bool result = false;
            try
            {
                _loginData = String.Empty;
                if (!String.IsNullOrEmpty(accessToken) && !String.IsNullOrEmpty(refreshToken))
                {
                    if (GUI.Session.I.cachedLoginInfo.EncryptData(accessToken + ":" + refreshToken))
                    {
                        _loginData = GUI.Session.I.cachedLoginInfo.GetEncryptedData();
                    }
                }
                SaveConfig();
                result = true;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Config.SaveLoginInfo(), exception");
            }
            return result;
        }

        /// <summary>
        /// Replaces the global Serilog logger with one writing to logs/log.txt under the base
        /// folder. With reinit, the old logger is closed and flushed first so that its pending
        /// events are written and the file is released. The level switch is not kept, so a new
        /// level takes effect only through another call.
        /// </summary>
        public void InitLog(bool reinit = false)
        {
            Serilog.Core.LoggingLevelSwitch levelSwitch = new Serilog.Core.LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information);
            levelSwitch.MinimumLevel = (Serilog.Events.LogEventLevel)logLevel;
            if (reinit)
            {
                Log.CloseAndFlush();
            }
            // The filter reads loggingEnabled on each event, so every event is dropped while it is
            // false, without rebuilding the logger. By position, the file sink gets a Verbose
            // restriction, the output template, a size limit of logFileSize, unbuffered and
            // unshared writing, no time-based rolling, a roll when the size limit is reached, and
            // at most 2 retained files.
            Log.Logger = new Serilog.LoggerConfiguration().Filter.ByExcluding(_ => !loggingEnabled).MinimumLevel.ControlledBy(levelSwitch).WriteTo.File(Path.Combine(GetConfigBasePath(), "logs", "log.txt"), Serilog.Events.LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", null, logFileSize, null, false, false, null, Serilog.RollingInterval.Infinite, true, 2).CreateLogger();
            if (loggingEnabled)
            {
                // Written at Fatal so the start line passes whatever minimum level is set.
                Log.Fatal("Started log with level '" + ((Serilog.Events.LogEventLevel)logLevel).ToString() + "'");
            }
        }

        /// <summary>
        /// Builds a fresh document from the template and copies in the value of each text node of
        /// the existing file whose element path also exists in the template. Elements the template
        /// lacks are dropped, and new template elements keep their seeded values. A missing file
        /// returns at once (LoadConfig creates it), and any exception leaves the file as it was.
        /// </summary>
        public void migrateConfig()
        {
            string configPath = Path.Combine(GetConfigBasePath(), _configFileName);
            string nodeXpath = String.Empty;
            XmlDocument xmlDoc = new XmlDocument();
            XPathNavigator? navNew = null;
            XPathNavigator? navOld = null;
            XPathNodeIterator? iterOld = null;
            if (!File.Exists(configPath))
            {
                return;
            }
            try
            {
                xmlDoc.LoadXml(_configFileTemplate);
                navNew = xmlDoc.CreateNavigator();
                XPathDocument xPathDoc = new XPathDocument(configPath);
                iterOld = xPathDoc.CreateNavigator().SelectDescendants(XPathNodeType.Text, true);
                while (iterOld.MoveNext())
                {
                    nodeXpath = String.Empty;
                    // Works on a clone so that walking up to the root does not move the iterator
                    // itself.
                    navOld = iterOld.Clone().Current;
                    // Builds the path from the text node upward. For the text in <level>, the
                    // steps give "level/", "logging/level/", "config/logging/level/" and, at the
                    // unnamed root, "/config/logging/level/".
                    while (navOld!.MoveToParent())
                    {
                        nodeXpath = navOld.Name + "/" + nodeXpath;
                    }
                    // Drops the trailing slash, giving "/config/logging/level".
                    nodeXpath = nodeXpath.Remove(nodeXpath.LastIndexOf('/'));
                    navOld = navNew.SelectSingleNode(nodeXpath);
                    if (navOld != null)
                    {
                        // Moves onto the existing text child; an empty template element has none,
                        // so the navigator stays on the element and SetValue fills it.
                        navOld.MoveToFirstChild();
                        navOld.SetValue(iterOld.Current!.Value);
                    }
                }
                // the quick hub flag is an attribute, not a text node
                navOld = xPathDoc.CreateNavigator().SelectSingleNode("/config/autoconnect/hubId/@quickHub");
                // The attribute value is copied exactly as found, with no check of its content.
                if (navOld != null)
                {
                    xmlDoc.SelectSingleNode("/config/autoconnect")["hubId"]!.SetAttribute("quickHub", navOld.Value);
                }
                xmlDoc.Save(configPath);
            }
            catch { }
            return;
        }

        /// <summary>
        /// Valid values for showWinNotifications, which LoadConfig checks with Enum.IsDefined
        /// before accepting a number from the file.
        /// </summary>
        public enum notificationsMode
        {
            none = 0,
            all = 1,
            minimizedOnly = 2,
            inactive = 3,
        }

        /// <summary>
        /// Its numbering differs from Serilog's LogEventLevel, which is what logLevel holds, so
        /// values must not be cast between the two directly.
        /// </summary>
        public enum logLevelEnum
        {
            Off = 0,
            Error = 1,
            Warning = 2,
            Information = 3,
            Debug = 4,
            Verbose = 5,
        }
    }
}
