using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>Knows whether a newer client exists: asks the server for the newest desktop build it offers
    /// under <see cref="SelbevanApp.DesktopDownloadPath"/>, compares it with the installed build and downloads
    /// a newer one into the cache. Installing it on restart belongs to the native installer.</summary>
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
            if (app == null || Current == State.Checking || Current == State.Downloading) return;
            Current = State.Checking;
            try
            {
                ApiClient.DesktopBuild offered = await app.Api.LatestDesktopBuild();
                if (offered == null || offered.build <= InstalledBuild)
                {
                    Current = State.UpToDate;
                    return;
                }
                Progress = 0f;
                Current = State.Downloading;
                await app.Api.Download(offered.file, Path.Combine(Application.temporaryCachePath, Path.GetFileName(offered.file)), p => Progress = p);
                Current = State.Ready;
            }
            catch (ApiException)
            {
                Current = State.Failed;
            }
        }
    }
}
