using System;

namespace Selbevan.Client
{
    /// <summary>A request to the game server that failed: the server's error code (or NETWORK_ERROR when it
    /// could not be reached), the HTTP status and how long the server asked us to wait.</summary>
    public class ApiException : Exception
    {
        public readonly string Code;
        public readonly int Status;
        public readonly int RetryAfterSeconds;

        public ApiException(string code, int status, int retryAfterSeconds, string message)
            : base(string.IsNullOrEmpty(message) ? code : message)
        {
            Code = code ?? "";
            Status = status;
            RetryAfterSeconds = retryAfterSeconds;
        }
    }
}
