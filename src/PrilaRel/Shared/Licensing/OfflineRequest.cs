/*
 * Builds and reads the offline activation request text. Create writes a header line and four
 * key=value lines, base64-encodes their UTF-8 bytes, and wraps them in 64-character lines between
 * the begin and end markers. Parse finds the first markers, strips line breaks, decodes, checks
 * the header and collects the fields. It returns null for empty text, missing markers, bad base64
 * or a wrong header.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>
    /// Текстовый бланк запроса на оффлайн-активацию: внутри рамки — base64 строк
    /// с заголовком PRILAREL-REQUEST; парсер терпим к любому тексту вокруг рамки.
    /// </summary>
    internal static class OfflineRequest
    {
        private const string Begin = "-----BEGIN PRILAREL ACTIVATION REQUEST-----";
        private const string End = "-----END PRILAREL ACTIVATION REQUEST-----";
        private const string Header = "PRILAREL-REQUEST 1";

        public static string Create(ActivationRequest r)
        {
            var body = Header + "\n"
                + "product=" + r.Product + "\n"
                + "key=" + r.Key + "\n"
                + "machine=" + r.Machine + "\n"
                + "version=" + r.ClientVersion + "\n";
            var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
            var sb = new StringBuilder(Begin).Append('\n');
            // Wraps at 64 characters: a 150-character string gives lines of 64, 64 and 22.
            for (int i = 0; i < b64.Length; i += 64)
                sb.Append(b64, i, Math.Min(64, b64.Length - i)).Append('\n');
            return sb.Append(End).Append('\n').ToString();
        }

        public static ActivationRequest Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int b = text.IndexOf(Begin, StringComparison.Ordinal);
            int e = text.IndexOf(End, StringComparison.Ordinal);
            // Uses the first occurrence of each marker; an end marker before the begin marker is
            // rejected.
            if (b < 0 || e < b) return null;
            string b64 = text.Substring(b + Begin.Length, e - b - Begin.Length)
                .Replace("\r", "").Replace("\n", "").Trim();
            string body;
            try { body = Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
            catch (FormatException) { return null; }
            var lines = body.Split('\n');
            // The header must match exactly. Lines without '=' or starting with it, including the
            // empty line left by the trailing newline, are ignored. A repeated key keeps its last
            // value, and values may themselves contain '='.
            if (lines.Length < 2 || lines[0] != Header) return null;

            var f = new Dictionary<string, string>();
            for (int i = 1; i < lines.Length; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0) f[lines[i].Substring(0, eq)] = lines[i].Substring(eq + 1);
            }
            // A missing field leaves the corresponding property null.
            f.TryGetValue("product", out string product);
            f.TryGetValue("key", out string key);
            f.TryGetValue("machine", out string machine);
            f.TryGetValue("version", out string version);
            return new ActivationRequest { Product = product, Key = key, Machine = machine, ClientVersion = version };
        }
    }
}
