using System;
using System.Net;

namespace PrisaVan;

/// <summary>An HTTP response that failed transiently or was explicitly rejected.</summary>
internal sealed class TelemetryHttpException : Exception
{
    public TelemetryHttpException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>The rejected HTTP status code.</summary>
    internal HttpStatusCode StatusCode { get; }

    /// <summary>Whether retrying after a delay may succeed.</summary>
    internal bool IsTransient =>
        StatusCode == HttpStatusCode.RequestTimeout
        || (int)StatusCode == 429
        || (int)StatusCode >= 500;
}

/// <summary>MAPS rejected the device's enrolment credential.</summary>
internal sealed class AgentNotEnrolledException : Exception
{
    public AgentNotEnrolledException(string message) : base(message)
    {
    }
}
