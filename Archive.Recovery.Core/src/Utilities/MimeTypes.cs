using System;
using System.Collections.Generic;
using System.IO;

namespace Archive.Recovery.Core.Utilities
{
    /// <summary>Content type by file extension.</summary>
    public static class MimeTypes
    {
        private static readonly Dictionary<string, string> ByExtension = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".txt"] = "text/plain", [".log"] = "text/plain", [".csv"] = "text/csv", [".htm"] = "text/html",
            [".html"] = "text/html", [".css"] = "text/css", [".js"] = "text/javascript", [".json"] = "application/json",
            [".xml"] = "application/xml", [".pdf"] = "application/pdf", [".zip"] = "application/zip",
            [".gz"] = "application/gzip", [".7z"] = "application/x-7z-compressed", [".tar"] = "application/x-tar",
            [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif",
            [".bmp"] = "image/bmp", [".svg"] = "image/svg+xml", [".tif"] = "image/tiff", [".tiff"] = "image/tiff",
            [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".mp4"] = "video/mp4", [".mov"] = "video/quicktime",
            [".doc"] = "application/msword", [".xls"] = "application/vnd.ms-excel",
            [".ppt"] = "application/vnd.ms-powerpoint",
            [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        };

        /// <summary>The content type of a file name or path; application/octet-stream when unknown.</summary>
        public static string GetContentType(string? path)
            => ByExtension.TryGetValue(Path.GetExtension(path ?? string.Empty), out var type) ? type : "application/octet-stream";
    }
}
