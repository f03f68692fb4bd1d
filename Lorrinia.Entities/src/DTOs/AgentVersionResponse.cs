using System;

namespace Lorrinia.Entities.DTOs
{
    /// <summary>
    /// The latest agent installer the server offers for a platform.
    /// </summary>
    public class AgentVersionResponse
    {
        public Version Version { get; set; } = new();
        public string Extension { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
    }
}
