using CyriLin.Core.Localization;

namespace CyriLin.Tests.Core;

/// <summary>Tests that change or read the global language; they run alone.</summary>
[CollectionDefinition("Language", DisableParallelization = true)]
public sealed class LanguageCollection;

[Collection("Language")]
public class LocalizationTests
{
    [Fact]
    public void Translates_in_English_and_returns_the_Spanish_key_otherwise()
    {
        try
        {
            L.SetLanguage("es");
            Assert.Equal("Otro (código 7)", L.F("Otro (código {0})", 7));
            L.SetLanguage("en");
            Assert.Equal("Other (code 7)", L.F("Otro (código {0})", 7));
            Assert.Equal("There is no driver registered with id 'x'.", L.F("No hay un driver registrado con id '{0}'.", "x"));
            Assert.Equal("Fingerprints, faces and users", L.T("Huellas, rostros y usuarios"));
            Assert.Equal("sin traducción", L.T("sin traducción"));
        }
        finally
        {
            L.SetLanguage("es");
        }
    }
}
