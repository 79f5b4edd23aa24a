using PyStudio.Services.Interfaces;

namespace PyStudio.Services;

/// <summary>
/// Adds the signed-in user's id token to every database request as the REST API's
/// <c>auth</c> query parameter; requests go out unchanged when no token can be had.
/// </summary>
public class PyExamAuthHandler : DelegatingHandler
{
    private readonly IPyExamAuthService _auth;

    public PyExamAuthHandler(IPyExamAuthService auth) : base(new HttpClientHandler()) => _auth = auth;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await _auth.GetIdTokenAsync();
        if (token is not null && request.RequestUri is { } uri)
        {
            var separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
            request.RequestUri = new Uri(uri.AbsoluteUri + separator + "auth=" + Uri.EscapeDataString(token));
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
