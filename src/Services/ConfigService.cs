/*
 * Resolves server settings from the application's appSettings. Each setting has a built-in default
 * and a setter that overrides it. The class also keeps the cloud configuration along with an
 * INITIAL, OFFLINE or ONLINE state. Init creates the save directory and its common subfolder,
 * reads config.json to pick a starting state, then runs LoadFromCloud on a background task, which
 * replaces Config from the cloud response and writes it back to config.json. The same directory
 * holds metadata.json and a json, data and tmp file per print job, in a folder named after the
 * job's user id or in the common folder. Text encoding comes from the Encoding setting or, failing
 * that, from the Windows system locale's ANSI code page.
 */
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrintServer.Cloud;
using PrintServer.Model;
using RestSharp;

namespace PrintServer.Services;

public class ConfigService : IConfigService
{
    private readonly ILogger<ConfigService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IRestClient _restClient;
    /// <summary>
    /// Subfolder for print jobs without a UserId; Init creates it under ConfigSavePath.
    /// </summary>
    public const string COMMON_FOLDER = "common";

    public ConfigService(ILogger<ConfigService> logger, IServiceProvider serviceProvider, IRestClient restClient)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _restClient = restClient;
        // Init and LoadFromCloud move the state on from here.
        State = ConfigState.INITIAL;
    }

    /// <summary>
    /// Null until Init runs; Init and LoadFromCloud replace the whole object rather than editing
    /// its fields.
    /// </summary>
    public CloudConfig Config { get; set; }
    public ConfigState State { get; set; }

    /// <summary>
    /// Override fields written by the property setters: an int of zero or less, or a null, means no
    /// override, so the getter falls back to appSettings and then to its default.
    /// </summary>
    private string configSavePath;
    private int maxParallelUploads;
    private int maxParallelRequests;
    private int uploadChunkSize;
    private int? ippTimeout;
    private int? cloudTimeout;
    private string cloudConfigApi;
    private bool? _multiUserMode;

    public string ConfigSavePath
    {
        get
        {
            if (string.IsNullOrEmpty(configSavePath))
            {
                // The setting holds a SpecialFolder name and a subfolder separated by '%'. For
                // example, "CommonApplicationData%PrintServer" splits into two pieces and resolves
                // to that special folder's path combined with "PrintServer". A name that is not an
                // Environment.SpecialFolder member makes Enum.Parse throw, and a missing setting
                // throws on Split.
                var configPathPieces = ConfigurationManager.AppSettings["ConfigSavePath"].Split('%');
                string envFolder = Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), configPathPieces.First()));
                string folder = configPathPieces.Last();
                string targetDirectory = Path.Combine(envFolder, folder);

                // Cached, so appSettings is read only on the first get, unless the setter stores
                // an empty string, which forces a new read.
                configSavePath = targetDirectory;
            }
            return configSavePath;
        }
        set { configSavePath = value; }
    }
    public int MaxParallelUploads
    {
        get
        {
            // Unlike ConfigSavePath, the parsed appSettings value is not cached and is re-read on
            // every get; a missing or non-integer value gives 1.
            if (maxParallelUploads > 0)
            {
                return maxParallelUploads;
            }
            if (int.TryParse(ConfigurationManager.AppSettings["MaxParallelUploads"], out int value))
            {
                return value;
            }
            return 1;
        }
        set { maxParallelUploads = value; }
    }
    public int MaxParallelRequests
    {
        get
        {
            if (maxParallelRequests > 0)
            {
                return maxParallelRequests;
            }
            if (int.TryParse(ConfigurationManager.AppSettings["MaxParallelRequests"], out int value))
            {
                return value;
            }
            // A missing or non-integer setting gives 6.
            return 6;
        }
        set { maxParallelRequests = value; }
    }
    public int UploadChunkSize
    {
        get
        {
            if (uploadChunkSize > 0)
            {
                return uploadChunkSize;
            }
            if (int.TryParse(ConfigurationManager.AppSettings["UploadChunkSize"], out int value))
            {
                return value;
            }
            // The default is 5 × 1024 × 1024 = 5242880.
            return 5242880;
        }
        set { uploadChunkSize = value; }
    }
    public int IppTimeout
    {
        get
        {
            // The nullable field lets a setter store any value, zero included, as an override;
            // when unset, a missing or non-integer setting gives 5. CloudTimeout follows the same
            // pattern with 90.
            return ippTimeout ?? (int.TryParse(ConfigurationManager.AppSettings["IppTimeout"], out int value) ? value : 5);
        }
        set { ippTimeout = value; }
    }
    public int CloudTimeout
    {
        get
        {
            return cloudTimeout ?? (int.TryParse(ConfigurationManager.AppSettings["CloudTimeout"], out int value) ? value : 90);
        }
        set { cloudTimeout = value; }
    }
    /// <summary>
    /// Re-read on every access; a missing or unparseable value means false.
    /// </summary>
    public bool PublicLpd => bool.TryParse(ConfigurationManager.AppSettings["PublicLpd"], out bool value) && value;
    public string CloudConfigApi
    {
        get
        {
            if (string.IsNullOrEmpty(cloudConfigApi))
            {
                // %NAME% environment references in the setting are expanded on every read, since
                // nothing is cached; ExpandEnvironmentVariables throws if the setting is missing.
                return Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["CloudConfigApi"]);
            }
            return cloudConfigApi;
        }
        set { cloudConfigApi = value; }
    }
    public bool MultiUserMode
    {
        get
        {
            if (_multiUserMode != null)
            {
                // The first read parses the setting and caches it, so later reads never look at
                // appSettings again.
                return (bool)_multiUserMode;
            }
            if (bool.TryParse(ConfigurationManager.AppSettings["MultiUserMode"], out bool value))
            {
                _multiUserMode = value;
            }
            else
            {
                // by default, multi-user mode is enabled
                _multiUserMode = true;
            }

            return (bool)_multiUserMode;
        }
        set { _multiUserMode = value; }
    }

    [DllImport("kernel32.dll")]
    public static extern uint GetSystemDefaultLCID();

    /// <summary>
    /// LCType that makes GetLocaleInfo return the locale's default ANSI code page number as text.
    /// </summary>
    private const uint LOCALE_IDEFAULTANSICODEPAGE = 0x00001004;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetLocaleInfo(uint Locale, uint LCType, char[] lpLCData, int cchData);
    public Encoding Encoding
    {
        get
        {
            if (encoding != null)
            {
                return encoding;
            }
            // Registers the code-page provider so Encoding.GetEncoding can return legacy Windows
            // code pages on .NET; without it those encodings are not found.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var settings = ConfigurationManager.AppSettings;
            if (settings["Encoding"] != null)
            {
                // The value is an encoding name; an unknown name throws here, and a found encoding
                // is cached in the field for later reads.
                encoding = Encoding.GetEncoding(settings["Encoding"]);
            }
            else
            {
                encoding = DefaultEncoding;
            }
            return encoding;
        }
        set { encoding = value; }
    }

    private Encoding encoding;

    public Encoding DefaultEncoding
    {
        get
        {
            try
            {
                // GetLocaleInfo's count includes the terminating null, so cchData - 1 drops it: a
                // reply of "1252" plus null gives cchData 5 and Encoding.GetEncoding(1252). A zero
                // count or any exception, such as kernel32 being unavailable, falls back to
                // Encoding.Default.
                uint lcid = GetSystemDefaultLCID();
                char[] buffer = new char[10];
                int cchData = GetLocaleInfo(lcid, LOCALE_IDEFAULTANSICODEPAGE, buffer, buffer.Length);
                if (cchData > 0)
                {
                    return Encoding.GetEncoding(int.Parse(new string(buffer, 0, cchData - 1)));
                }
                _logger.LogWarning("Could not get system encoding");
                return Encoding.Default;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Could not get system encoding");
                return Encoding.Default;
            }
        }
    }

    public virtual Task Init()
    {
        // CreateDirectory does nothing when the folder already exists, so Init can run on every
        // start.
        Directory.CreateDirectory(ConfigSavePath);

        string folder = Path.Combine(ConfigSavePath, COMMON_FOLDER);
        Directory.CreateDirectory(folder);

        try
        {
            Config = LoadConfig(ConfigSavePath);
            // A stored public key means the server starts OFFLINE on the saved config; without one
            // it stays INITIAL until the cloud answers.
            State = Config.PublicKey == null ? ConfigState.INITIAL : ConfigState.OFFLINE;
        }
        catch (FileNotFoundException)
        {
            _logger.LogWarning("Init configuration");
            // A missing or unreadable config.json leaves an empty config and leaves State
            // unchanged, so LoadFromCloud still runs.
            Config = new CloudConfig();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Could not load configuration");
            Config = new CloudConfig();
        }

        // The returned task ends when the cloud load ends; LoadFromCloud catches only WebException
        // and handles unsuccessful responses, so any other exception faults this task.
        return Task.Run(() =>
        {
            LoadFromCloud();
        });
    }

    public void Save()
    {
        Save(Config, ConfigSavePath);
    }

    public void LoadFromCloud()
    {
        try
        {
            _logger.LogDebug("Load config from " + CloudConfigApi);
            var request = new RestRequest(CloudConfigApi, Method.Get);

            // if customerId is not set, it will be filtered by auth-token on cloud (JWT)
            if (Config != null && Config.CustomerId != null)
            {
                request.AddUrlSegment("customer", Config.CustomerId.Value);
            }

            var response = _restClient.Execute(request);

            if (!response.IsSuccessful)
            {
                // The transport error message is preferred over the HTTP status; Config and State
                // stay as they were.
                string error = string.IsNullOrEmpty(response.ErrorMessage) ? $"{response.StatusCode} {response.StatusDescription}" : response.ErrorMessage;
                _logger.LogError("Could not load configuration from cloud. " + error);
                return;
            }

            var json = JObject.Parse(response.Content);

            // The old Config is replaced whole: CustomerId is carried over because the response
            // does not supply it, uploadEndpoint fills TusioServer, and a missing JSON key yields
            // null.
            Config = new CloudConfig
            {
#pragma warning disable CS8604 // Possible null reference argument.

                PublicKey = json.Value<string>("publicKey"),
                CustomerId = Config?.CustomerId,
                TusioServer = json.Value<string>("uploadEndpoint"),
                ApiEndpoint = json.Value<string>("apiEndpoint"),
                ParseEndpoint = json.Value<string>("parseEndpoint"),
#pragma warning restore CS8604 // Possible null reference argument.
            };
            // State turns ONLINE before saving, so a failed write is only logged and the new
            // config stays in memory.
            State = ConfigState.ONLINE;
            // Make sure to persist
            try
            {
                Save(Config, ConfigSavePath);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Could not persist config from cloud");
            }
        }
        catch (System.Net.WebException e)
        {
            // A known public key lets the server keep working OFFLINE on the stored config;
            // without one it falls back to INITIAL.
            if (!string.IsNullOrEmpty(Config!.PublicKey))
            {
                State = ConfigState.OFFLINE;
                _logger.LogError(e, "Could not load config from cloud.. switch to offline mode");
            }
            else
            {
                State = ConfigState.INITIAL;
                _logger.LogError(e, "Could not initialize config from cloud");
            }
        }
    }


    public IServiceProvider ServiceProvider()
    {
        return _serviceProvider;
    }

    public string GetDataFilePath(PrintJob printJob)
    {
        // For job 42 of user 7 the path is <save>/7/printjob.42.data; without a UserId it is
        // <save>/common/printjob.42.data. The user folder is not created here. The tmp and json
        // variants differ only in extension.
        return Path.Combine(ConfigSavePath, printJob.UserId.HasValue ? printJob.UserId.ToString() : COMMON_FOLDER, "printjob." + printJob.Id + ".data");
    }
    public string GetTmpFilePath(PrintJob printJob)
    {
        return Path.Combine(ConfigSavePath, printJob.UserId.HasValue ? printJob.UserId.ToString() : COMMON_FOLDER, "printjob." + printJob.Id + ".tmp");
    }

    public string GetMetaFilePath(PrintJob printJob)
    {
        return Path.Combine(ConfigSavePath, printJob.UserId.HasValue ? printJob.UserId.ToString() : COMMON_FOLDER, "printjob." + printJob.Id + ".json");
    }

    public void Save(CloudConfig config, string folder)
    {
        if (!Directory.Exists(folder))
        {
            _logger.LogDebug("Create directory " + folder);
            Directory.CreateDirectory(folder);
        }
        var filePath = Path.Combine(folder, "config.json");

        _logger.LogDebug("Write config to " + filePath);
        // Overwrites the whole file each time; LoadConfig reads it back from the same name.
        File.WriteAllText(filePath, JsonConvert.SerializeObject(config));
    }

    public CloudConfig LoadConfig(string folder)
    {
        string json = File.ReadAllText(Path.Combine(folder, "config.json"));

#pragma warning disable CS8603 // Possible null reference return.
        // A missing file throws FileNotFoundException, which Init treats as a first start; JSON
        // "null" yields null rather than an exception.
        return JsonConvert.DeserializeObject<CloudConfig>(json);
#pragma warning restore CS8603 // Possible null reference return.
    }

    public void Save(MetaData data, string folder)
    {
        if (!Directory.Exists(folder))
        {
            _logger.LogDebug("Create directory " + folder);
            Directory.CreateDirectory(folder);
        }
        var filePath = Path.Combine(folder, "metadata.json");

        _logger.LogDebug("Write metadata to " + filePath);
        File.WriteAllText(filePath, JsonConvert.SerializeObject(data));
    }

    public MetaData LoadMetaData(string folder)
    {
        string raw = File.ReadAllText(Path.Combine(folder, "metadata.json"));
        var metadata = JsonConvert.DeserializeObject<MetaData>(raw);
        // Unlike LoadConfig, a null result, as from JSON "null", is turned into an exception.
        if (metadata == null)
        {
            _logger.LogWarning("metadata.json is corrupted: '{json}'", raw);
            throw new Exception("metadata.json is corrupted");
        }
        return metadata;
    }

    public void Save(PrintJob printJob)
    {
        // Locking the job instance serialises concurrent Save calls for the same job, so their
        // writes to its json file don't overlap.
        lock (printJob)
        {
            string filePath = GetMetaFilePath(printJob);
            _logger.LogDebug("Write print job to " + filePath);
            File.WriteAllText(filePath, JsonConvert.SerializeObject(printJob));
        }
    }

    public PrintJob LoadPrintJob(string path)
    {
#pragma warning disable CS8603 // Possible null reference return; warning will be issued by JSON conversion
        // Expects a full path such as one from GetMetaFilePath; JSON "null" yields null.
        return JsonConvert.DeserializeObject<PrintJob>(File.ReadAllText(path));
#pragma warning restore CS8603 // Possible null reference return.
    }

    /// <summary>
    /// Values start at 1, so the default value 0 matches no named state.
    /// </summary>
    public enum ConfigState
    {
        INITIAL = 1,
        OFFLINE = 2,
        ONLINE = 3
    }
}
