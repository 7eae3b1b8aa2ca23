/*
 * Keeps a process-wide, thread-safe table from a source font family to a substitute family,
 * reached through the single Instance. InitializeDefaultMappings fills it with the Arial, Times
 * New Roman and Courier New families. Register adds or replaces entries, and GetMapping and
 * GetRegisteredFamilies read them.
 */
using System.Collections.Concurrent;

namespace CaldaTra.Server
{
    public sealed class FontSubstitutionMapping(string targetFamilyName)
    {
        public string TargetFamilyName { get; } = targetFamilyName;
    }

    /// <summary>
    /// Source font family -> the family the viewer draws it with.
    /// </summary>
    public sealed class FontSubstitutionRegistry
    {
        public static FontSubstitutionRegistry Instance { get; } = new();

        /// <summary>
        /// Keys compare ignoring case, so "arial" and "ARIAL" both find the Arial entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, FontSubstitutionMapping> _mappings = new(StringComparer.OrdinalIgnoreCase);

        public void Register(string sourceFamilyName, string targetFamilyName)
        {
            // Registering a family again replaces its earlier target.
            _mappings[sourceFamilyName] = new FontSubstitutionMapping(targetFamilyName);
        }

        /// <summary>
        /// Returns a copied list, so later registrations do not change a list already handed out.
        /// </summary>
        public IReadOnlyCollection<string> GetRegisteredFamilies() => _mappings.Keys.ToList();

        /// <summary>
        /// Gives null for a family that was never registered.
        /// </summary>
        public FontSubstitutionMapping? GetMapping(string sourceFamilyName) => _mappings.GetValueOrDefault(sourceFamilyName);
    }

    public static class FontSubstitutionConfiguration
    {
        /// <summary>
        /// Maps the common metric-compatible families onto the Standard 14 families that
        /// FontsCssGenerator declares.
        /// </summary>
        public static void InitializeDefaultMappings()
        {
            var registry = FontSubstitutionRegistry.Instance;
            // Both the plain family name and its PostScript-style name go to the same target, so
            // "ArialMT" and "Arial" both map to Helvetica.
            foreach (var source in new[] { "Arial", "ArialMT" }) registry.Register(source, "Helvetica");
            foreach (var source in new[] { "Times New Roman", "TimesNewRomanPSMT" }) registry.Register(source, "Times-Roman");
            foreach (var source in new[] { "Courier New", "CourierNewPSMT" }) registry.Register(source, "Courier");
        }
    }
}
