/*
 * Immutable result of a runtime capture. Identity metadata is public, while the connection string,
 * signing key and paths stay private. They leave the object only through
 * SerializeForPrivilegedHandoff, which writes a single UTF-8 JSON document, and ToString hides
 * them.
 */
using System;
using System.IO;
using System.Text.Json;

namespace GarviLio.Pro.Api.Runtime;

internal sealed class BackgroundRuntimeSnapshot
{
    private readonly string _connectionString; private readonly string _signingKey; private readonly string _dataDirectory; private readonly string _recoveryDirectory; private readonly string _binariesDirectory; private readonly BackgroundStatePathEvidence? _statePathOrigins; private readonly object? _mobileSetupConsent; private readonly ExistingPostgresServiceIdentity? _existingService; private readonly string? _systemIdentifier;
    public BackgroundRuntimeSnapshot(string operationId, string runtimeSid, string connectionString, string signingKey, string dataDirectory, string recoveryDirectory, string binariesDirectory, BackgroundStatePathEvidence? statePathOrigins = null, object? mobileSetupConsent = null, ExistingPostgresServiceIdentity? existingService = null, string? systemIdentifier = null)
    { _connectionString = connectionString; _signingKey = signingKey; _dataDirectory = dataDirectory; _recoveryDirectory = recoveryDirectory; _binariesDirectory = binariesDirectory; _statePathOrigins = statePathOrigins; _mobileSetupConsent = mobileSetupConsent; _existingService = existingService; _systemIdentifier = systemIdentifier; OperationId = operationId; RuntimeSid = runtimeSid; ProcessId = Environment.ProcessId; CapturedAtUtc = DateTimeOffset.UtcNow; }
    public string OperationId { get; }
    public string RuntimeSid { get; }
    public int ProcessId { get; }
    public DateTimeOffset CapturedAtUtc { get; }
    /// <summary>
    /// Both flags are constant false and are written as false into the serialized body.
    /// </summary>
    public bool CanActivate => false;
    public bool CanAdvertise => false;
    /// <summary>
    /// Evaluated on each access, so it reflects the disk at that moment rather than at capture
    /// time.
    /// </summary>
    internal bool RequiresRecoveryDirectoryCreation => !Directory.Exists(_recoveryDirectory);
    /// <summary>
    /// The body section holds the metadata with version 1. With no existing service,
    /// postgres.standalone is true and existing is null. Otherwise existing carries present, the
    /// system identifier and the service identity. The port is written as 5433 in both cases.
    /// </summary>
    internal byte[] SerializeForPrivilegedHandoff() => JsonSerializer.SerializeToUtf8Bytes(new { body = new { version = 1, operationId = OperationId, runtimeSid = RuntimeSid, processId = ProcessId, capturedAtUtc = CapturedAtUtc, canActivate = CanActivate, canAdvertise = CanAdvertise }, statePathOrigins = _statePathOrigins, mobileSetupConsent = _mobileSetupConsent, connection = new { connectionString = _connectionString }, jwt = new { signingKey = _signingKey }, postgres = new { standalone = _existingService == null, port = 5433, dataDirectory = _dataDirectory, binariesDirectory = _binariesDirectory }, existing = _existingService == null ? null : new { present = true, systemIdentifier = _systemIdentifier, identity = _existingService }, recovery = new { directory = _recoveryDirectory } });
    public override string ToString() => "BackgroundRuntimeSnapshot [sensitive settings redacted; activation disabled]";
}
