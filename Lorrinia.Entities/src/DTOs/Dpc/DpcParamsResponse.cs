using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lorrinia.Entities.Enums;

namespace Lorrinia.Entities.DTOs.Dpc
{
    /// <summary>
    /// The device posture profile: its rules per platform and when it runs.
    /// </summary>
    public class DpcParamsResponse
    {
        public string Name { get; set; } = string.Empty;
        public List<DpcPlatform> Platforms { get; set; } = [];
        public RunAt RunAt { get; set; } = new();
    }

    public class RunAt
    {
        /// <summary>
        /// "CONTINUOUSLY" re-runs the check every Interval.
        /// </summary>
        public string Type { get; set; } = string.Empty;

        [JsonConverter(typeof(JsonStringEnumConverter<DpcInterval>))]
        public DpcInterval Interval { get; set; }
    }

    public class DpcPlatform
    {
        public string Type { get; set; } = string.Empty;
        public List<DpcRule> Rules { get; set; } = [];
    }

    /// <summary>
    /// One posture rule; which fields matter depends on Type.
    /// </summary>
    public class DpcRule
    {
        public string Type { get; set; } = string.Empty;
        public string? PathOne { get; set; }
        public string? PathTwo { get; set; }
        public List<string>? Process { get; set; }
        public string? NameOne { get; set; }
        public string? NameTwo { get; set; }
        public List<string>? Securities { get; set; }
        public string? Key { get; set; }
        public string? Value { get; set; }
        public string? Operator { get; set; }
        public string? VersionNumber { get; set; }
        public string? DirectoryOne { get; set; }
        public List<string>? Antiviruses { get; set; }
    }

    /// <summary>
    /// The posture report sent after each check.
    /// </summary>
    public class UpdateDpcContext
    {
        public long? LastPostureCheck { get; set; }
        public string? PosturePolicy { get; set; }
        public List<string>? SecurityWarnings { get; set; }
        public string PostureStatus { get; set; } = string.Empty;
    }
}
