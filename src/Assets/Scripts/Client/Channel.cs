using System;
using Priviria.V1;
using Selbevan.Client.UI;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Selbevan.Client
{
    public partial class SelbevanApp
    {
        public static string Channel
        {
            get
            {
                // Read once and cached for the run.
                if (channel != null) return channel;
                TextAsset asset = Resources.Load<TextAsset>("channel");
                string baked = asset != null ? asset.text.Trim() : "";
                // Without a baked channel the platform decides.
                if (baked.Length == 0)
                    baked = IsWeb ? "web" : Application.platform == RuntimePlatform.Android ? "android_direct"
                          : Application.platform == RuntimePlatform.IPhonePlayer ? "ios_direct" : "desktop";
                return channel = baked;
            }
        }
        static string channel;

        /// <summary>
        /// A channel name ending in "_store" marks a store build.
        /// </summary>
        public static bool StoreBuild => Channel.EndsWith("_store");
        /// Whether premium can be bought here: store builds ask the store, every other build goes by the server's payment mode.
        public static bool PremiumShopOpen => StoreBuild ? Purchases.StoreSells : PaymentMode == "sandbox" || PaymentMode == "live";
    }
}
