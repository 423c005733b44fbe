using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace DiskCloner.Tests
{
    // La fenêtre principale est chargée par XamlReader.Load depuis la ressource DiskCloner.MainWindow.xaml,
    // puis LoadWindow y cherche ses contrôles par nom (FindName) et ses pinceaux/styles (FindResource).
    // Un nom absent ou d'un autre type fait échouer l'ouverture : on le vérifie ici en lisant le XAML comme du XML.
    public class MainWindowXamlTests
    {
        const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

        // Balises XAML acceptées par un transtypage vers une classe de base ; null = tout élément.
        static readonly Dictionary<string, string[]> Accepts = new Dictionary<string, string[]>
        {
            { "DependencyObject", null }, { "UIElement", null }, { "FrameworkElement", null },
            { "Panel", new[] { "Grid", "StackPanel", "DockPanel", "WrapPanel", "UniformGrid", "Canvas" } },
            { "ToggleButton", new[] { "ToggleButton", "CheckBox", "RadioButton" } },
            { "ButtonBase", new[] { "Button", "RepeatButton", "ToggleButton", "CheckBox", "RadioButton" } },
            { "ContentControl", new[] { "Button", "ToggleButton", "CheckBox", "RadioButton", "Label", "ScrollViewer", "GroupBox", "Expander" } },
            { "Decorator", new[] { "Border", "Viewbox" } },
            { "Shape", new[] { "Path", "Rectangle", "Ellipse", "Line", "Polygon", "Polyline" } },
            { "Brush", new[] { "SolidColorBrush", "LinearGradientBrush", "RadialGradientBrush" } },
        };

        static bool Fits(string cast, string tag)
        {
            string[] ok;
            if (Accepts.TryGetValue(cast, out ok)) return ok == null || ok.Contains(tag);
            return cast == tag;
        }

        static Stream Resource(string name)
        {
            return typeof(DiskCloner.DiskInfo).Assembly.GetManifestResourceStream(name);
        }

        static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "DiskCloner.sln"))) dir = dir.Parent;
            Assert.True(dir != null, "DiskCloner.sln introuvable au-dessus de " + AppDomain.CurrentDomain.BaseDirectory);
            return dir.FullName;
        }

        [Fact]
        public void EveryNameAndResourceTheCodeLooksUpIsInTheXamlWithAFittingType()
        {
            XDocument doc;
            using (Stream s = Resource("DiskCloner.MainWindow.xaml"))
            {
                Assert.NotNull(s);
                doc = XDocument.Load(s);
            }
            Assert.Equal("Window", doc.Root.Name.LocalName);
            Assert.Null(doc.Root.Attribute(XName.Get("Class", XamlNs)));

            // Noms de la portée de la fenêtre (pas ceux des modèles) et clés des ressources de la fenêtre.
            var names = new Dictionary<string, string>();
            foreach (XElement e in doc.Descendants())
            {
                XAttribute n = e.Attribute(XName.Get("Name", XamlNs));
                if (n == null || e.Ancestors().Any(a => a.Name.LocalName.EndsWith("Template") || a.Name.LocalName == "Style")) continue;
                Assert.False(names.ContainsKey(n.Value), "nom en double : " + n.Value);
                names[n.Value] = e.Name.LocalName;
            }
            var keys = doc.Root.Elements().Where(e => e.Name.LocalName == "Window.Resources").Elements()
                .Where(e => e.Attribute(XName.Get("Key", XamlNs)) != null)
                .ToDictionary(e => e.Attribute(XName.Get("Key", XamlNs)).Value, e => e.Name.LocalName);

            const string win = @"(?:Program\.)?_window\.";
            var castName = new Regex(@"\(\s*([\w.]+)\s*\)\s*" + win + @"FindName\(\s*""(\w+)""\s*\)");
            var asName = new Regex(win + @"FindName\(\s*""(\w+)""\s*\)\s+as\s+([\w.]+)");
            var castKey = new Regex(@"\(\s*([\w.]+)\s*\)\s*" + win + @"FindResource\(\s*""(\w+)""\s*\)");
            var anyKey = new Regex(win + @"FindResource\(([^()]*)\)");
            var lookups = new List<Tuple<string, string, string, bool>>();   // fichier, nom, type, ressource ?
            foreach (string file in Directory.GetFiles(Path.Combine(RepoRoot(), "src"), "*.cs", SearchOption.AllDirectories))
            {
                string code = File.ReadAllText(file);
                string rel = file.Substring(RepoRoot().Length + 1);
                foreach (Match m in castName.Matches(code)) lookups.Add(Tuple.Create(rel, m.Groups[2].Value, m.Groups[1].Value, false));
                foreach (Match m in asName.Matches(code)) lookups.Add(Tuple.Create(rel, m.Groups[1].Value, m.Groups[2].Value, false));
                foreach (Match m in castKey.Matches(code)) lookups.Add(Tuple.Create(rel, m.Groups[2].Value, m.Groups[1].Value, true));
                foreach (Match m in anyKey.Matches(code))
                    foreach (Match k in Regex.Matches(m.Groups[1].Value, @"""(\w+)"""))
                        lookups.Add(Tuple.Create(rel, k.Groups[1].Value, (string)null, true));
            }
            Assert.True(lookups.Count(l => !l.Item4) > 100, "trop peu de FindName trouvés : " + lookups.Count(l => !l.Item4));

            var problems = new List<string>();
            foreach (var l in lookups)
            {
                Dictionary<string, string> scope = l.Item4 ? keys : names;
                string tag;
                if (!scope.TryGetValue(l.Item2, out tag))
                    problems.Add(l.Item1 + " : " + (l.Item4 ? "ressource" : "nom") + " « " + l.Item2 + " » absent du XAML");
                else if (l.Item3 != null && !Fits(l.Item3.Split('.').Last(), tag))
                    problems.Add(l.Item1 + " : « " + l.Item2 + " » est un " + tag + ", le code attend un " + l.Item3);
            }
            Assert.True(problems.Count == 0, string.Join("\n", problems.Distinct()));
        }

        [Fact]
        public void IconsAndHelpPageAreEmbedded()
        {
            foreach (string name in new[] { "DiskCloner.emblem.png", "DiskCloner.logo.png", "DiskCloner.aide.html" })
            {
                using (Stream s = Resource(name))
                {
                    Assert.True(s != null && s.Length > 0, name + " absent ou vide");
                    var head = new byte[4];
                    s.Read(head, 0, 4);
                    if (name.EndsWith(".png")) Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head);
                }
            }
        }
    }
}
