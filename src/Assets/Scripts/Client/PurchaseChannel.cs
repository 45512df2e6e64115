namespace Selbevan.Client
{
    /// <summary>How premium is paid: through a platform store, or through the server's web payment.</summary>
    public enum PurchaseChannel { Web, Store }
}
