// Stand-in for System.Management (WMI): evaluates the WQL queries that Continuum sends
// (a column list, LIKE with % and _, IS NOT NULL) over the PnP entities of the stand-in's description.
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Continuum.Native.StandIn;

namespace System.Management;

public sealed class ManagementObjectSearcher(string queryString) : IDisposable
{
    public ManagementObjectCollection Get()
    {
        // Only SELECT over Win32_PnPEntity with at most one WHERE test is accepted; other WQL that
        // WMI would run throws here.
        var query = Regex.Match(queryString, @"^SELECT (.+) FROM Win32_PnPEntity(?: WHERE (\w+) (IS NOT NULL|LIKE '(.*)'))?$", RegexOptions.IgnoreCase);
        if (!query.Success) throw new ManagementException("Invalid query");
        var columns = query.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries);
        var like = "^" + Regex.Escape(query.Groups[4].Value.Replace(@"\\", @"\")).Replace("%", ".*").Replace("_", ".") + "$";
        return new ManagementObjectCollection(Machine.Described.Pnp
            .Select(entity => new Dictionary<string, string?>(entity, StringComparer.OrdinalIgnoreCase))
            .Where(entity => !query.Groups[2].Success
                || entity.GetValueOrDefault(query.Groups[2].Value) is { } value
                    && (!query.Groups[4].Success || Regex.IsMatch(value, like, RegexOptions.IgnoreCase)))
            .Select(entity => new ManagementObject(columns.Contains("*") ? entity
                : columns.ToDictionary(column => column, column => entity.GetValueOrDefault(column), StringComparer.OrdinalIgnoreCase)))
            .ToList());
    }

    public void Dispose() { }
}

public sealed class ManagementObjectCollection(IList<ManagementObject> items) : ReadOnlyCollection<ManagementObject>(items), IDisposable
{
    public void Dispose() { }
}

public sealed class ManagementObject(Dictionary<string, string?> properties) : IDisposable
{
    public void Dispose() { }

    /// <summary>
    /// Values here are strings or null, not each property's WMI type.
    /// </summary>
    public object? this[string propertyName] =>
        properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");
}

public sealed class ManagementException(string message) : Exception(message);
