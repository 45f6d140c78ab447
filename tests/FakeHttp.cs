namespace ProjectTests;

/// <summary>
/// The web as the tests serve it: each request is recorded as "METHOD URL" (and " BODY" when it
/// has one) and answered by the given function.
/// </summary>
sealed class FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<string> Requests { get; } = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var line = request.Method + " " + request.RequestUri + (request.Content is null ? "" : " " + await request.Content.ReadAsStringAsync(token));
        lock (Requests) Requests.Add(line);
        return answer(request);
    }
}
