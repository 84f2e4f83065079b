/*
 * Finds which known features a build uses by scanning text files for each feature's name. A
 * FeatureChecks subclass supplies the candidate features. FeatureValidator reads the checked files
 * once in its constructor, keeps the names it found, and prints a warning for each found feature
 * that carries a message. Subclasses then ask IsUsed.
 */
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public abstract class FeatureChecks
    {
        public abstract IEnumerable<Feature> Features { get; }
    }

    public class Feature
    {
        public string Name { get; }
        public string Message { get; }

        public Feature(string name, string message = null)
        {
            Name = name;
            Message = message;
        }
    }

    public class FeatureValidator
    {
        readonly HashSet<string> m_UsedFeatures;

        public FeatureValidator(IEnumerable<Feature> allFeatures, IEnumerable<NPath> featureCheckedFiles)
        {
            // Files that do not exist are skipped, so an empty or missing file list marks no
            // feature as used.
            var lines = featureCheckedFiles.Where(f => f.FileExists()).SelectMany(f => f.ReadAllLines()).ToArray();
            // Matching is a plain substring test on each line, so a name found inside a longer
            // word (e.g. "Foo" in "FooBar") also counts as used.
            var used = allFeatures.Where(f => lines.Any(l => l.Contains(f.Name))).ToArray();
            m_UsedFeatures = new HashSet<string>(used.Select(f => f.Name));
            foreach (var feature in used.Where(f => f.Message != null))
                PlayerBuildProgramBase.EmitWarning(feature.Message);
        }

        protected bool IsUsed(string name) => m_UsedFeatures.Contains(name);
    }
}
