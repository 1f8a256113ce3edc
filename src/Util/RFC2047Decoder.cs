/*
 * Decodes MIME encoded words of the form =?charset?X?text?= inside a string. Parse walks the input
 * once, keeping plain text and collecting each encoded word, with '_' turned into a space, up to
 * its closing "?=". It hands each word to ParseEncodedWord, which reads the charset and the B
 * (Base64) or Q (quoted-printable) marker and decodes the text with that charset.
 * ParseQuotedPrintable does the quoted-printable step in place over the ASCII bytes of its input.
 * An unknown charset or bad Base64 throws out of Parse.
 */
using System;
using System.Text;

namespace NSEC.Core.Util
{
    public static class RFC2047Decoder
    {
        /// <summary>
        /// 解码编码后的字符串
        /// <STRONG>包含编码标记，如=?gb2312?B?XXXX?=</STRONG>
        /// </summary>
        /// <param name="input">编码后的字符串</param>
        /// <returns>解码后的字符串</returns>
        public static string Parse(string input)
        {
            // skipped is true while inside an encoded word, and programTag counts the '?' seen
            // there. The fourth '?' followed by '=' closes the word, because the first three only
            // delimit the charset and the encoding. blankNeedAdded becomes true at the first
            // encoded word and stays set.
            StringBuilder result = new StringBuilder();
            StringBuilder rfc2047 = new StringBuilder();
            StringBuilder normalString = new StringBuilder();
            bool skipped = false;
            bool blankNeedAdded = false;
            int programTag = 0;
            for (int i = 0; i < input.Length; )
            {
                char current = input[i];
                switch (current)
                {
                    case '=':
                        char next1 = ( i == input.Length - 1 ) ? ' ' : input[i + 1];
                        // A "=?" met while already inside an encoded word is taken as ordinary
                        // content.
                        if (!skipped && next1 == '?')
                        {
                            // Text before the first encoded word is always kept. After that, a gap
                            // holding only whitespace is dropped, so "=?utf-8?Q?a?= =?utf-8?Q?b?="
                            // gives "ab", while a gap with any other character is kept whole,
                            // spaces included.
                            if (blankNeedAdded == false || (blankNeedAdded && normalString.ToString().Trim().Length > 0))
                            {
                                result.Append(normalString.ToString());
                            }
                            normalString = new StringBuilder();
                            blankNeedAdded = true;
                            skipped = true; // find start
                            programTag = 0;
                        }
                        break;
                    case '?':
                        if (skipped)
                        {
                            programTag++;
                            char next2 = ( i == input.Length - 1 ) ? ' ' : input[i + 1];
                            if (programTag > 3 && next2 == '=')
                            {
                                skipped = false;
                                rfc2047.Append(current);
                                rfc2047.Append(next2);
                                result.Append(ParseEncodedWord(rfc2047.ToString()));
                                rfc2047 = new StringBuilder();
                                // Skips the '?' and '=' just appended and resumes after the
                                // closing marker.
                                i += 2;
                                continue;
                            }
                        }
                        break;
                }

                if (skipped)
                {
                    // Underscores become spaces only inside encoded words, for both B and Q words.
                    rfc2047.Append(( '_' == current ) ? ' ' : current);
                    i++;
                }
                else
                {
                    normalString.Append(current);
                    i++;
                }
            }

            // An encoded word never closed by "?=" is kept as text, each '_' read as a space.
            result.Append(normalString.ToString());
            result.Append(rfc2047.ToString());
            return result.ToString();
        }


