// Minimal multipart/form-data parser for the web servers stand-in (byte-level, safe for binary files).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace WebServices
{
    /// <summary>
    /// One part of a multipart/form-data body.
    /// </summary>
    public class Part
    {
        /// <summary>
        /// Form field name.
        /// </summary>
        public string Name;
        /// <summary>
        /// Sent file name (as sent, may be a full path), or null for a plain field.
        /// </summary>
        public string FileName;
        /// <summary>
        /// Raw content.
        /// </summary>
        public byte[] Data;
    }

    /// <summary>
    /// Splits a multipart/form-data body into its parts.
    /// </summary>
    public static class Multipart
    {
        /// <summary>
        /// Parses body with the boundary given in contentType; returns no parts when there is none.
        /// </summary>
        public static List<Part> Parse(string contentType, byte[] body)
        {
            var parts = new List<Part>();
            var m = Regex.Match(contentType ?? "", "boundary=(\"[^\"]*\"|[^;]*)", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return parts;
            }
            var delimiter = Encoding.ASCII.GetBytes("\r\n--" + m.Groups[1].Value.Trim().Trim('"'));
            // The opening delimiter has no CRLF before it when it starts the body.
            int pos = IndexOf(body, delimiter, 2, 0);
            pos = pos < 0 ? -1 : pos + delimiter.Length - 2;
            while (pos >= 0 && pos + 2 <= body.Length && !(body[pos] == '-' && body[pos + 1] == '-'))
            {
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), 0, pos);
                int next = headerEnd < 0 ? -1 : IndexOf(body, delimiter, 0, headerEnd + 4);
                if (next < 0)
                {
                    break;
                }
                var headers = Encoding.UTF8.GetString(body, pos, headerEnd - pos);
                var part = new Part { Data = new byte[next - headerEnd - 4] };
                Array.Copy(body, headerEnd + 4, part.Data, 0, part.Data.Length);
                foreach (Match p in Regex.Matches(headers, @";\s*([\w*]+)\s*=\s*(""[^""]*""|[^;\r\n]*)"))
                {
                    var value = p.Groups[2].Value.Trim().Trim('"');
                    switch (p.Groups[1].Value.ToLowerInvariant())
                    {
                        case "name":
                            part.Name = value;
                            break;
                        case "filename":
                            part.FileName = part.FileName ?? value;
                            break;
                        case "filename*":
                            // RFC 5987: charset'language'percent-encoded, preferred over filename.
                            part.FileName = Uri.UnescapeDataString(value.Substring(value.LastIndexOf('\'') + 1));
                            break;
                    }
                }
                parts.Add(part);
                pos = next + delimiter.Length;
            }
            return parts;
        }

        /// <summary>
        /// Index of needle[skip..] in haystack from start, or -1.
        /// </summary>
        static int IndexOf(byte[] haystack, byte[] needle, int skip, int start)
        {
            for (int i = start; i <= haystack.Length - needle.Length + skip; i++)
            {
                int j = skip;
                while (j < needle.Length && haystack[i + j - skip] == needle[j])
                {
                    j++;
                }
                if (j == needle.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
