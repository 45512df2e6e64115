// Stand-in for the in-app store (billing): no store is linked, so every purchase fails unpaid.
using System;
using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>Premium for real money, through a platform store or the server's payment mode. This build
    /// has no billing: no store sells here and a purchase never completes, so nothing is credited
    /// without payment. A test may set <see cref="StoreSells"/> itself.</summary>
    public class Purchases
    {
        static readonly Dictionary<GameSession, Purchases> all = new Dictionary<GameSession, Purchases>();

        /// <summary>The platform store reports products on sale. No store is linked: false.</summary>
        public static bool StoreSells { get; set; }

        public event Action Changed;

        public PurchasePhase Phase { get; private set; } = PurchasePhase.Idle;
        public PurchaseChannel Channel => SelbevanApp.StoreBuild ? PurchaseChannel.Store : PurchaseChannel.Web;
        public bool StoreAvailable => StoreSells;
        public bool ProductsReady => StoreSells;
        public bool Busy => Phase == PurchasePhase.Starting || Phase == PurchasePhase.StoreDialog || Phase == PurchasePhase.Verifying;
        public bool NeedsSupport { get; private set; }
        public string PackageId { get; private set; } = "";
        public string ErrorCode { get; private set; } = "";
        public string OpenedUrl { get; private set; } = "";
        public float WaitingSeconds => 0f;
        public float RetryIn => 0f;
        public long CreditedAmount { get; private set; }

        Purchases(GameSession session)
        {
        }

        public static Purchases For(GameSession session)
        {
            if (!all.TryGetValue(session, out Purchases purchases)) all[session] = purchases = new Purchases(session);
            return purchases;
        }

        /// <summary>Whether the package can be bought in this build.</summary>
        public bool Offered(PremiumPackage package) =>
            Channel == PurchaseChannel.Store ? StoreSells : SelbevanApp.PremiumShopOpen && package.PriceCents > 0;

        /// <summary>The store's price text; no store is linked.</summary>
        public string StorePrice(PremiumPackage package) => "";

        /// <summary>Starts a purchase. Without billing it fails at once: nothing is charged or credited.</summary>
        public void Buy(PremiumPackage package)
        {
            if (Busy) return;
            PackageId = package.Id;
            ErrorCode = "STORE_UNAVAILABLE";
            Phase = PurchasePhase.Failed;
            Changed?.Invoke();
        }

        /// <summary>Restores store purchases; without a store there is nothing to restore.</summary>
        public void Restore(bool userInitiated)
        {
            Changed?.Invoke();
        }

        public void ReopenBrowser()
        {
        }

        public void Dismiss()
        {
            Phase = PurchasePhase.Idle;
            PackageId = "";
            ErrorCode = "";
            CreditedAmount = 0;
            Changed?.Invoke();
        }
    }
}