        /// <summary>
        /// 对编码内容解码
        /// </summary>
        /// <param name="input">编码后的字符串，理想状态下为=?gb2312?B?XXXX?=</param>
        /// <returns>解码后的字符串</returns>
        private static string ParseEncodedWord(string input)
        {
            StringBuilder sb = new StringBuilder();

            if (!input.StartsWith("=?"))
            {
                return input;
            }

            if (!input.EndsWith("?="))
            {
                return input;
            }
            // The charset is the text between "=?" and the next '?'. For "=?utf-8?Q?a?=" that is
            // "utf-8", the marker sits at index 8 and the text starts at index 10. An empty
            // charset falls back to ASCII.
            string charset = input.Substring(2, input.IndexOf("?", 2, StringComparison.Ordinal) - 2);

            Encoding enc = Encoding.ASCII;
            if (!string.IsNullOrEmpty(charset))
            {
                // Encoding.GetEncoding throws for a charset it does not know.
                enc = Encoding.GetEncoding(charset);
            }

            char encoding = input[charset.Length + 3];
            int startPos = charset.Length + 5;

            switch (char.ToLowerInvariant(encoding))
            {
                case 'q':
                    sb.Append(ParseQuotedPrintable(enc, input, startPos, true));
                    break;
                case 'b':
                    // The Base64 text runs from startPos up to, but not including, the trailing
                    // "?=".
                    byte[] bbody = Convert.FromBase64String(input.Substring(startPos, input.Length - startPos - 2));
                    string message = enc.GetString(bbody);
                    sb.Append(message);
                    break;
                default:
                    // A marker other than B or Q yields an empty string.
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// 解协议中编码的Quoted-printable字符串
        /// </summary>
        /// <param name="enc">字符串编码类型</param>
        /// <param name="input">编码后的字符串</param>
        /// <returns>解码后的字符串</returns>
        public static string ParseQuotedPrintable(Encoding enc, string input)
        {
            return ParseQuotedPrintable(enc, input, 0, false);
        }

        /// <summary>
        /// 解协议中编码的Quoted-printable字符串
        /// </summary>
        /// <param name="enc">字符串编码类型</param>
        /// <param name="input">编码后的字符串</param>
        /// <param name="startPos">开始解码的索引</param>
        /// <param name="skipQuestionEquals">是否跳过=?</param>
        /// <returns>解码后的字符串</returns>
        public static string ParseQuotedPrintable(Encoding enc, string input, int startPos, bool skipQuestionEquals)
        {
            // Decodes in place: index is where the next decoded byte goes and never runs ahead of
            // i, so reads and writes share one array. Only the bytes from startPos up to index are
            // turned into text with enc. Underscores are not turned into spaces here.
            byte[] body = Encoding.ASCII.GetBytes(input);

            char[] replacement;

            int index = startPos;
            int position = startPos;
            for (int i = position; i < body.Length; )
            {
                byte current = body[i];
                replacement = new char[2];
                switch (current)
                {
                    case 61: // =
                        // An '=' in the last two positions cannot start an escape, so it is copied
                        // as is.
                        if (i >= ( body.Length - 2 ))
                        {
                            body[index] = body[i];
                            index++;
                            i++;
                        }
                        else
                        {
                            #region 编码
                            int matchedTag = 0;
                            // A CR or LF in either of the next two bytes marks a soft line break.
                            // "=\r\n" skips all three bytes, and "=\n" followed by other text
                            // skips two.
                            for (int m = 0; m < 2; m++)
                            {
                                char nm = (char)body[i + m + 1];
                                if ('\r' == nm || '\n' == nm)
                                {
                                    matchedTag++;
                                }
                            }
                            if (matchedTag > 0)
                            {
                                i += 1 + matchedTag;
                            }
                            else
                            {
                                try
                                {
                                    replacement[0] = (char)body[i + 1];
                                    replacement[1] = (char)body[i + 2];
                                    string val = new string(replacement, 0, 2);
                                    // "=41" becomes byte 0x41 and advances three. An invalid pair
                                    // such as "=4G" throws here, which drops just the '=' and
                                    // continues with the next byte.
                                    byte newVal = Convert.ToByte(val, 16);
                                    body[index] = newVal;
                                    index++;
                                    i += 3;
                                }
                                catch (Exception) // hex 到 byte 的转换不成功
                                {
                                    i++;
                                }
                            }
                            #endregion
                        }
                        break;
                    case 63: // ?
                        // With skipQuestionEquals, each "?=" is dropped, which removes the encoded
                        // word's closing marker.
                        if (skipQuestionEquals && body[i + 1] == 61) // =
                        {
                            i += 2;
                        }
                        else
                        {
                            body[index] = body[i];
                            index++;
                            i++;
                        }
                        break;
                    default:
                        body[index] = body[i];
                        index++;
                        i++;
                        break;
                }
            }
            string v = string.Empty;
            int len = index - startPos;
            // When nothing was decoded the result is an empty string.
            if (len > 0)
            {
                v = enc.GetString(body, startPos, len);
            }
            return v;
        }

    }
}
