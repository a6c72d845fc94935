/*
 * Plain data holders for cloud sync: connection settings for a Firestore project, the signed-in
 * user's profile, and a cloud-stored project's metadata with its data as a string.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using IxdeLor.Services;

namespace ECUPinoutManager.Models
{
    /// <summary>
    /// Firebase configuration for cloud sync
    /// </summary>
    public class FirebaseConfig
    {
        public string ApiKey { get; set; } = "";
        public string ProjectId { get; set; } = "";
        /// <summary>
        /// Recomputed on each read from ProjectId. It gives the Firestore REST base path for
        /// documents in the project's default database. ApiKey is not part of it.
        /// </summary>
        public string DatabaseUrl => $"https://firestore.googleapis.com/v1/projects/{ProjectId}/databases/(default)/documents";
    }

    /// <summary>
    /// User profile stored in Firebase
    /// </summary>
    public class UserProfile
    {
        public string? UserId { get; set; }
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
        public bool IsLoggedIn { get; set; }
    }

    /// <summary>
    /// Cloud project metadata
    /// </summary>
    public class CloudProject
    {
        public string? Id { get; set; }
        public string? UserId { get; set; }
        public string? Title { get; set; }
        public string? Application { get; set; }
        public string? JsonData { get; set; }
        public long LastModified { get; set; }
        public long CreatedAt { get; set; }
    }
}
