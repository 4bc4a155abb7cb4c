using System;
using System.Globalization;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Parses RFC 7233 Range header values for byte-range GETs.
    ///
    /// Supported: "bytes=START-END", "bytes=START-" (open-ended) and the suffix
    /// form "bytes=-N" (the last N bytes). Multi-range ("bytes=0-49,100-149")
    /// is not supported — the caller falls back to streaming the whole object.
    /// </summary>
    public sealed class RangeHeader
    {
        /// <summary>Inclusive first byte offset.</summary>
        public long From { get; private set; }

        /// <summary>Inclusive last byte offset.</summary>
        public long To { get; private set; }

        /// <summary>Number of bytes in [From, To].</summary>
        public long Length => To - From + 1;

        private RangeHeader(long from, long to)
        {
            From = from;
            To = to;
        }

        /// <summary>
        /// Attempts to parse a raw "Range" header value against a known total
        /// <paramref name="entitySize"/> (the object's full byte length).
        ///
        /// Returns true and sets <paramref name="range"/> when the header is a
        /// syntactically valid, satisfiable single byte-range. Returns false when
        /// the request either is not a single byte-range we can serve directly
        /// (the caller should fall back to streaming the whole object) or when
        /// the range is unsatisfiable; callers distinguish those two cases via
        /// <paramref name="unsatisfiable"/>.
        ///
        /// Multi-range requests are not supported.
        /// </summary>
        public static bool TryParse(string? headerValue, long entitySize, out RangeHeader? range, out bool unsatisfiable)
        {
            range = null;
            unsatisfiable = false;

            if (string.IsNullOrEmpty(headerValue))
                return false;

            headerValue = headerValue.Trim();

            // RFC 7233 range header requires one or more range specifiers after the unit.
            if (!headerValue.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                return false;

            // The "bytes=" prefix is matched case-insensitively, and spaces around the spec and
            // around each side of the dash are tolerated.
            var spec = headerValue.Substring("bytes=".Length).Trim();

            // Reject multi-range headers ("bytes=0-49,100-149").
            if (spec.IndexOf(',') >= 0)
                return false;

            // Must be a single "from-to", "from-" or "-suffix" range.
            var dash = spec.IndexOf('-');
            if (dash < 0)
                return false;

            var fromText = spec.Substring(0, dash).Trim();
            var toText = spec.Substring(dash + 1).Trim();

            long from, to;

            if (fromText.Length == 0)
            {
                // Suffix range "bytes=-N": the last N bytes of the object.
                // "bytes=-" is not a range we serve, so the caller streams the whole object.
                if (!long.TryParse(toText, NumberStyles.None, CultureInfo.InvariantCulture, out long suffixLength)
                    || suffixLength == 0L)
                {
                    // Only an explicit zero marks the range unsatisfiable. An unparsable suffix
                    // such as "bytes=-" or "bytes=-x" also leaves suffixLength at 0, but toText is
                    // not all zeros there, so the caller streams the whole object.
                    if (toText.Length > 0 && toText.TrimStart('0').Length == 0)
                        unsatisfiable = true; // "bytes=-0" has no bytes to serve
                    return false;
                }

                if (entitySize == 0L)
                {
                    unsatisfiable = true;
                    return false;
                }

                // A suffix longer than the object is clamped to the whole object. For example,
                // "-500" on 200 bytes gives 0-199, while "-50" on 200 bytes gives 150-199.
                from = Math.Max(0L, entitySize - suffixLength);
                to = entitySize - 1L;
            }
            else
            {
                if (!long.TryParse(fromText, NumberStyles.None, CultureInfo.InvariantCulture, out from))
                    return false;

                if (toText.Length == 0)
                {
                    // Open-ended: "bytes=N-".
                    to = entitySize - 1;
                }
                else
                {
                    if (!long.TryParse(toText, NumberStyles.None, CultureInfo.InvariantCulture, out to))
                        return false;

                    // Clamp the end to the last byte of the object.
                    if (to > entitySize - 1)
                        to = entitySize - 1;
                }

                // Start at/past the end of the object is unsatisfiable (416), distinct from
                // a malformed request (which returns false above and falls back to full-object streaming).
                if (from >= entitySize)
                {
                    unsatisfiable = true;
                    return false;
                }

                // A reversed range such as "bytes=50-10" is treated as malformed, not
                // unsatisfiable, so the whole object is sent.
                if (to < from)
                    return false;
            }

            range = new RangeHeader(from, to);
            return true;
        }
    }
}
