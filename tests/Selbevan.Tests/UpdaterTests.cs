/*
 * Checks the Options page's update check against the in-process server: offered desktop build 2,
 * the client downloads that build's zip into the temporary cache and says it is ready; once
 * PlayerPrefs records build 2 as installed, the same check reports the client up to date.
 */
extern alias server;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Api = server::Selbevan.GameServer.Api;

namespace Selbevan.Tests
{
    /// <summary>The update check on the Options page against the desktop build the server offers.</summary>
    [Collection("client")]
    public class UpdaterTests
    {
        [Fact]
        public void TheUpdateCheckDownloadsANewerBuildAndIsUpToDateWithTheSame()
        {
            using var run = new ClientRun().Start();
            Api.DesktopBuild = 2;
            DialogTests.Play(run, "updater");
            run.Press(Key.Escape);
            DialogTests.ClickIn(run, run.App.Pause.Root, I18n.T("ui.page.options"));
            // The info tab is the parent of the Label with that text, so the parent is what gets
            // clicked.
            run.Click(run.Find<UnityEngine.UIElements.Label>(l => l.ClassListContains("k-tab__label") && l.text == I18n.T("ui.options.info")).parent);
            run.Click(I18n.T("ui.update.check"));
            run.Until(() => run.Screen.Contains(I18n.T("ui.update.ready")), "the newer build downloaded");
            Assert.True(File.Exists(Path.Combine(Application.temporaryCachePath, "selbevan-desktop-2.zip")));

            PlayerPrefs.SetInt("update.installedBuild", 2); // as the installer records it on restart
            run.Click(I18n.T("ui.update.check"));
            run.Until(() => run.Screen.Contains(I18n.T("ui.update.current")), "up to date");
        }
    }
}
