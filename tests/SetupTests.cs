/*
 * Checks the built setup exe from outside. The first test opens its embedded payload.zip and loads
 * the uninstaller stored inside it to compare resource lists. The second parses the embedded
 * Setup.xaml for required element names, element types and brush keys.
 */
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

public class SetupTests
{
    /// <summary>
    /// Both the setup exe and the uninstaller must embed all four of these.
    /// </summary>
    static readonly string[] WindowResources = { "Setup.xaml", "Inter.ttf", "logo.png", "LICENSE.txt" };

    // A net48 exe loads here for its metadata and resources, though none of its code can run.
    static Assembly Setup() =>
        Assembly.LoadFile(Path.Combine(AppContext.BaseDirectory, "Garroria Object Builder Setup.exe"));

    [Fact]
    public void SetupCarriesTheAppAndAnUninstallerWithoutPayload()
    {
        Assembly setup = Setup();
        // Assert.Subset takes the superset first, so extra resources are allowed but these five
        // must be present.
        Assert.Subset(setup.GetManifestResourceNames().ToHashSet(), WindowResources.Append("payload.zip").ToHashSet());

        using var zip = new ZipArchive(setup.GetManifestResourceStream("payload.zip")!);
        Assert.NotNull(zip.GetEntry("Garroria Object Builder.exe"));
        var bytes = new MemoryStream();
        // The entry is buffered into memory because Assembly.Load takes bytes, not a stream; a
        // missing entry throws here and fails the test.
        using (Stream s = zip.GetEntry("Uninstall Garroria Object Builder.exe")!.Open()) s.CopyTo(bytes);
        string[] names = Assembly.Load(bytes.ToArray()).GetManifestResourceNames();
        Assert.Subset(names.ToHashSet(), WindowResources.ToHashSet());
        // The uninstaller shares the window resources but must not carry the payload.
        Assert.DoesNotContain("payload.zip", names);
    }

    [Fact]
    public void WindowHoldsEveryNamedElementTheCodeLooksUp()
    {
        XDocument xaml;
        using (Stream s = Setup().GetManifestResourceStream("Setup.xaml")!) xaml = XDocument.Load(s);
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // ToDictionary throws on a repeated x:Name, so duplicate names also fail the test.
        var named = xaml.Descendants().Where(e => e.Attribute(x + "Name") != null)
                        .ToDictionary(e => (string)e.Attribute(x + "Name")!);

        var types = new Dictionary<string, string>
        {
            ["Side"] = "Border", ["Logo"] = "Image", ["Steps"] = "StackPanel", ["VersionText"] = "TextBlock",
            ["DragArea"] = "Border", ["CloseBtn"] = "Button",
            ["WelcomeTitle"] = "TextBlock", ["UpgradeNote"] = "TextBlock", ["LicenceText"] = "TextBlock", ["Accept"] = "CheckBox",
            ["Folder"] = "TextBox", ["Browse"] = "Button", ["SpaceText"] = "TextBlock",
            ["Desktop"] = "CheckBox", ["StartMenu"] = "CheckBox", ["Associate"] = "CheckBox",
            ["ProgressTitle"] = "TextBlock", ["ProgressBody"] = "TextBlock", ["Bar"] = "ProgressBar",
            ["PercentText"] = "TextBlock", ["FileText"] = "TextBlock",
            ["DoneTitle"] = "TextBlock", ["DoneBody"] = "TextBlock", ["Launch"] = "CheckBox", ["RemoveData"] = "CheckBox",
            ["ErrorText"] = "TextBlock", ["BackBtn"] = "Button", ["NextBtn"] = "Button", ["CancelBtn"] = "Button",
        };
        // Adds Dot0 to Dot4 as Border and Step0 to Step4 as TextBlock.
        for (int i = 0; i < 5; i++) { types["Dot" + i] = "Border"; types["Step" + i] = "TextBlock"; }
        foreach (var (name, type) in types)
        {
            Assert.True(named.ContainsKey(name), name + " is missing");
            // Compares the literal XAML tag, so the same name on another control type fails.
            Assert.Equal(type, named[name].Name.LocalName);
        }
        // Show walks every page and sets each one's Visibility, so any element will do.
        foreach (string page in new[] { "PageWelcome", "PageLicence", "PageOptions", "PageProgress", "PageDone", "PageRemove" })
            Assert.True(named.ContainsKey(page), page + " is missing");

        // The uninstaller hides Step3 and Step4 through their Parent, so each step needs a row of its own.
        for (int i = 0; i < 5; i++)
            Assert.NotSame(named["Steps"], named["Step" + i].Parent);
        // Compared as raw attribute text, so "1000.0" would fail.
        Assert.Equal("1000", (string?)named["Bar"].Attribute("Maximum"));

        XNamespace wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        // Window.Resources must be a direct child of the root; if absent, Element returns null and
        // Elements throws.
        var brushes = xaml.Root!.Element(wpf + "Window.Resources")!.Elements(wpf + "SolidColorBrush")
                          .Select(b => (string?)b.Attribute(x + "Key"));
        // Brush keys are the superset here, so extra brushes are allowed.
        Assert.Subset(brushes.ToHashSet(), new HashSet<string?> { "Accent", "Line", "Muted", "Text2" });
    }
}
