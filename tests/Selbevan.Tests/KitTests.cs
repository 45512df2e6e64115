/*
 * Tests three client basics: the language link swaps the start screen's texts between English and
 * German and back, the -phone argument gives a 480-high reference resolution with the touch and
 * phone classes on the root, and I18n gives back a missing key as itself, maps an unknown API
 * error code to the generic error text and fills named placeholders.
 */
using Selbevan.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Selbevan.Tests
{
    /// <summary>The settings, the texts and the phone layout.</summary>
    [Collection("client")]
    public class KitTests
    {
        [Fact]
        public void TheLanguageLinkSwitchesToGermanAndBack()
        {
            using var run = new ClientRun().Start();
            // Until polls frames until the German link exists; clicking before that would find
            // nothing to click.
            run.Until(() => run.Find(b => ClientRun.Text(b) == "Deutsch") != null, "the start screen");
            run.Click("Deutsch");
            Assert.Contains("Anmelden", run.Screen);
            Assert.DoesNotContain("Sign in", run.Screen);
            run.Click("English");
            Assert.Contains("Sign in", run.Screen);
            Assert.Equal("en", I18n.Locale);
        }

        [Fact]
        public void PhoneGivesThePhoneLayout()
        {
            using var run = new ClientRun().Start("-phone");
            Assert.Equal(480, run.App.GetComponent<UIDocument>().panelSettings.referenceResolution.y);
            Assert.True(run.Root.ClassListContains("touch") && run.Root.ClassListContains("phone"));
        }

        [Fact]
        public void TextsFillNamesAndShowMissingKeys()
        {
            // Init is called first because this test starts no ClientRun.
            I18n.Init();
            Assert.Equal("no.such.key", I18n.T("no.such.key"));
            Assert.Equal(I18n.T("errors.generic"), I18n.ApiError("NO_SUCH_CODE"));
            string level = I18n.T("ui.levelShort", ("level", 7));
            Assert.Contains("7", level);
            // No brace left means the level placeholder was filled, not printed raw.
            Assert.DoesNotContain("{", level);
        }
    }
}
