/*
 * Lists the full names of the local print server's queues, dropping blank names and sorting them
 * case-insensitively in the current culture; any exception yields an empty array.
 */
using System.Printing;

namespace DorleRa.Shared.Printing;

public static class InstalledPrinterProvider
{
    public static IReadOnlyCollection<string> GetInstalledPrinterNames()
    {
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues()
                .Select(x => x.FullName)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
