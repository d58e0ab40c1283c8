/*
 * Profile mirrors the deserialized signature file; PlannedPicture pairs one image with the marker
 * that replaced its img tag and its pixel size.
 */
namespace BelneLin
{
    public sealed class Profile
    {
        public int schemaVersion { get; set; }
        public string name { get; set; }
        public string displayName { get; set; }
        public string email { get; set; }
        public string html { get; set; }
        public Picture[] images { get; set; }
    }

    public sealed class PlannedPicture
    {
        public Picture Asset;
        /// <summary>
        /// The exact text Install searches for in Word.
        /// </summary>
        public string Marker;
        public int Width;
        public int Height;
    }
}
