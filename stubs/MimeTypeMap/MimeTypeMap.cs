// Stand-in for the MimeTypes.MimeTypeMap package, which the NuGet registry here does not serve.
// It holds only the two members the library calls and hands both on to the served MimeTypesMap package.
namespace MimeTypes
{
    public static class MimeTypeMap
    {
        /// <summary>The MIME type for an extension such as ".txt"; unknown ones give application/octet-stream.</summary>
        public static string GetMimeType(string extension)
        {
            return HeyRed.Mime.MimeTypesMap.GetMimeType(extension);
        }

        /// <summary>The extension, with its dot, for a MIME type; unknown types give ".bin", so nothing is thrown.</summary>
        public static string GetExtension(string mimeType, bool throwErrorIfNotFound)
        {
            return "." + HeyRed.Mime.MimeTypesMap.GetExtension(mimeType);
        }
    }
}
