namespace Selbevan.Client
{
    /// <summary>Where a premium purchase stands.</summary>
    public enum PurchasePhase { Idle, Starting, StoreDialog, AwaitingConfirmation, Verifying, Deferred, Credited, Failed }
}
