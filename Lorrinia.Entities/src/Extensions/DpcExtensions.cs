using System.Collections.Generic;
using Lorrinia.Entities.Enums;

namespace Lorrinia.Entities.Extensions
{
    public static class DpcExtensions
    {
        /// <summary>
        /// The status as the posture report names it, e.g. "HEALTHY" or "NO_STATUS".
        /// </summary>
        public static string ToApiString(this DpcStatus status) => status switch
        {
            DpcStatus.Healthy => "HEALTHY",
            DpcStatus.Unhealthy => "UNHEALTHY",
            DpcStatus.Inactive => "INACTIVE",
            _ => "NO_STATUS"
        };

        /// <summary>
        /// A rule token in the server's display form when the constants name it; otherwise the
        /// token unchanged.
        /// </summary>
        public static string ToHumanReadable(this string value, Dictionary<string, string>? constants)
        {
            return constants != null && constants.TryGetValue(value, out var readable) ? readable : value;
        }
    }
}
