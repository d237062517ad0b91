/*
 * Loads, validates, caches and saves the launcher configuration as indented JSON through the
 * injected file manager. LoadConfigAsync must run first: it either deserializes the file or writes
 * fresh defaults. Until a config is cached, GetConfig and MutateAndSaveConfigAsync throw
 * InvalidOperationException. A lock guards the swaps and copies of the cached config, and a
 * one-slot semaphore keeps file saves from overlapping. Each save goes through
 * WriteConfigAtomicAsync, and successful loads and mutations pass the stored language to the
 * language manager.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.Models;
using Newtonsoft.Json;

namespace LanriNor.Launcher.Services;

public class ConfigManager : IConfigManager
{
    private readonly string _configFilePath;
    private readonly IFileManager _fileManager;
    private readonly ILanguageManager _languageManager;
    private readonly ILogger<ConfigManager> _logger;
    /// <summary>
    /// Guards _currentConfig during short in-memory steps only; C# forbids an await inside a lock,
    /// so file writes happen outside it.
    /// </summary>
    private readonly object _configLock;
    /// <summary>
    /// Created with one slot, so at most one serialize-and-write runs at a time; unlike the lock,
    /// it can be held across the awaited file write.
    /// </summary>
    private readonly SemaphoreSlim _saveSemaphore;
    /// <summary>
    /// Null until LoadConfigAsync or ResetToDefaultsAsync assigns it; GetConfig hands out only
    /// Clone() results of it.
    /// </summary>
    private LauncherConfig? _currentConfig;

    public ConfigManager(
        string configFilePath,
        IFileManager fileManager,
        ILanguageManager languageManager,
        ILogger<ConfigManager> logger)
    {
        // IsNullOrEmpty rejects null and "", but a whitespace-only path passes.
        if (string.IsNullOrEmpty(configFilePath))
            throw new ArgumentException("Configuration file path cannot be empty", nameof(configFilePath));
        
        _configFilePath = configFilePath;
        _fileManager = fileManager ?? throw new ArgumentNullException(nameof(fileManager));
        _languageManager = languageManager ?? throw new ArgumentNullException(nameof(languageManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configLock = new object();
        _saveSemaphore = new SemaphoreSlim(1, 1);
    }

    public async Task<LauncherConfig> LoadConfigAsync()
    {
        try
        {
            // A missing, empty, unparsable, null or wrong-version file ends in
            // ResetToDefaultsAsync, which caches defaults and overwrites the file with them.
            if (!_fileManager.FileExists(_configFilePath))
            {
                _logger.LogInformation("Configuration file not found, creating defaults");
                return await ResetToDefaultsAsync();
            }

            var jsonContent = await _fileManager.ReadAllTextAsync(_configFilePath);
            if (string.IsNullOrEmpty(jsonContent))
            {
                _logger.LogWarning("Configuration file is empty, regenerating defaults");
                return await ResetToDefaultsAsync();
            }

            LauncherConfig? config;
            try
            {
                // Newtonsoft returns null for the literal JSON text null, and the version check
                // below handles that case; malformed JSON raises a JsonException subtype instead.
                config = JsonConvert.DeserializeObject<LauncherConfig>(jsonContent);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Configuration file failed to parse, regenerating defaults");
                return await ResetToDefaultsAsync();
            }

            // Any FormatVersion other than CurrentFormatVersion discards the file and regenerates
            // defaults, without migrating it.
            if (config == null || config.FormatVersion != LauncherConfig.CurrentFormatVersion)
            {
                // config?.FormatVersion logs null when deserialization produced no object.
                _logger.LogWarning("Configuration format mismatch (got {Got}, expected {Expected}), regenerating defaults",
                    config?.FormatVersion, LauncherConfig.CurrentFormatVersion);
                return await ResetToDefaultsAsync();
            }

            // A file that parses but fails validation is not reset: the ArgumentException reaches
            // the outer catch, is logged and rethrown, and the previous cache stays in place.
            ValidateConfig(config);

            lock (_configLock)
            {
                _currentConfig = config;
            }

            // The language switch runs outside the lock, after GetConfig can already see the new
            // config.
            if (_currentConfig != null && !string.IsNullOrEmpty(_currentConfig.Language))
            {
                _languageManager.ChangeLanguage(_currentConfig.Language);
            }

            _logger.LogInformation("Configuration loaded successfully");
            return _currentConfig!;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading configuration");
            throw;
        }
    }

    /// <summary>
    /// Defaults are cached first because SaveConfigInternalAsync serializes whatever _currentConfig
    /// holds. If the save throws, the defaults stay cached and the exception propagates to
    /// LoadConfigAsync.
    /// </summary>
    private async Task<LauncherConfig> ResetToDefaultsAsync()
    {
        lock (_configLock)
        {
            _currentConfig = CreateDefaultConfig();
        }

        await SaveConfigInternalAsync();
        return _currentConfig!;
    }

    public LauncherConfig GetConfig()
    {
        lock (_configLock)
        {
            if (_currentConfig == null)
                throw new InvalidOperationException("Configuration not loaded. Call LoadConfigAsync() first");
            // Returns a copy, so edits a caller makes to it leave the cache alone; persisted
            // changes go through MutateAndSaveConfigAsync.
            return _currentConfig.Clone();
        }
    }

    /// <summary>
    /// The mutator runs twice: first on a copy that is validated and written, then on the cached
    /// config only after the write succeeds. If validation or the write throws, the cache keeps its
    /// old values. The mutator must make the same change on both objects for disk and memory to
    /// agree.
    /// </summary>
    public async Task MutateAndSaveConfigAsync(Action<LauncherConfig> mutator)
    {
        if (mutator == null) throw new ArgumentNullException(nameof(mutator));

        await _saveSemaphore.WaitAsync();
        try
        {
            LauncherConfig snapshot;
            lock (_configLock)
            {
                if (_currentConfig == null)
                    throw new InvalidOperationException("Configuration not loaded. Call LoadConfigAsync() first");
                snapshot = _currentConfig.Clone();
            }

            mutator(snapshot);
            // LastModified is stamped after the mutator runs, so any value the mutator sets is
            // overwritten.
            snapshot.LastModified = DateTime.UtcNow;
            ValidateConfig(snapshot);

            var configJson = JsonConvert.SerializeObject(snapshot, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore
            });
            await WriteConfigAtomicAsync(configJson);
            _logger.LogInformation("Configuration saved successfully");

            string? language;
            lock (_configLock)
            {
                // Second run of the mutator, this time on the live cache; LastModified here is a
                // moment later than the one written to disk.
                mutator(_currentConfig!);
                _currentConfig!.LastModified = DateTime.UtcNow;

                language = _currentConfig!.Language;
            }

            // ChangeLanguage is called after every successful mutation that leaves a non-empty
            // language, even when the language itself did not change.
            if (!string.IsNullOrEmpty(language))
                _languageManager.ChangeLanguage(language);
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    private void ValidateConfig(LauncherConfig config)
    {
        if (config == null)
            throw new ArgumentNullException(nameof(config), "Configuration cannot be null");

        if (config.GameSettings == null)
            throw new ArgumentException("Game settings are required");

        if (config.Network == null)
            throw new ArgumentException("Network settings are required");

        if (config.Network.Timeout <= 0)
            throw new ArgumentException("Network timeout must be positive");

        if (config.Network.RetryCount < 0)
            throw new ArgumentException("Retry count cannot be negative");
    }

    /// <summary>
    /// The default network values (30000 timeout, 3 retries) pass ValidateConfig, which requires a
    /// timeout above 0 and a retry count of 0 or more.
    /// </summary>
    private LauncherConfig CreateDefaultConfig()
    {
        return new LauncherConfig
        {
            FormatVersion = LauncherConfig.CurrentFormatVersion,
            UpdateSettings = new UpdateSettings(),
            WindowSettings = new WindowSettings(),
            LoggingSettings = new LoggingSettings(),
            Network = new NetworkSettings
            {
                Timeout = 30000,
                RetryCount = 3,
                UseSSL = true
            },
            CreatedAt = DateTime.UtcNow,
            LastModified = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Writes the cached config unchanged. The reset path uses it, and it takes the same semaphore
    /// as MutateAndSaveConfigAsync.
    /// </summary>
    private async Task SaveConfigInternalAsync()
    {
        await _saveSemaphore.WaitAsync();
        try
        {
            LauncherConfig configCopy;
            lock (_configLock)
            {
                if (_currentConfig == null)
                    throw new InvalidOperationException("Configuration not loaded. Call LoadConfigAsync() first");
                configCopy = _currentConfig.Clone();
            }

            ValidateConfig(configCopy);

            var configJson = JsonConvert.SerializeObject(configCopy, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore
            });
            await WriteConfigAtomicAsync(configJson);
            _logger.LogInformation("Configuration saved successfully");
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }
    
    // Writes via .tmp-then-rename so a crash mid-write cannot leave truncated JSON.
    private async Task WriteConfigAtomicAsync(string configJson)
    {
        // For config.json the temporary file is config.json.tmp in the same folder, so the move
        // stays within one directory.
        var tempPath = _configFilePath + ".tmp";
        await _fileManager.WriteAllTextAsync(tempPath, configJson);
        try
        {
            // overwrite: true replaces an existing config file; without it, the move throws
            // whenever the target exists.
            File.Move(tempPath, _configFilePath, overwrite: true);
        }
        catch
        {
            // If the move fails, try to clean up the temp file before rethrowing.
            try
            {
                // Delete failures are swallowed so that the caller sees the original move
                // exception from the rethrow below.
                File.Delete(tempPath);
            }
            catch
            {
            }
            throw;
        }
    }
}
