using System.Management;

namespace Lorrinia.Infrastructure.Utilities.WMI;

/// <summary>
/// Reads WMI classes into plain rows.
/// </summary>
public static class Wmi
{
    /// <summary>
    /// The rows of a WMI class, with the given properties (all when none are named), read from
    /// the given namespace (root\cimv2 by default); null when the query fails.
    /// </summary>
    public static IEnumerable<WmiRow>? Query(string className, string[]? properties = null, string scope = @"root\cimv2")
    {
        try
        {
            var select = properties is { Length: > 0 } ? string.Join(", ", properties) : "*";
            using var searcher = new ManagementObjectSearcher(scope, $"SELECT {select} FROM {className}");
            using var results = searcher.Get();
            var rows = new List<WmiRow>();
            foreach (ManagementBaseObject row in results)
            {
                using (row)
                {
                    rows.Add(new WmiRow(row.Properties.Cast<PropertyData>().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase)));
                }
            }
            return rows;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// One WMI object's properties; a property it lacks reads as a null Value.
/// </summary>
public class WmiRow(Dictionary<string, object?> values)
{
    public WmiValue this[string name] => new(values.GetValueOrDefault(name));
}

public record WmiValue(object? Value);
