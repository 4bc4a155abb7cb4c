using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Providers;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Static handler for PROPPATCH. It records every property named in set or remove blocks and
    /// answers 207 with each one reported as 200 OK; a body that is not XML answers 400 and a
    /// failed attribute write 500.
    /// </summary>
    public static class PropPatchHandler
    {
        /// <summary>
        /// Handles a PROPPATCH request: stores the set/removed properties as extended attributes
        /// of the resource and reports them back in a multistatus response.
        /// </summary>
        public static async Task HandleAsync(IDavRequest req, IDavResponse resp, PathInfo pathInfo, VirtualFileSystem vfs, CancellationToken ct)
        {
            if (pathInfo.IsNotFound || pathInfo.Credential == null)
            {
                resp.StatusCode = 404;
                return;
            }

            // Read body XML
            string bodyText = string.Empty;
            // The body is decoded with the request's declared encoding, falling back to UTF-8 when
            // none is given.
            using (StreamReader reader = new StreamReader(req.InputStream, req.ContentEncoding ?? System.Text.Encoding.UTF8))
            {
                bodyText = await reader.ReadToEndAsync();
            }

            Dictionary<string, string> setXattrs = new Dictionary<string, string>();
            var removeXattrs = new List<string>();
            var reportedNames = new List<XName>();

            // An empty body skips parsing, so nothing is stored and the response carries an empty
            // prop element.
            if (!string.IsNullOrEmpty(bodyText))
            {
                try
                {
                    XDocument doc = XDocument.Parse(bodyText);
                    XNamespace davNs = "DAV:";

                    // Parse Set properties
                    foreach (XElement set in doc.Descendants(davNs + "set"))
                    {
                        foreach (XElement prop in set.Elements(davNs + "prop"))
                        {
                            foreach (XElement child in prop.Elements())
                            {
                                // Names are collected in document order, set entries before remove
                                // entries, and duplicates are kept, so a name sent twice appears
                                // twice in the response.
                                reportedNames.Add(child.Name);
                                // Keys are the full expanded name, such as "{ns}local", so the
                                // same local name in two namespaces makes two separate attributes.
                                // A repeated set of one name keeps the last value.
                                setXattrs[child.Name.ToString()] = child.Value;
                            }
                        }
                    }

                    // Parse Remove properties
                    foreach (XElement remove in doc.Descendants(davNs + "remove"))
                    {
                        foreach (XElement prop in remove.Elements(davNs + "prop"))
                        {
                            foreach (XElement child in prop.Elements())
                            {
                                reportedNames.Add(child.Name);
                                removeXattrs.Add(child.Name.ToString());
                            }
                        }
                    }
                }
                catch
                {
                    // Badly-formed XML is a bad request: nothing is stored.
                    resp.StatusCode = 400;
                    return;
                }
            }

            // If we have custom xattrs to set/remove, write them to the item metadata
            if (setXattrs.Count > 0 || removeXattrs.Count > 0)
            {
                // Without an S3 key there is nothing to attach attributes to, and the patch is
                // silently dropped.
                if (pathInfo.S3Key != null)
                {
                    try
                    {
                        var cred = pathInfo.Credential;
                        var provider = vfs.Router.GetDirectProvider(cred.repo_name);
                        if (provider != null)
                        {
                            // Write xattrs via the direct provider xattr system
                            await provider.ApplyXattrPatchAsync(pathInfo.S3Key, setXattrs, removeXattrs, null, ct);
                        }
                    }
                    catch
                    {
                        // A failed attribute write is not reported as stored.
                        resp.StatusCode = 500;
                        return;
                    }
                }
            }

            XNamespace dav = "DAV:";

            // Build response PropStat listing reported properties
            var propElements = new List<XElement>();
            foreach (var name in reportedNames)
            {
                // Each reported property is echoed as an empty element that carries only its name,
                // with no value.
                propElements.Add(new XElement(name));
            }

            var response = new XElement(dav + "multistatus",
                new XAttribute(XNamespace.Xmlns + "D", "DAV:"),
                new XElement(dav + "response",
                    new XElement(dav + "href", VolumePath.Emit(req.Url.AbsolutePath)),
                    new XElement(dav + "propstat",
                        new XElement(dav + "prop", propElements.ToArray()),
                        new XElement(dav + "status", "HTTP/1.1 200 OK")
                    )
                )
            );

            // The declaration is prepended by hand because XElement.ToString never emits one.
            var xml = @"<?xml version=""1.0"" encoding=""utf-8""?>" + response.ToString(SaveOptions.DisableFormatting);

            resp.StatusCode = 207;
            resp.ContentType = "application/xml; charset=utf-8";
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(xml);
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
