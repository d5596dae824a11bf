using System;

namespace GarviLio.Pro.Api.Network;

/// <summary>
/// Respuesta pública mínima de la Fase 1. Sin bases de datos, token ni configuración sensible.
/// </summary>
public sealed record NetworkDiscoveryResponse(
    string Protocol,
    string SiteId,
    long? ServerNodeId,
    string ServerName,
    int ApiPort,
    string ApiBaseUrl,
    string ServerAppVersion,
    int ApiContractVersion,
    string MinimumClientVersion,
    string DatabaseSchemaVersion,
    string MutationPolicy,
    string ServerIdentityKeyId,
    string ServerPublicKeyFingerprint,
    DateTimeOffset ServerTimeUtc);
