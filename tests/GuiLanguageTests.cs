/*
 * Checks that the DE and EN language files under Dorrivan.FtpGUI/Languages answer every
 * section/key pair that the two GUI projects pass as two string literals to GetValue. RepoRoot
 * finds the checkout by walking up from the test binaries to the solution file. The theory loads a
 * MultiLanguageProvider for one language, collects the pairs from the sources with a regular
 * expression, and asks HasValue for each pair.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Dorrivan.MultiLanguage.WPF;
using Xunit;

namespace Dorrivan.Tests
{
    // Verwaltungsprogramm (014/018): die Sprachdateien, die das Programm mitliefert, enthalten jeden Text,
    // den sein Code über den Sprach-Provider abfragt, in jeder Sprache der Sprachumschaltung (DE, EN).
    public class GuiLanguageTests
    {
        private static string RepoRoot()
        {
            DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Moves up one parent at a time until a folder holding Dorrivan.slnx turns up. Past
            // the filesystem root d becomes null, and the assertion then fails the test.
            while (d != null && !File.Exists(Path.Combine(d.FullName, "Dorrivan.slnx")))
                d = d.Parent;
            Assert.NotNull(d);
            return d.FullName;
        }

        [Theory]
        [InlineData("DE", "de")]
        [InlineData("EN", "en")]
        public void LanguageFile_HoldsEveryTextTheProgramAsksFor(string code, string culture)
        {
            string root = RepoRoot();
            var mlp = new MultiLanguageProvider(Path.Combine(root, "Dorrivan.FtpGUI", "Languages"), code);
            Assert.Equal(culture, mlp.CurrentCulture.Name);

            // Only calls whose two arguments are string literals match the pattern, so calls built
            // from variables are not checked. Each pair becomes "section/key", and duplicates are
            // removed.
            var asked = new[] { "Dorrivan.SharedGUI", "Dorrivan.FtpGUI" }
                .SelectMany(p => Directory.GetFiles(Path.Combine(root, p), "*.cs", SearchOption.AllDirectories))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "GetValue\\(\"([^\"]+)\", *\"([^\"]+)\"\\)").Cast<Match>())
                .Select(m => m.Groups[1].Value + "/" + m.Groups[2].Value)
                .Distinct().ToList();
            // This lower bound keeps a wrong root path or a pattern that finds nothing from
            // passing with an empty list.
            Assert.True(asked.Count > 30, "texts found in the code: " + asked.Count);

            var missing = asked.Where(k => !mlp.HasValue(k.Split('/')[0], k.Split('/')[1])).ToList();
            Assert.True(missing.Count == 0, code + " lacks: " + string.Join(", ", missing));
            // For this pair the test expects the section and key joined by a dot.
            Assert.Equal("Allgemein.Unbekannt", mlp.GetValue("Allgemein", "Unbekannt"));
        }
    }
}
