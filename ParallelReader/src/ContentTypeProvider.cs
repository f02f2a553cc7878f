/*
 * Maps file paths to MIME types through ASP.NET Core's extension table and appends a UTF-8 charset
 * to text and application types. For example, a .json file is served as "application/json;
 * charset=UTF-8".
 */
using Microsoft.AspNetCore.StaticFiles;
using System;

namespace ParallelReader {
    public class ContentTypeProvider :IContentTypeProvider {
        readonly IContentTypeProvider _fallbackProvider;

        public ContentTypeProvider() {
            _fallbackProvider = new FileExtensionContentTypeProvider();
        }

        public bool TryGetContentType(string subpath, out string contentType) {
            var result = _fallbackProvider.TryGetContentType(subpath, out contentType);
            // An unknown extension leaves contentType null, so that miss is passed through
            // unchanged.
            if (contentType == null) {
                return result;
            }

            if (contentType.StartsWith("text/") || contentType.StartsWith("application/")) {
                contentType = contentType + "; charset=UTF-8";
            }
            return result;
        }
    }
}
