/*
 * Shortens text for display to a width counted in GBK bytes, where Chinese characters count as
 * two. getDes appends "..." only when the text is too long. getTruncate cuts back at the last
 * space, period, colon or closing parenthesis, recursing until the piece fits, and cuts by byte
 * count only when none of these remain.
 */
using System;
using System.Text;

namespace NSEC.Core.Util
{
    public class Truncate
    {
        public static string getDes(string des, int index)
        {
            if (Text_Length(des) > index)
            {
                return getTruncate(des, index) + "...";
            }
            else
            {
                return des;
            }
        }


        private static string getTruncate(string des, int index)
        {
            string strValue = des;
            int value = 0;
            if (Text_Length(des) > index)
            {
                // For example, "hello world foo" with index 8 cuts to "hello world", still 11
                // wide, then to "hello", which fits.
                value = des.LastIndexOf(" ");
                if (value == -1)
                    value = des.LastIndexOf(".");

                if (value == -1)
                    value = des.LastIndexOf(":");

                if (value == -1)
                    value = des.LastIndexOf(")");

                if (value == -1)
                {
                    byte[] byteStr = System.Text.Encoding.GetEncoding(936).GetBytes(des);
                    strValue = System.Text.Encoding.GetEncoding(936).GetString(byteStr, 0, index);
                    // A '?' in the decoded text takes one more byte, since decoding half of a
                    // two-byte character yields '?'.
                    if (strValue.LastIndexOf("?") != -1)
                        strValue = System.Text.Encoding.GetEncoding(936).GetString(byteStr, 0, index + 1);

                    return strValue;
                }

                strValue = des.Substring(0, value);
                strValue = getTruncate(strValue, index);
            }

            return strValue;
        }

        /// <summary>
        ///  Text_Length 主要计算字符的长度，中文是两个字符
        /// </summary>
        private static int Text_Length(string Text)//计算字符长度，一个汉字长度为2
        {
            // Counts each character by its GBK byte count, capped at 2, so "ab中" gives 4.
            int value = 0;
            for (int i = 0; i < Text.Length; i++)
            {
                if (System.Text.Encoding.GetEncoding(936).GetBytes(Text.Substring(i, 1)).Length > 1)
                {
                    value = value + 2;//一个汉字为两个字节
                }
                else
                {
                    value = value + 1;
                }
            }
            return value;
        }  

    }
}
