/*
 * Checks the Android client's resources the way its resource build would, without building it, by
 * reading the client folder found above the test binaries. Resource references are gathered from
 * the C# sources and from every XML file. Each reference is looked up by kind: ids in "@+id/"
 * declarations, file kinds in the resource file names, and value kinds in the named elements of
 * XML roots. The other tests load each XML file and check file names for allowed characters and
 * for clashes once lowercased. The static paths are set once when the class loads, so every test
 * needs a dorvefen.android.client folder in some ancestor of the base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace dorvefen.Tests.Android
{
    /// <summary>
    /// The Android client is not built here, so these checks do what the Android
    /// resource build would: each resource its code and resources name exists, and each XML file parses.
    /// </summary>
    public class AndroidResourcesTests
    {
        private static readonly string Client = FindClient();
        private static readonly string Res = Path.Combine(Client, "Resources");

        // Resource class kinds of the C# code and "@kind/" of the XML, by folder (file resources)...
        private static readonly Dictionary<string, string> Folders = new Dictionary<string, string>
        {
            ["Layout"] = "layout", ["Menu"] = "menu", ["Drawable"] = "drawable", ["Mipmap"] = "mipmap",
            ["Animation"] = "anim", ["Xml"] = "xml", ["layout"] = "layout", ["menu"] = "menu",
            ["drawable"] = "drawable", ["mipmap"] = "mipmap", ["anim"] = "anim", ["xml"] = "xml",
        };

        // ...and by element of the values files.
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>
        {
            ["Color"] = "color", ["Dimension"] = "dimen", ["String"] = "string", ["Boolean"] = "bool", ["Style"] = "style",
            ["color"] = "color", ["dimen"] = "dimen", ["string"] = "string", ["bool"] = "bool", ["style"] = "style",
        };

        private static string FindClient()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs one parent at a time from the test output folder until it reaches the folder
            // that holds the client directory.
            while (!Directory.Exists(Path.Combine(dir.FullName, "dorvefen.android.client")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "dorvefen.android.client");
        }

        private static IEnumerable<string> XmlFiles() =>
            Directory.GetFiles(Res, "*.xml", SearchOption.AllDirectories).Append(Path.Combine(Client, "AndroidManifest.xml"));

        /// <summary>
        /// Keeps the parent folder name only up to its first dash, so qualifiers fall away:
        /// "drawable-hdpi" gives "drawable" and "values-fr" gives "values".
        /// </summary>
        private static string Folder(string file) => Path.GetFileName(Path.GetDirectoryName(file)).Split('-')[0];

        [Fact]
        public void EveryResourceTheClientNamesExists()
        {
            // Resource.Designer.cs is left out so that the fields it declares are not read back as
            // references.
            var code = Directory.GetFiles(Path.Combine(Client, "src"), "*.cs", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f) != "Resource.Designer.cs").Select(File.ReadAllText);
            // "Resource.Kind.Name" only counts when no word character or dot comes before it, and
            // "@kind/name" is read from both code and XML. Dots in names become underscores,
            // matching the Resource class: "@style/Theme.App" gives ("style", "Theme_App").
            // Styleable entries and AppCompat's "abc_" names are skipped, and Distinct reports
            // each pair once.
            var references = code.SelectMany(c => Regex.Matches(c, @"(?<![\w.])Resource\.(\w+)\.(\w+)"))
                .Concat(code.Concat(XmlFiles().Select(File.ReadAllText)).SelectMany(c => Regex.Matches(c, @"@(\w+)/([\w.]+)")))
                .Select(m => (Kind: m.Groups[1].Value, Name: m.Groups[2].Value.Replace('.', '_')))
                .Where(r => r.Kind != "Styleable" && !r.Name.StartsWith("abc_")) // abc_*: AppCompat's own
                .Distinct();

            // Each file becomes "folder/name up to the first dot", so "drawable-hdpi/icon.9.png"
            // is stored as "drawable/icon".
            var files = Directory.GetFiles(Res, "*", SearchOption.AllDirectories)
                .Select(f => Folder(f) + "/" + Path.GetFileName(f).Split('.')[0]).ToHashSet();
            var xml = XmlFiles().Select(XDocument.Load).ToList();
            // An id counts as declared if any attribute in any XML file is exactly "@+id/name",
            // whatever the file.
            var ids = xml.SelectMany(d => d.Descendants().Attributes())
                .Select(a => Regex.Match(a.Value, @"^@\+id/(\w+)$")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToHashSet();
            // Named children of every root are keyed "element/name", with dots turned into
            // underscores: <dimen name="margin.small"> gives "dimen/margin_small".
            var values = xml.SelectMany(d => d.Root.Elements()).Where(e => e.Attribute("name") != null)
                .Select(e => e.Name.LocalName + "/" + e.Attribute("name").Value.Replace('.', '_')).ToHashSet();

            // A kind found in neither map makes the last operand false, so the reference is
            // reported as missing. For example, "Attribute.x" is always reported.
            var missing = references.Where(r => !(r.Kind is "Id" or "id" ? ids.Contains(r.Name)
                : Folders.TryGetValue(r.Kind, out var folder) ? files.Contains(folder + "/" + r.Name)
                : Values.TryGetValue(r.Kind, out var element) && values.Contains(element + "/" + r.Name)));
            Assert.Empty(missing.Select(r => r.Kind + "." + r.Name));
        }

        [Fact]
        public void EveryResourceXmlFileIsWellFormed()
        {
            var broken = new List<string>();
            // Every failure is collected instead of stopping at the first one, so a single run
            // lists each broken file with the parser's message.
            foreach (var file in XmlFiles())
            {
                try
                {
                    XDocument.Load(file);
                }
                catch (System.Xml.XmlException e)
                {
                    broken.Add(file + ": " + e.Message);
                }
            }
            Assert.Empty(broken);
        }

        [Fact]
        public void ResourceFileNamesAreValidOnceLowercased()
        {
            // The Android build lowercases file names (keeping their case in the Resource class), then
            // allows only a-z, 0-9 and _ before the extension, one name per folder.
            var names = Directory.GetFiles(Res, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetFileName(Path.GetDirectoryName(f)) + "/" + Path.GetFileName(f).Split('.')[0]).ToList();
            // Only the part before the first dot is checked, so "ic-menu.png" fails on its dash.
            Assert.DoesNotContain(names, n => !Regex.IsMatch(n.Split('/')[1], "^[A-Za-z0-9_]+$"));
            // Here the full folder name is kept, qualifier included, so "drawable/Icon" and
            // "drawable/icon" clash but "drawable-hdpi/icon" and "drawable/icon" do not.
            Assert.Empty(names.GroupBy(n => n.ToLowerInvariant()).Where(g => g.Count() > 1).Select(g => g.Key));
        }
    }
}
