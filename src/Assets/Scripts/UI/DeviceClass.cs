namespace Selbevan.Client
{
    /// The kind of device the client runs on; it picks the layout (canvas height, touch controls).
    public enum DeviceClass
    {
        Desktop,
        Tablet,
        Phone
    }
}
