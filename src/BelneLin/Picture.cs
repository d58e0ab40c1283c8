/*
 * One image from a signature file, holding its content ID, file name and Base64 data.
 */
namespace BelneLin
{
    public sealed class Picture
    {
        public string contentId { get; set; }
        public string fileName { get; set; }
        public string base64 { get; set; }
    }
}
