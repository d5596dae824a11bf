/*
 * Entry point that returns CoherenceVerifier.RunAsync's integer result as the process exit code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Npgsql;

internal class Program
{
    static async Task<int> Main(string[] args) => await CoherenceVerifier.RunAsync(args);

}
