/*
 * Sends console output through switches in the app config: debug lines, HTTP lines and colors each
 * depend on one setting. The config is read once, on first use, and cached. RefreshConfig must be
 * called after a change is saved, or output keeps following the old values. Colored writes set the
 * foreground color for one line and restore the previous color in a finally block, so an exception
 * while writing does not leave the console recolored.
 */
using System;

namespace slacmdr
{
    public static class ConsoleHelper
    {
        private static AppConfig? _config;
        /// <summary>
        /// Loaded on first access. Because LoadAppConfig creates the file when it is absent, the
        /// first filtered or colored write may create slacmdr_config.json.
        /// </summary>
        private static AppConfig Config => _config ??= ConfigManager.LoadAppConfig();

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void Write(string message)
        {
            Console.Write(message);
        }

        public static void WriteLineDebug(string message)
        {
            // Printed only while debug output is on; this is on by default.
            if (Config.EnableDebugOutput)
            {
                Console.WriteLine(message);
            }
        }

        public static void WriteLineReturn(string message)
        {
            if (Config.EnableColorOutput)
            {
                var originalColor = Console.ForegroundColor;
                try
                {
                    // The stored name is turned into a color at each write, so an unknown name
                    // prints in blue rather than failing.
                    Console.ForegroundColor = ParseColor(Config.ReturnValueColor);
                    Console.WriteLine(message);
                }
                finally
                {
                    Console.ForegroundColor = originalColor;
                }
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        public static void WriteLineHttp(string message)
        {
            // Printed only when verbose logging is on; this is off by default.
            if (Config.EnableVerboseLogging)
            {
                Console.WriteLine(message);
            }
        }

        public static void WriteLineError(string message)
        {
            if (Config.EnableColorOutput)
            {
                var originalColor = Console.ForegroundColor;
                try
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(message);
                }
                finally
                {
                    Console.ForegroundColor = originalColor;
                }
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        public static void WriteLineSuccess(string message)
        {
            if (Config.EnableColorOutput)
            {
                var originalColor = Console.ForegroundColor;
                try
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine(message);
                }
                finally
                {
                    Console.ForegroundColor = originalColor;
                }
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        public static void WriteLineWarning(string message)
        {
            if (Config.EnableColorOutput)
            {
                var originalColor = Console.ForegroundColor;
                try
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(message);
                }
                finally
                {
                    Console.ForegroundColor = originalColor;
                }
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        public static void RefreshConfig()
        {
            // Rereads the file and replaces the cached copy; the config commands call this after
            // each save.
            _config = ConfigManager.LoadAppConfig();
        }

        private static ConsoleColor ParseColor(string colorName)
        {
            // Matching ignores case, and both spellings of gray are accepted. For example, "Cyan"
            // gives Cyan, and "orange" falls through to Blue.
            return colorName.ToLowerInvariant() switch
            {
                "blue" => ConsoleColor.Blue,
                "red" => ConsoleColor.Red,
                "green" => ConsoleColor.Green,
                "yellow" => ConsoleColor.Yellow,
                "cyan" => ConsoleColor.Cyan,
                "magenta" => ConsoleColor.Magenta,
                "white" => ConsoleColor.White,
                "gray" or "grey" => ConsoleColor.Gray,
                "darkblue" => ConsoleColor.DarkBlue,
                "darkred" => ConsoleColor.DarkRed,
                "darkgreen" => ConsoleColor.DarkGreen,
                "darkyellow" => ConsoleColor.DarkYellow,
                "darkcyan" => ConsoleColor.DarkCyan,
                "darkmagenta" => ConsoleColor.DarkMagenta,
                "darkgray" or "darkgrey" => ConsoleColor.DarkGray,
                _ => ConsoleColor.Blue // Default fallback
            };
        }
    }

    /// <summary>
    /// The initializer values are the defaults used for a new file, for a reset, and for any
    /// property missing from the JSON.
    /// </summary>
    public class AppConfig
    {
        public bool EnableDebugOutput { get; set; } = true;
        public bool EnableColorOutput { get; set; } = true;
        public string ReturnValueColor { get; set; } = "Blue";
        public bool EnableVerboseLogging { get; set; } = false;
    }
}
