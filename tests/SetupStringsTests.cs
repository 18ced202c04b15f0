// SetupStrings è statico e lo leggono anche i test di Installer: un test alla volta.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MondiRadio.Setup.Tests;

public class SetupStringsTests
{
    [Fact]
    public void ChosenLanguageOverItalian()
    {
        SetupStrings.Load("en");
        Assert.Equal("Next", SetupStrings.S("setup_next"));
        Assert.Equal("Space required: 12 MB", SetupStrings.S("setup_space", "12 MB"));

        // il tedesco è fra le lingue ma non ha tabella: si legge l'italiano
        SetupStrings.Load("de");
        Assert.Equal("Avanti", SetupStrings.S("setup_next"));
        // A key missing from every table comes back as its name in square brackets.
        Assert.Equal("[setup_nothing]", SetupStrings.S("setup_nothing"));
    }
}
