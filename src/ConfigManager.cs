/*
 * Reads and writes two JSON files in the current directory: device_names.json holds device renames
 * plus the visibility and friendly name of each source, and slacmdr_config.json holds the output
 * settings. Every load reads the file again and every save rewrites it whole; nothing is cached
 * here. UpdateDeviceNameMapFromSources merges a fetched source list into the map and adds only
 * entries that are not already present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using static slacmdr.DevialetIpControl;

namespace slacmdr
{
    public class DeviceNameMap
    {
        public Dictionary<string, string> DeviceNames { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> DeviceIds { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by source ID. The list command reads it to hide sources and rename them, and
        /// config source edits it.
        /// </summary>
        public Dictionary<string, SourceConfig> Sources { get; set; } = new Dictionary<string, SourceConfig>();
    }

    public class SourceConfig
    {
        public string? FriendlyName { get; set; }
        /// <summary>
        /// Sources default to visible, so only an explicit false hides them.
        /// </summary>
        public bool IsVisible { get; set; } = true;
    }

    public class ConfigManager
    {
        /// <summary>
        /// These relative paths resolve against the process's current directory, not the folder
        /// that holds the executable.
        /// </summary>
        private static string ConfigFilePath => "device_names.json";
        private static string AppConfigFilePath => "slacmdr_config.json";

        /// <summary>
        /// A missing file, or a file holding JSON null, gives an empty map. A malformed file throws
        /// to the caller.
        /// </summary>
        public static DeviceNameMap LoadDeviceNameMap()
        {
            if (!File.Exists(ConfigFilePath))
            {
                return new DeviceNameMap();
            }

            var json = File.ReadAllText(ConfigFilePath);
            return JsonConvert.DeserializeObject<DeviceNameMap>(json) ?? new DeviceNameMap();
        }

        public static void SaveDeviceNameMap(DeviceNameMap map)
        {
            var json = JsonConvert.SerializeObject(map, Formatting.Indented);
            File.WriteAllText(ConfigFilePath, json);
        }

        /// <summary>
        /// For each source ID not yet in the map, adds a SourceConfig named after the source's
        /// name, or its type when the name is null. Existing entries are left as they are, so edits
        /// the user made survive. Each new device ID is mapped to itself so the file has an entry
        /// ready to rename. The file is saved only when a source list was parsed.
        /// </summary>
        public static void UpdateDeviceNameMapFromSources(string sourcesJson)
        {
            if (string.IsNullOrEmpty(sourcesJson))
                return;

            var deviceMap = LoadDeviceNameMap();
            var sources = JsonConvert.DeserializeObject<Sources>(sourcesJson);

            if (sources?.GetSources() != null)
            {
                foreach (var source in sources.GetSources())
                {
                    if (!string.IsNullOrEmpty(source.SourceId))
                    {
                        if (!deviceMap.Sources.ContainsKey(source.SourceId))
                        {
                            deviceMap.Sources[source.SourceId] = new SourceConfig
                            {
                                FriendlyName = source.Name ?? source.Type,
                                IsVisible = true
                            };
                        }
                    }

                    // Also record unknown DeviceIds
                    if (!string.IsNullOrEmpty(source.DeviceId) && !deviceMap.DeviceIds.ContainsKey(source.DeviceId))
                    {
                        deviceMap.DeviceIds[source.DeviceId] = source.DeviceId;
                    }
                }

                SaveDeviceNameMap(deviceMap);
            }
        }

        // App Configuration Methods
        public static AppConfig LoadAppConfig()
        {
            // A missing file is created with defaults right away, so later loads read it from
            // disk.
            if (!File.Exists(AppConfigFilePath))
            {
                // Create default config file
                var defaultConfig = new AppConfig();
                SaveAppConfig(defaultConfig);
                return defaultConfig;
            }

            try
            {
                var json = File.ReadAllText(AppConfigFilePath);
                // Properties missing from the JSON keep their initializer values. A file that
                // cannot be read or parsed is overwritten with defaults in the catch below.
                return JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();
            }
            catch
            {
                // If corrupted, create new default config
                var defaultConfig = new AppConfig();
                SaveAppConfig(defaultConfig);
                return defaultConfig;
            }
        }

        public static void SaveAppConfig(AppConfig config)
        {
            var json = JsonConvert.SerializeObject(config, Formatting.Indented);
            File.WriteAllText(AppConfigFilePath, json);
        }
    }
}
