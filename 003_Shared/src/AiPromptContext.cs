/*
 * Maps a landing-page URL's query parameter to a diagram type key and prepends the matching
 * generation instruction to user content. TypeKeyOfUrl finds the TypeQueryKey parameter,
 * TypeKeyOfSource turns its value into a short key, and Compose looks up that key's instruction
 * through InstructionOf; ComposeByUrl chains the two. A missing or unknown type travels through as
 * null, which leaves the content unchanged.
 */
using System;

namespace SyraBex.Shared
{
    public static class AiPromptContext
    {
        public const string TypeQueryKey = "utm_source";

        private const string InstructionPrefix = "请根据以下内容生成";

        /// <summary>
        /// Accepts only the seven short keys and returns null for anything else. Every instruction
        /// it returns begins with InstructionPrefix, and Compose relies on that to recognise text
        /// that is already composed.
        /// </summary>
        private static string InstructionOf(string typeKey)
        {
            switch ((typeKey ?? "").Trim().ToLowerInvariant())
            {
                case "mind":       return "请根据以下内容生成思维导图：";
                case "flow":       return "请根据以下内容生成流程图：";
                case "info":       return "请根据以下内容生成视觉信息图：";
                case "arch":       return "请根据以下内容生成架构图：";
                case "swimlane":   return "请根据以下内容生成泳道图：";
                case "sequence":   return "请根据以下内容生成时序图：";
                case "er":         return "请根据以下内容生成实体关系图（ER 图）：";
                default:           return null;
            }
        }

        /// <summary>
        /// Turns a raw parameter value into a key that InstructionOf accepts. For example, "
        /// ArchiTecture " is trimmed and lowercased to "architecture" and yields "arch". The short
        /// keys themselves (such as "info") are not accepted here, only the long source names.
        /// </summary>
        private static string TypeKeyOfSource(string source)
        {
            switch ((source ?? "").Trim().ToLowerInvariant())
            {
                case "mind":             return "mind";
                case "flow":             return "flow";
                case "infographic":      return "info";
                case "architecture":     return "arch";
                case "swimlane":         return "swimlane";
                case "mermaidsequence":  return "sequence";
                case "erdiagram":        return "er";
                default:                 return null;
            }
        }

        /// <summary>
        /// 从落地页 URL 的查询串里读出类型键（mind/flow/...）；不在支持的类型内或解析失败返回 null。
        /// 只看 query，忽略 fragment。
        /// </summary>
        public static string TypeKeyOfUrl(string url)
        {
            // Any parse or unescape failure, such as a malformed percent escape, is swallowed and
            // ends in null.
            try
            {
                if (string.IsNullOrEmpty(url)) return null;
                int q = url.IndexOf('?');
                if (q < 0) return null;
                string query = url.Substring(q + 1);
                int h = query.IndexOf('#');
                if (h >= 0) query = query.Substring(0, h);
                foreach (string pair in query.Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    // Skips pairs that have no '=' and pairs with an empty name such as "=x".
                    if (eq <= 0) continue;
                    string k = pair.Substring(0, eq);
                    if (!string.Equals(k, TypeQueryKey, StringComparison.OrdinalIgnoreCase)) continue;
                    // The first matching parameter decides the result, even when its value is
                    // unknown. For example, "?utm_source=mind&utm_source=flow" yields "mind".
                    return TypeKeyOfSource(Uri.UnescapeDataString(pair.Substring(eq + 1)));
                }
            }
            catch { }
            return null;
        }

        /// <summary>空正文/未知类型 -> 原样；已带生成指令 -> 原样（幂等）；否则 指令换行 正文。</summary>
        public static string Compose(string typeKey, string content)
        {
            string body = content ?? "";
            if (body.Length == 0) return body;
            string instruction = InstructionOf(typeKey);
            if (instruction == null) return body;
            // Because every instruction shares this prefix, calling Compose again on its own
            // output returns that output unchanged.
            if (body.StartsWith(InstructionPrefix, StringComparison.Ordinal)) return body;
            return instruction + "\n" + body;
        }

        /// <summary>直接由落地页 URL 中的类型组合正文。</summary>
        public static string ComposeByUrl(string url, string content)
        {
            return Compose(TypeKeyOfUrl(url), content);
        }
    }
}
