using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>Knows whether a newer client exists: asks the server which version it runs and compares
    /// it with this build. Downloading and installing a build belong to the native installers; this
    /// client only reports.</summary>
    public class Updater : MonoBehaviour
    {
        public enum State { Idle, Checking, UpToDate, Available, Downloading, Ready, Failed }

        SelbevanApp app;

        public State Current { get; private set; } = State.Idle;
        /// <summary>Download progress 0..1.</summary>
        public float Progress { get; private set; }
        /// <summary>The build number of the installed client; 0 when no installer recorded one.</summary>
        public int InstalledBuild => PlayerPrefs.GetInt("update.installedBuild", 0);

        public void Init(SelbevanApp app, VisualElement root)
        {
            this.app = app;
        }

        public async void CheckNow()
        {
            if (app == null || Current == State.Checking) return;
            Current = State.Checking;
            try
            {
                VersionInfo version = await app.Api.Version();
                string server = version?.version ?? "";
                Current = server.Length == 0 || server == Application.version ? State.UpToDate : State.Available;
            }
            catch (ApiException)
            {
                Current = State.Failed;
            }
        }
    }
}
