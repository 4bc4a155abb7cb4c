namespace Archive.Recovery.Core.Utilities
{
    /// <summary>XML text escaping for hand-built documents.</summary>
    public static class XmlText
    {
        /// <summary>Escapes &amp;, &lt;, &gt;, quotes and apostrophes; null gives "".</summary>
        public static string Escape(string? s)
            => (s ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("'", "&apos;");
    }
}
