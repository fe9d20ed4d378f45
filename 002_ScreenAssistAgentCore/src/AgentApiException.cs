using System.Net;

namespace ScreenAssist.Agent.Core;

/// <summary>Sunucu çağrısı hatası; ileti kullanıcıya olduğu gibi gösterilir.</summary>
public sealed class AgentApiException(string message, HttpStatusCode? statusCode, Exception? inner) : Exception(message, inner)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;
}
