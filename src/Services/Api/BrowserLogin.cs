/*
 * Two plain property classes describe a browser login: one holds its request id, verifier, short
 * code and URL, the other a poll's status, message and flags.
 */
using System.Net.Http;
using Newtonsoft.Json;

namespace CytaNor.Services.Api;

public class BrowserLoginRequest
{
    public string? RequestId { get; set; }
    public string? Verifier { get; set; }
    public string? ShortCode { get; set; }
    public string? Url { get; set; }
}

public class BrowserLoginPollResult
{
    public string? Status { get; set; }
    public string? Message { get; set; }
    public bool IsVerified { get; set; }
    public bool Transient { get; set; }
}
