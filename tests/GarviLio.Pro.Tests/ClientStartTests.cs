/*
 * Tests Core's parts of the desktop start path without a database. StartupSequence is driven with
 * recording callbacks. The readiness probe runs against canned answers from the Answer handler.
 * Signed hellos are checked directly and through NetworkCompatibilityService, which an
 * HttpListener feeds queued answers. The licence decision is built from claims, and the trial
 * sentinel file is saved before the test and put back afterwards. Sign rebuilds the verifier's
 * canonical payload so that hellos can be signed with a fresh test key.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using GarviLio.Pro.Core.Network;
using GarviLio.Pro.Core.Ops;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Tests;

/// <summary>
/// Core's parts of the desktop start path: stage order, readiness answers, the signed server
/// identity, the licence decision and the trial sentinel.
/// </summary>
public class ClientStartTests
{
    [Fact]
    public async Task Startup_runs_each_stage_in_order_and_never_reports_a_cancelled_stage_done()
    {
        var sequence = new StartupSequence();
        var seen = new List<string>();
        // The stage callback records "run", and the progress callback records "begin" or "done".
        await sequence.RunAsync((stage, _) => { seen.Add("run " + stage); return Task.CompletedTask; },
            progress => seen.Add((progress.Completed ? "done " : "begin ") + progress.Stage), default);
        Assert.Equal(
            new[] { "Settings", "License", "Api", "Network", "Login" },
            seen.Where(s => s.StartsWith("run ")).Select(s => s[4..]));
        // For a stage, begin comes before the run and done comes after it.
        Assert.Equal(new[] { "begin Settings", "run Settings", "done Settings" }, seen.Take(3));

        using var cancel = new CancellationTokenSource();
        var gate = new TaskCompletionSource();
        var reports = new List<StartupProgress>();
        // Inside the License stage the test cancels the token and then waits on the gate, so this
        // run is still in progress when the next RunAsync starts.
        var running = sequence.RunAsync(async (stage, _) => { if (stage == StartupStage.License) { cancel.Cancel(); await gate.Task; } },
            reports.Add, cancel.Token);
        // Starting a second run while one is in progress throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sequence.RunAsync((_, _) => Task.CompletedTask, _ => { }, default));
        // Once the gate opens, License returns; the sequence then throws for the cancellation
        // instead of reporting License completed.
        gate.SetResult();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        Assert.DoesNotContain(reports, r => r.Stage == StartupStage.License && r.Completed);
    }

    /// <summary>
    /// Only a 200 naming this service, with probeVersion 1 and status ready, reads as ready;
    /// backup_restore_busy maps to maintenance, and an unknown error, a foreign service, a missing
    /// probeVersion or a 404 all map to api_health_protocol_required.
    /// </summary>
    [Theory]
    [InlineData(200, """{"service":"GarviLio.Pro.Api","probeVersion":1,"status":"ready"}""", true, "")]
    [InlineData(503, """{"service":"GarviLio.Pro.Api","probeVersion":1,"status":"not_ready","error":"backup_restore_busy"}""", false, "api_service_maintenance")]
    [InlineData(503, """{"service":"GarviLio.Pro.Api","probeVersion":1,"status":"not_ready","error":"disk_full"}""", false, "api_health_protocol_required")]
    [InlineData(200, """{"service":"Other","probeVersion":1,"status":"ready"}""", false, "api_health_protocol_required")]
    [InlineData(200, """{"service":"GarviLio.Pro.Api","status":"ready"}""", false, "api_health_protocol_required")]
    [InlineData(404, "", false, "api_health_protocol_required")]
    public async Task Readiness_trusts_only_the_versioned_probe_answer(int status, string body, bool ready, string error)
    {
        // The handler gives the same canned response to any request, so no server runs.
        using var http = new HttpClient(new Answer(_ => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) }));
        Assert.Equal(new ApiReadinessResult(ready, error), await ApiReadinessProbe.CheckAsync(http, "http://127.0.0.1:5200", default));
    }

    [Fact]
    public async Task Readiness_refuses_an_oversized_body_and_reports_an_unreachable_api()
    {
        // Padding of 4096 characters makes an otherwise valid ready body too large, and the probe
        // refuses it as a protocol failure.
        var huge = """{"service":"GarviLio.Pro.Api","probeVersion":1,"status":"ready","pad":""" + "\"" + new string('x', 4096) + "\"}";
        using var oversized = new HttpClient(new Answer(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(huge) }));
        Assert.Equal("api_health_protocol_required", (await ApiReadinessProbe.CheckAsync(oversized, "http://127.0.0.1:5200", default)).Error);
        // A handler that throws HttpRequestException plays a refused connection and yields
        // api_unreachable.
        using var down = new HttpClient(new Answer(_ => throw new HttpRequestException("refused")));
        Assert.Equal(new ApiReadinessResult(false, "api_unreachable"), await ApiReadinessProbe.CheckAsync(down, "http://127.0.0.1:5200", default));
    }

    [Fact]
    public async Task Server_identity_and_compatibility_follow_the_signed_hello()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Each run signs with a fresh P-256 key.
        var hello = Sign(key, Hello(key));
        Assert.True(NetworkServerIdentityVerifier.Verify(hello));
        // Changing a signed field after signing breaks the signature.
        Assert.False(NetworkServerIdentityVerifier.Verify(hello with { ApiBaseUrl = "http://10.0.0.9:5200" }));
        // A fingerprint that is no longer the SHA-256 of the embedded public key fails
        // verification, and so does any algorithm name other than the one signed.
        Assert.False(NetworkServerIdentityVerifier.Verify(hello with { ServerPublicKeyFingerprint = new string('0', 64) }));
        Assert.False(NetworkServerIdentityVerifier.Verify(hello with { ServerSignatureAlgorithm = "RSA_SHA256" }));

        // The compatibility check reads the same hello from network/hello.
        using var listener = new HttpListener();
        // The listener's port is drawn at random between 20000 and 60000.
        var port = Random.Shared.Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Three answers are served in order: the valid hello, a correctly signed hello with
        // contract version 2, and the valid hello with its mode changed after signing.
        var answers = new Queue<NetworkHelloResponse>([hello, Sign(key, Hello(key) with { ApiContractVersion = 2 }), hello with { Mode = "client" }]);
        _ = Task.Run(async () =>
        {
            while (answers.Count > 0)
            {
                var context = await listener.GetContextAsync();
                // Web defaults give camelCase property names.
                var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(answers.Dequeue(), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        using var service = new NetworkCompatibilityService($"http://127.0.0.1:{port}");
        var ok = await service.VerifyAsync(default);
        Assert.True(ok.IsCompatible);
        Assert.Equal(hello.ServerPublicKeyFingerprint, ok.Server?.ServerPublicKeyFingerprint);
        // The second answer has a valid signature but the wrong contract version, so it reads as a
        // contract mismatch.
        Assert.Equal("network_api_contract_mismatch", (await service.VerifyAsync(default)).ErrorCode);
        // The third answer's mode no longer matches its signature, so it reads as an identity
        // failure.
        Assert.Equal("network_server_identity_invalid", (await service.VerifyAsync(default)).ErrorCode);
        listener.Stop();
        // With the listener stopped the connection fails, which reads as the server being
        // unavailable.
        Assert.Equal("network_server_unavailable", (await service.VerifyAsync(default)).ErrorCode);
    }

    [Fact]
    public void Licence_decision_grants_only_an_activated_full_licence_or_a_running_trial()
    {
        // Builds claims whose expiry is seven days ahead, with an optional trial end.
        ClientLicenseClaims Claims(string type, string status, DateTimeOffset? trialEnd = null) =>
            new(type, status, "inst-1", "hash", DateTimeOffset.UtcNow.AddDays(7), null, trialEnd, null, "key-1");

        var full = ClientLicenseDecisionFactory.FromClaims(Claims("full", "activated"));
        Assert.True(full.Authorized);
        Assert.False(full.AllowTrialStart);
        var blocked = ClientLicenseDecisionFactory.FromClaims(Claims("full", "blocked"));
        Assert.False(blocked.Authorized);
        Assert.Equal("License.Blocked", blocked.UserMessageKey);

        var trial = ClientLicenseDecisionFactory.FromClaims(Claims("trial", "trial", DateTimeOffset.UtcNow.AddDays(2.2)));
        Assert.True(trial.Authorized);
        // 2.2 days left reads as 3, so part of a day is counted as a whole day.
        Assert.Equal(3, trial.TrialDaysRemaining);
        var ended = ClientLicenseDecisionFactory.FromClaims(Claims("trial", "expired", DateTimeOffset.UtcNow.AddMinutes(-1)));
        Assert.False(ended.Authorized);
        // For the expired trial, LicenseType is reported as "expired" and a new trial is not
        // offered.
        Assert.Equal(("expired", "License.TrialExpired", false), (ended.LicenseType, ended.UserMessageKey, ended.AllowTrialStart));

        Assert.False(ClientLicenseDecisionFactory.FromClaims(Claims("unknown", "activated")).Authorized);
        Assert.True(ClientLicenseDecisionFactory.NeedIdentity() is { Authorized: false, AllowTrialStart: true, Status: "not_started" });
        Assert.True(ClientLicenseDecisionFactory.NetworkRequired() is { Authorized: false, AllowTrialStart: false, AllowActivation: true });
        // An unrecognised status maps to the generic check-failed message.
        Assert.Equal("License.CheckFailed", ClientLicenseDecisionFactory.StatusMessage("whatever"));
    }

    [Fact]
    public void A_marked_trial_stays_used_and_one_record_alone_reads_as_tampering()
    {
        // Any sentinel file already present is kept in memory and written back in the finally
        // block.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa", ".trial-sentinel");
        var before = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            // Deleting the file first makes the check start from an unused trial.
            if (before is not null) File.Delete(path);
            Assert.False(TrialSentinelService.HasTrialBeenUsed());
            TrialSentinelService.MarkTrialUsed("fingerprint", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(14));
            Assert.True(TrialSentinelService.HasTrialBeenUsed());
            // Off Windows there is no registry copy, so the file alone is a mismatch.
            Assert.True(TrialSentinelService.DetectSentinelTampering());
        }
        finally
        {
            // If no file existed before, the one written by the test is removed; otherwise the
            // saved bytes are restored.
            if (before is null) File.Delete(path);
            else File.WriteAllBytes(path, before);
        }
    }

    private static NetworkHelloResponse Hello(ECDsa key)
    {
        // The DER public key goes into the hello as base64, and its SHA-256 as upper-case hex
        // forms the fingerprint.
        var publicKey = key.ExportSubjectPublicKeyInfo();
        return new("ok", "server", "site-1", 7, "SERVER", "http://127.0.0.1:5200", 5200, true, true, "v1", null, 1, null, "1",
            "block_on_incompatible_client", "key-1", Convert.ToBase64String(publicKey), Convert.ToHexString(SHA256.HashData(publicKey)),
            null, "ECDSA_P256_SHA256", new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero));
    }

    /// <summary>
    /// Signs the hello the way the API's identity service does (the verifier's canonical payload).
    /// </summary>
    private static NetworkHelloResponse Sign(ECDsa key, NetworkHelloResponse h)
    {
        // A versioned header line is followed by fixed-order key=value lines joined with \n; the
        // two flags are written as literal true, matching Hello, and the time uses the round-trip
        // "O" format.
        var payload = string.Join('\n', "garvilio.network.hello.v1", "status=" + h.Status, "mode=" + h.Mode, "siteId=" + h.SiteId,
            "serverNodeId=" + h.ServerNodeId, "serverName=" + h.ServerName, "apiBaseUrl=" + h.ApiBaseUrl, "apiPort=" + h.ApiPort,
            "discoveryEnabled=true", "networkLicenseActive=true", "apiVersion=" + h.ApiVersion, "serverAppVersion=" + h.ServerAppVersion,
            "apiContractVersion=" + h.ApiContractVersion, "minimumClientVersion=" + h.MinimumClientVersion,
            "databaseSchemaVersion=" + h.DatabaseSchemaVersion, "mutationPolicy=" + h.MutationPolicy, $"serverTimeUtc={h.ServerTimeUtc:O}");
        // IEEE P1363 format joins r and s as two fixed 32-byte fields for P-256, instead of a DER
        // sequence.
        var signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return h with { ServerSignature = Convert.ToBase64String(signature) };
    }

    private sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The request is passed to the canned answer function, which in these tests ignores it.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(answer(request));
    }
}
