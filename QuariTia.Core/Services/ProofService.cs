using System.Net.Http.Json;
using System.Text;
using QuariTia.Core.Models;

namespace QuariTia.Core.Services;

/// <summary>
/// Proves each signed-in request comes from this device: fetches a server challenge and signs
/// "{challenge_id}.{nonce}.{METHOD}.{path}" with the device key. A challenge is reused until it
/// expires; Reset forces a fresh one (the server answered proof_invalid).
/// </summary>
public class ProofService
{
    private readonly DeviceKeyStore _keys;
    private readonly string _baseUrl;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ChallengePayload? _challenge;
    private DateTime _challengeExpiresUtc;

    public ProofService(DeviceKeyStore keys, string baseUrl)
    {
        _keys = keys;
        _baseUrl = baseUrl;
    }

    public DeviceKeyStore Keys => _keys;

    public void Reset() => _challenge = null;

    /// <summary>
    /// Adds X-Device-Id, X-Key-Id, X-Challenge-Id and X-Device-Proof to the request.
    /// </summary>
    public async Task SignAsync(HttpRequestMessage request)
    {
        var challenge = await GetChallengeAsync();
        var path = request.RequestUri!.AbsolutePath;
        var message = $"{challenge.ChallengeId}.{challenge.Nonce}.{request.Method.Method.ToUpperInvariant()}.{path}";
        var signature = _keys.Sign(Encoding.UTF8.GetBytes(message));
        request.Headers.Add("X-Device-Id", _keys.DeviceId);
        request.Headers.Add("X-Key-Id", _keys.KeyId);
        request.Headers.Add("X-Challenge-Id", challenge.ChallengeId);
        request.Headers.Add("X-Device-Proof", DeviceKeyStore.ToBase64Url(signature));
    }

    private async Task<ChallengePayload> GetChallengeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // ExpiresIn counts from the server's timestamp, so expiry is judged on the server's
            // clock, with a 5 s margin for the request in flight.
            if (_challenge is { } c && ServerClock.ComparisonUtcNow < _challengeExpiresUtc) return c;
            using var res = await _http.PostAsync(_baseUrl + "auth/challenge", null);
            if (res.Headers.Date is { } date) ClockSkew.Report(date);
            var body = await res.Content.ReadFromJsonAsync<ApiResponse<ChallengePayload>>();
            if (body?.IsSuccess != true || body.Data is null)
                throw new ApiException((int)res.StatusCode, body?.Remark ?? "", body?.FirstError() ?? "Challenge request failed.");
            _challenge = body.Data;
            _challengeExpiresUtc = DateTimeOffset.FromUnixTimeMilliseconds(body.Data.ServerTs).UtcDateTime
                .AddSeconds(body.Data.ExpiresIn - 5);
            System.Diagnostics.Trace.WriteLine($"[Proof] New challenge {_challenge.ChallengeId}, expires in {body.Data.ExpiresIn}s.");
            return _challenge;
        }
        finally
        {
            _gate.Release();
        }
    }
}
