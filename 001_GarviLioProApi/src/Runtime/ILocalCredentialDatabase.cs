/*
 * Abstracts probing, password-rejection checks and rotation of a local database credential, each
 * given a connection string.
 */
using System.Security.Cryptography;
using Npgsql;

namespace GarviLio.Pro.Api.Runtime;

internal interface ILocalCredentialDatabase
{
    LocalCredentialIdentity Probe(string connection, string dataDirectory);
    bool RejectsPassword(string connection);
    void Rotate(string connection, string dataDirectory, string systemIdentifier, string verifier, string newConnection);
}
