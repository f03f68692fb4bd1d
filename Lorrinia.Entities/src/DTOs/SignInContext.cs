namespace Lorrinia.Entities.DTOs
{
    /// <summary>
    /// The signed-in user's session. Serialized with default System.Text.Json settings (the
    /// token file and the single-instance port), so the member names are part of the format.
    /// </summary>
    public class SignInContext
    {
        public string AccessToken { get; set; } = string.Empty;
        /// <summary>
        /// Exchanged for a new token pair when the access token is refreshed.
        /// </summary>
        public string RefreshToken { get; set; } = string.Empty;
        public string Workspace { get; set; } = string.Empty;
        public User? User { get; set; }
    }

    public class User
    {
        public string Id { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
    }
}
