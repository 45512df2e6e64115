using System;

namespace Selbevan.Client
{
    /// <summary>The operator's support offer from <c>/api/support</c>; the server answers none (204) when it
    /// has nothing to offer.</summary>
    [Serializable]
    public class SupportOffer
    {
    }
}
