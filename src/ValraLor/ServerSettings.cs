/*
 * Builds the server's read-only configuration once at startup, taking most settings from an
 * environment variable first, then the JSON settings file, then a built-in default. Load resolves
 * the data directory first because the settings file and every relative file path are anchored to
 * it. It then reads and checks ports, flags, URLs and paths through small Read and Resolve
 * helpers, which throw InvalidDataException on unusable values. Two private classes give the raw
 * JSON its shape, and transcription options are converted and range-checked on their own. Load
 * ends by creating the data and log directories, so callers can write there straight away.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValraLor;

internal sealed class ServerSettings
{
    /// <summary>
    /// Fallbacks used both when the JSON omits a port and when it sets one to 0; the three defaults
    /// differ, so they pass the clash checks in Load.
    /// </summary>
    private const int DefaultMainPort         = 8888;
    private const int DefaultAudioPort        = 8889;
    private const int DefaultWebGatewayPort   = 8890;
    /// <summary>
    /// Used when neither FSRDP_LOG_RETENTION_DAYS nor the file's LogRetentionDays is set.
    /// </summary>
    public const  int DefaultLogRetentionDays = 30;
    /// <summary>
    /// Inclusive upper bound in ReadLogRetentionDays, about ten years; the lower bound is 0, which
    /// means logs are kept forever.
    /// </summary>
    private const int MaxLogRetentionDays     = 3650;

    /// <summary>
    /// Absolute path after variable expansion; Load creates it before returning.
    /// </summary>
    public required string DataDirectory { get; init; }
    public required string ConfigurationPath { get; init; }
    public required string CertificatePath { get; init; }
    public required string CertificatePassword { get; init; }
    /// <summary>
    /// Empty string when no gateway certificate path was configured; otherwise an absolute path
    /// resolved against DataDirectory.
    /// </summary>
    public required string WebGatewayCertificatePath { get; init; }
    public required string WebGatewayCertificatePassword { get; init; }
    public required string LicensePath { get; init; }
    public required string InstanceIdPath { get; init; }
    public required string LogDirectory { get; init; }
    /// <summary>
    /// 0 keeps logs forever; otherwise a value from 1 to 3650 days.
    /// </summary>
    public int LogRetentionDays { get; init; }
    public required string Secret { get; init; }
    public int MainPort { get; init; }
    public int AudioPort { get; init; }
    public bool WebGatewayEnabled { get; init; }
    /// <summary>
    /// Checked for clashes with MainPort and AudioPort only when WebGatewayEnabled is true, so a
    /// disabled gateway may repeat one of their numbers.
    /// </summary>
    public int WebGatewayPort { get; init; }
    /// <summary>
    /// This and the other URL properties hold either an empty string or the normalized absolute
    /// http(s) form produced by ReadAbsoluteHttpUrl.
    /// </summary>
    public required string WebViewerUrl { get; init; }
    public required string ImprintUrl { get; init; }
    public required string PrivacyPolicyUrl { get; init; }
    public required string TermsUrl { get; init; }
    /// <summary>
    /// Non-empty only when TermsUrl is non-empty as well, because Load rejects the other
    /// combination.
    /// </summary>
    public required string TermsUrlEnglish { get; init; }
    public bool DemoModeEnabled { get; init; }
    public bool DebugMessages { get; init; }
    public bool DevelopmentMode { get; init; }
    public required TranscriptionSettings Transcription { get; init; }

    /// <summary>
    /// A non-null argument wins over FSRDP_DATA_DIR even if it is blank, and a blank value then
    /// falls back to the platform default. Throws InvalidDataException on malformed JSON, bad or
    /// clashing ports, unreadable booleans, non-http(s) URLs, and out-of-range retention or
    /// transcription values.
    /// </summary>
    public static ServerSettings Load(string? dataDirectoryOverride = null)
    {
        var dataDirectory    = ResolveDirectory(dataDirectoryOverride
                                                ?? Environment.GetEnvironmentVariable("FSRDP_DATA_DIR"),
                                                GetDefaultDataDirectory());
        // The settings file path is resolved against the data directory, so a relative
        // FSRDP_CONFIG_PATH such as "conf/a.json" lands inside it; a blank one means
        // appsettings.json there.
        var configurationPath = ResolvePath(dataDirectory,
                                            Environment.GetEnvironmentVariable("FSRDP_CONFIG_PATH"),
                                            "appsettings.json");
        var configured       = LoadSettingsFile(configurationPath);

        // Both ports must be resolved before the clash checks below, and main and audio must
        // differ even when the gateway is off.
        var mainPort  = ReadPortOverride("FSRDP_MAIN_PORT", configured.MainPort, DefaultMainPort);
        var audioPort = ReadPortOverride("FSRDP_AUDIO_PORT", configured.AudioPort, DefaultAudioPort);

        if (mainPort == audioPort)
        {
            throw new InvalidDataException("MainPort and AudioPort must use different TCP ports.");
        }

        var webGatewayEnabled = ReadBooleanOverride("FSRDP_WEB_GATEWAY_ENABLED", configured.WebGatewayEnabled);
        var webGatewayPort    = ReadPortOverride("FSRDP_WEB_PORT", configured.WebGatewayPort, DefaultWebGatewayPort);
        var demoModeEnabled   = ReadBooleanOverride("FSRDP_DEMO_MODE_ENABLED", configured.DemoModeEnabled);

        if (webGatewayEnabled)
        {
            if (webGatewayPort == mainPort || webGatewayPort == audioPort)
            {
                throw new InvalidDataException(
                    "WebGatewayPort must use a different TCP port than MainPort and AudioPort.");
            }
        }

        var termsUrl = ReadAbsoluteHttpUrl("FSRDP_TERMS_URL", configured.TermsUrl, "TermsUrl");
        var termsUrlEnglish = ReadAbsoluteHttpUrl("FSRDP_TERMS_URL_EN", configured.TermsUrlEnglish, "TermsUrl_en");

        // An English ToS copy would be orphaned unless a (possibly overridden) primary ToS URL exists.
        if (termsUrl.Length == 0 && termsUrlEnglish.Length > 0)
        {
            throw new InvalidDataException("TermsUrl_en requires TermsUrl to be set as well.");
        }

        // Each path takes the environment variable when it is set, even if blank, and the file
        // value otherwise; a blank result then falls back to the default file name inside the data
        // directory.
        var settings = new ServerSettings
        {
            DataDirectory     = dataDirectory,
            ConfigurationPath = configurationPath,
            MainPort          = mainPort,
            AudioPort         = audioPort,
            WebGatewayEnabled = webGatewayEnabled,
            WebGatewayPort    = webGatewayPort,
            WebViewerUrl      = ReadAbsoluteHttpUrl("FSRDP_WEB_VIEWER_URL", configured.WebViewerUrl, "WebViewerUrl"),
            ImprintUrl        = ReadAbsoluteHttpUrl("FSRDP_IMPRINT_URL", configured.ImprintUrl, "ImprintUrl"),
            PrivacyPolicyUrl  = ReadAbsoluteHttpUrl("FSRDP_PRIVACY_URL", configured.PrivacyPolicyUrl, "PrivacyPolicyUrl"),
            TermsUrl          = termsUrl,
            TermsUrlEnglish   = termsUrlEnglish,
            DemoModeEnabled   = demoModeEnabled,
            Secret            = "<SERVER_SECRET>",
            CertificatePath       = ResolvePath(dataDirectory,
                                                Environment.GetEnvironmentVariable("FSRDP_CERT_PATH")
                                                ?? configured.CertificatePath,
                                                "cert.pfx"),
            CertificatePassword   = ReadStringOverride("FSRDP_CERT_PASSWORD",
                                                       configured.CertificatePassword),
            WebGatewayCertificatePath = ResolveOptionalWebGatewayCertificatePath(
                dataDirectory,
                Environment.GetEnvironmentVariable("FSRDP_WEB_CERT_PATH")
                ?? configured.WebGatewayCertificatePath),
            WebGatewayCertificatePassword = ReadStringOverride("FSRDP_WEB_CERT_PASSWORD",
                                                               configured.WebGatewayCertificatePassword),
            LicensePath           = ResolvePath(dataDirectory,
                                                Environment.GetEnvironmentVariable("FSRDP_LICENSE_PATH")
                                                ?? configured.LicensePath,
                                                "license.fsrdp"),
            InstanceIdPath        = ResolvePath(dataDirectory,
                                                Environment.GetEnvironmentVariable("FSRDP_INSTANCE_ID_PATH")
                                                ?? configured.InstanceIdPath,
                                                "server-instance-id.txt"),
            LogDirectory          = ResolvePath(dataDirectory,
                                                Environment.GetEnvironmentVariable("FSRDP_LOG_DIR")
                                                ?? configured.LogDirectory,
                                                "Logs"),
            LogRetentionDays      = ReadLogRetentionDays(configured.LogRetentionDays),
            DebugMessages         = ReadBooleanOverride("FSRDP_DEBUG", configured.DebugMessages),
            DevelopmentMode       = ReadBooleanOverride("FSRDP_DEV_MODE", configured.DevelopmentMode),
            Transcription         = LoadTranscriptionSettings(configured.Transcription)
        };

        // Runs only after every value has passed its checks, so a failed Load creates no
        // directories; the log directory is created separately because it may resolve outside the
        // data directory.
        Directory.CreateDirectory(settings.DataDirectory);
        Directory.CreateDirectory(settings.LogDirectory);

        return settings;
    }

    /// <summary>
    /// Disabled transcription is returned without range or URL checks, so odd numbers in a disabled
    /// section do not stop startup. Backend, models, BaseUrl and ProxyUrl come only from the file;
    /// only Enabled and ApiKey have environment overrides.
    /// </summary>
    private static TranscriptionSettings LoadTranscriptionSettings(TranscriptionSettingsFile? configured)
    {
        var source = configured ?? new TranscriptionSettingsFile();
        var settings = new TranscriptionSettings
        {
            Enabled                   = ReadBooleanOverride("FSRDP_TRANSCRIPTION_ENABLED", source.Enabled),
            Backend                   = source.Backend?.Trim() ?? "OpenAI",
            ApiKey                    = ReadStringOverride("FSRDP_TRANSCRIPTION_API_KEY", source.ApiKey).Trim(),
            BaseUrl                   = OrDefault(source.BaseUrl, "https://api.openai.com/v1"),
            TranscriptionModel        = OrDefault(source.TranscriptionModel, "gpt-live-transcribe"),
            TranslationModel          = OrDefault(source.TranslationModel, "gpt-4.1-mini"),
            ProxyUrl                  = source.ProxyUrl?.Trim() ?? string.Empty,
            VoiceActivityThresholdRms = source.VoiceActivityThresholdRms,
            PreRollMilliseconds       = source.PreRollMilliseconds,
            UtteranceSilenceMilliseconds = source.UtteranceSilenceMilliseconds
        };

        if (!settings.Enabled)
        {
            return settings;
        }

        // Bounds are inclusive here and in the two checks below: 0 and 32767 both pass, and -1 or
        // 32768 throws.
        if (settings.VoiceActivityThresholdRms is < 0 or > short.MaxValue)
        {
            throw new InvalidDataException("Transcription.VoiceActivityThresholdRms must be between 0 and 32767.");
        }

        if (settings.PreRollMilliseconds is < 0 or > 5000)
        {
            throw new InvalidDataException("Transcription.PreRollMilliseconds must be between 0 and 5000.");
        }

        if (settings.UtteranceSilenceMilliseconds is < 0 or > 10000)
        {
            throw new InvalidDataException("Transcription.UtteranceSilenceMilliseconds must be between 0 and 10000.");
        }

        // The parsed Uri is used only to check the value; the stored BaseUrl keeps its trimmed
        // text as written, unlike the normalized URLs from ReadAbsoluteHttpUrl.
        if (!Uri.TryCreate(settings.BaseUrl, UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme is not ("https" or "http"))
        {
            throw new InvalidDataException("Transcription.BaseUrl must be an absolute http(s) URL.");
        }
        if (settings.ProxyUrl.Length > 0 &&
            (!Uri.TryCreate(settings.ProxyUrl, UriKind.Absolute, out var proxyUri) ||
             proxyUri.Scheme is not ("http" or "https")))
        {
            throw new InvalidDataException("Transcription.ProxyUrl must be empty or an absolute http(s) URL.");
        }
        return settings;
    }

    /// <summary>
    /// A missing file, or one that holds only the JSON literal null, yields the initializer
    /// defaults of ServerSettingsFile. Comments and trailing commas are accepted and key case is
    /// ignored. Only JSON syntax or type errors are wrapped as InvalidDataException; read failures
    /// such as denied access surface unchanged.
    /// </summary>
    private static ServerSettingsFile LoadSettingsFile(string configurationPath)
    {
        if (!File.Exists(configurationPath))
        {
            return new ServerSettingsFile();
        }

        try
        {
            var json = File.ReadAllText(configurationPath);
            return JsonSerializer.Deserialize<ServerSettingsFile>(json, new JsonSerializerOptions
                   {
                       PropertyNameCaseInsensitive = true,
                       ReadCommentHandling         = JsonCommentHandling.Skip,
                       AllowTrailingCommas         = true,
                   })
                ?? new ServerSettingsFile();
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"The server configuration is invalid: {configurationPath}", ex);
        }
    }

    /// <summary>
    /// A non-blank environment value wins and must be plain digits, because NumberStyles.None
    /// rejects signs and spaces: "+80" or " 80" becomes 0 and fails the range check. A configured 0
    /// means the default, so file MainPort 0 with no variable gives 8888.
    /// </summary>
    private static int ReadPortOverride(string environmentName, int configuredPort, int defaultPort)
    {
        var value = Environment.GetEnvironmentVariable(environmentName);
        var port  = string.IsNullOrWhiteSpace(value)
            ? (configuredPort == 0 ? defaultPort : configuredPort)
            : int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

        if (port is < 1 or > 65535)
        {
            throw new InvalidDataException($"{environmentName} must be a port number from 1 to 65535.");
        }

        return port;
    }

    /// <summary>
    /// A null file value (key absent) gives DefaultLogRetentionDays, while an explicit 0 is kept
    /// and means keep forever; environment text that does not parse becomes -1 and throws, so "30d"
    /// is rejected.
    /// </summary>
    private static int ReadLogRetentionDays(int? configuredValue)
    {
        var value = Environment.GetEnvironmentVariable("FSRDP_LOG_RETENTION_DAYS");
        var days  = string.IsNullOrWhiteSpace(value)
            ? configuredValue ?? DefaultLogRetentionDays
            : int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : -1;

        if (days is < 0 or > MaxLogRetentionDays)
        {
            throw new InvalidDataException(
                $"LogRetentionDays ({"FSRDP_LOG_RETENTION_DAYS"}) " +
                $"must be from 0 (keep forever) to {MaxLogRetentionDays}.");
        }

        return days;
    }

    /// <summary>
    /// bool.TryParse accepts true and false in any letter case, so "TRUE" enables, "yes" throws,
    /// and an unset or blank variable keeps the file value.
    /// </summary>
    private static bool ReadBooleanOverride(string environmentName, bool configuredValue)
    {
        var value = Environment.GetEnvironmentVariable(environmentName);
        if (string.IsNullOrWhiteSpace(value))
        {
            return configuredValue;
        }

        if (value is "1" || bool.TryParse(value, out var enabled) && enabled)
        {
            return true;
        }

        if (value is "0" || bool.TryParse(value, out enabled) && !enabled)
        {
            return false;
        }

        throw new InvalidDataException($"{environmentName} must be 0, 1, true, or false.");
    }

    /// <summary>
    /// A non-null environment value, even an empty one, replaces the file value; null from both
    /// sources becomes an empty string.
    /// </summary>
    private static string ReadStringOverride(string environmentName, string? configuredValue)
    {
        return Environment.GetEnvironmentVariable(environmentName) ?? configuredValue ?? string.Empty;
    }

    /// <summary>
    /// Returns Uri.AbsoluteUri rather than the input, so the stored value is normalized: scheme and
    /// host are lowercased and a bare host gains a trailing slash. Blank input yields an empty
    /// string, which means not configured.
    /// </summary>
    private static string ReadAbsoluteHttpUrl(string environmentName, string? configuredValue, string settingName)
    {
        var value = ReadStringOverride(environmentName, configuredValue).Trim();
        if (value.Length == 0) return string.Empty;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri) ||
            (absoluteUri.Scheme != Uri.UriSchemeHttp && absoluteUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidDataException($"{settingName} must be an absolute http:// or https:// URL (was: \"{value}\").");
        }
        return absoluteUri.AbsoluteUri;
    }

    /// <summary>
    /// Whitespace-only values count as missing and get the fallback.
    /// </summary>
    private static string OrDefault(string? value, string fallback)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        return trimmed.Length == 0 ? fallback : trimmed;
    }

    /// <summary>
    /// Non-Windows hosts use a fixed path; Windows uses the machine-wide common application data
    /// folder.
    /// </summary>
    private static string GetDefaultDataDirectory()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "/var/lib/fsrdp-server";
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "ValraLor");
    }

    /// <summary>
    /// Expands %NAME% variables before making the path absolute; a relative value is resolved
    /// against the process's current directory, not against any data directory.
    /// </summary>
    private static string ResolveDirectory(string? configuredPath, string defaultPath)
    {
        var value = string.IsNullOrWhiteSpace(configuredPath) ? defaultPath : configuredPath.Trim();
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(value));
    }

    /// <summary>
    /// Rooted values are kept and relative ones are joined to baseDirectory; for example "Logs"
    /// under /var/lib/fsrdp-server becomes /var/lib/fsrdp-server/Logs.
    /// </summary>
    private static string ResolvePath(string baseDirectory, string? configuredPath, string defaultName)
    {
        var value = string.IsNullOrWhiteSpace(configuredPath) ? defaultName : configuredPath.Trim();
        value = Environment.ExpandEnvironmentVariables(value);
        return Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(baseDirectory, value));
    }

    /// <summary>
    /// Unlike the other paths, a blank value means no gateway certificate and returns an empty
    /// string instead of a default file.
    /// </summary>
    private static string ResolveOptionalWebGatewayCertificatePath(string dataDirectory, string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return ResolvePath(dataDirectory, configuredPath, "webgateway-cert.pfx");
        }

        return string.Empty;
    }

    /// <summary>
    /// Raw JSON shape: initializers supply values for absent keys, which Load then overrides from
    /// environment variables and checks.
    /// </summary>
    private sealed class ServerSettingsFile
    {
        public int MainPort { get; init; } = DefaultMainPort;
        public int AudioPort { get; init; } = DefaultAudioPort;
        public bool WebGatewayEnabled { get; init; }
        public int WebGatewayPort { get; init; } = DefaultWebGatewayPort;
        public bool DemoModeEnabled { get; init; }
        public string WebViewerUrl { get; init; } = string.Empty;
        public string ImprintUrl { get; init; } = string.Empty;
        public string PrivacyPolicyUrl { get; init; } = string.Empty;
        public string TermsUrl { get; init; } = string.Empty;

        [JsonPropertyName("TermsUrl_en")]
        public string TermsUrlEnglish { get; init; } = string.Empty;
        public string CertificatePath { get; init; } = "cert.pfx";
        public string CertificatePassword { get; init; } = string.Empty;
        public string WebGatewayCertificatePath { get; init; } = string.Empty;
        public string WebGatewayCertificatePassword { get; init; } = string.Empty;
        public string LicensePath { get; init; } = "license.fsrdp";
        public string InstanceIdPath { get; init; } = "server-instance-id.txt";
        public string LogDirectory { get; init; } = "Logs";
        /// <summary>
        /// Nullable so that an absent key can be told apart from an explicit 0, which means keep
        /// forever.
        /// </summary>
        public int? LogRetentionDays { get; init; }
        public bool DebugMessages { get; init; }
        public bool DevelopmentMode { get; init; }
        public TranscriptionSettingsFile? Transcription { get; init; }
    }

    /// <summary>
    /// Strings stay null when absent so that LoadTranscriptionSettings can apply its own fallbacks;
    /// the numeric initializers match the defaults in TranscriptionSettings.
    /// </summary>
    private sealed class TranscriptionSettingsFile
    {
        public bool Enabled { get; init; }
        public string? Backend { get; init; }
        public string? ApiKey { get; init; }
        public string? BaseUrl { get; init; }
        public string? TranscriptionModel { get; init; }
        public string? TranslationModel { get; init; }
        public string? ProxyUrl { get; init; }
        public int VoiceActivityThresholdRms { get; init; } = 250;
        public int PreRollMilliseconds { get; init; } = 500;
        public int UtteranceSilenceMilliseconds { get; init; } = 1500;
    }
}
