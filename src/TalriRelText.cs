/*
 * Loads per-language string tables from an embedded JSON resource once, picks a language from the
 * current UI culture, and returns text for a key with positional placeholders filled in, alongside
 * the assembly's version strings.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace TalriRel.Windows
{
    internal static class TalriRelText
    {
        /// <summary>
        /// Declared before Language because static initializers run in order and Select reads
        /// Catalog.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Catalog = Load();
        private static readonly string Language = Select(CultureInfo.CurrentUICulture);

        // Display version "YY.MM.DD.BB"; the full build (with the +sha) remains for diagnostics.
        public static string FullVersion { get; } = typeof(TalriRelText).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.2.7";

        public static string Version { get; } = FullVersion.Split('+')[0];

        // Keys missing from a translation use English.
        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            using var stream = typeof(TalriRelText).Assembly.GetManifestResourceStream("TalriRel.Windows.catalog.json")!;
            using var document = JsonDocument.Parse(stream);
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
                document.RootElement.GetProperty("locales"))!;
        }

        private static string Select(CultureInfo culture)
        {
            // Takes the first culture or parent found in the catalog; otherwise Chinese maps to
            // zh-Hant or zh-Hans and all else to en, and Get falls back to English if that code is
            // absent.
            for (var current = culture; !string.IsNullOrEmpty(current.Name); current = current.Parent)
                if (Catalog.ContainsKey(current.Name)) return current.Name;
            return culture.TwoLetterISOLanguageName != "zh" ? "en" :
                culture.Name is "zh-TW" or "zh-HK" or "zh-MO" ? "zh-Hant" : "zh-Hans";
        }

        public static string Get(string key, params object[] args)
        {
            // Falls back to English, then to the key itself; a missing en locale makes the indexer
            // throw.
            var text = Catalog.TryGetValue(Language, out var locale) && locale.TryGetValue(key, out var value)
                ? value
                : Catalog["en"].GetValueOrDefault(key, key);
            // Plain replacement, not string.Format: "{0} of {1}" with 3 and 10 gives "3 of 10",
            // and other braces stay.
            for (var index = 0; index < args.Length; index++)
                text = text.Replace("{" + index + "}", Convert.ToString(args[index], CultureInfo.CurrentCulture));
            return text;
        }
    }
}
