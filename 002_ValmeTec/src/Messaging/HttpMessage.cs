/*
 * HTTP/1.1 messages as text, for the reverse-HTTP event channel: a start line, headers, a blank
 * line and an optional body. Serialize writes Content-Length for a body; Parse reads what
 * Serialize writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Messaging
{
    internal abstract class HttpMessage
    {
        /// <summary>
        /// Keys ignore case, so content-length and Content-Length are one header; when parsing, a
        /// repeated header keeps its last value.
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Body { get; set; } = "";

        protected abstract string StartLine { get; }

        protected abstract void ParseStartLine(string[] parts);

        public string Serialize()
        {
            var text = new StringBuilder(StartLine + "\r\n");
            // Any stored Content-Length is skipped and written again from the body, so it matches
            // the body: a body of hello gives Content-Length: 5. An empty body gets no
            // Content-Length at all.
            foreach (var header in Headers.Where(h => !h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)))
                text.Append(header.Key + ": " + header.Value + "\r\n");
            if (Body.Length > 0)
                text.Append("Content-Length: " + Encoding.ASCII.GetByteCount(Body) + "\r\n");
            return text.Append("\r\n").Append(Body).ToString();
        }

        public void Parse(string message)
        {
            // Without a blank line the whole text is the head and the body is empty.
            int headEnd = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string head = headEnd < 0 ? message : message.Substring(0, headEnd);
            Body = headEnd < 0 ? "" : message.Substring(headEnd + 4);

            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // At most three parts, so a reason phrase such as Not Found stays whole.
            ParseStartLine(lines[0].Split(new[] { ' ' }, 3));
            Headers.Clear();
            foreach (var line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                // colon > 0 skips lines that have no colon or that start with one.
                if (colon > 0)
                    Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
        }
    }

    internal class HttpRequest : HttpMessage
    {
        public string MethodName { get; set; }
        public string Path { get; set; }

        protected override string StartLine => MethodName + " " + Path + " HTTP/1.1";

        protected override void ParseStartLine(string[] parts)
        {
            MethodName = parts[0];
            // A start line without a path leaves Path empty.
            Path = parts.Length > 1 ? parts[1] : "";
        }
    }

    internal class HttpResponse : HttpMessage
    {
        public int StatusCode { get; set; }
        public string StatusDescription { get; set; }

        protected override string StartLine => "HTTP/1.1 " + StatusCode + " " + StatusDescription;

        protected override void ParseStartLine(string[] parts)
        {
            // A missing status code gives 0; a non-numeric one makes int.Parse throw.
            StatusCode = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            StatusDescription = parts.Length > 2 ? parts[2] : "";
        }
    }
}
