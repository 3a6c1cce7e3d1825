/*
 * Display strings describing one API method, filled in by
 * APIMetadataHelper.GetAPIMethodsDescription.
 */
namespace TelnoLio.IKS.ViewModels
{
    public class APIMethodViewModel
    {
        public string HttpMethod { get; set; }
        public string ReturnValue { get; set; }
        public string Path { get; set; }
        public string RequestParameters { get; set; }
        public string BodyParameters { get; set; }
    }
}
