/*
 * Static helpers for display and input checks: formatting second counts and byte sizes, reading
 * XML node text or values with defaults for missing nodes, and parsing integers with a fallback.
 * Others convert between full-width and half-width characters, resize bitmaps, and match phone
 * numbers and text with regular expressions. The methods share no state; only ToSbc is an instance
 * method.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;

namespace NSEC.Core.Util
{
    /// <summary>
    /// 各类方法
    /// </summary>
    public class CommonUtil
    {
        /// <summary>
        /// 秒转为小时 分钟 秒
        /// </summary>
        public static String converTime(int time)
        {
            String h = string.Empty;
            String m = string.Empty;
            String s = string.Empty;

            if (time >= 3600)
            {
                // For example, 3725 gives "1小时", then 125 / 60 = 2 gives "2分" and 3725 % 60 = 5
                // gives "5秒", for "1小时2分5秒".
                h = string.Format("{0}小时", time / 3600);
            }

            if (time >= 60)
            {
                int m1 = (time % 3600) / 60;
                if (m1 != 0)
                {
                    m = string.Format("{0}分", m1);
                }
            }

            int s1 = time % 60;

            // Seconds show when nonzero or when nothing else was shown: 0 returns "0秒", while 3600
            // returns "1小时".
            if (s1 != 0 || (string.IsNullOrEmpty(h) && string.IsNullOrEmpty(m)))
            {
                s = string.Format("{0}秒", s1);
            }

            return h + m + s;
        }
        /// <summary>
        /// 将秒convert 时分秒
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static String ConvertTime(int time)
        {
            // The format "00:" pads to two digits and appends a colon, so 3725 gives "01:02:05".
            string h = String.Format("{0:00:}", time / 3600);
            string m = String.Format("{0:00:}", (time % 3600) / 60);
            string s = String.Format("{0:00}", (time % 60));
            return h + m + s;
        }
        /// <summary>
        /// 转成int类型
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static int TimeToString(string time)
        {
            // Inverse of ConvertTime: "01:02:05" gives 3725. Fewer than three parts throws
            // IndexOutOfRangeException; non-numeric parts throw FormatException.
            string[] parts = time.Split(':');
            int h = Convert.ToInt32(parts[0]);
            int m = Convert.ToInt32(parts[1]);
            int s = Convert.ToInt32(parts[2]);
            return h * 3600 + m * 60 + s;
        }
        /// <summary>
        /// 上下传输速度
        /// </summary>
        public static String GetRateData(double value)
        {
            // value is treated as bytes: 2048 gives "2KB/S", and 1536000 is 1500 KB, so it gives
            // "1.5MB/S".
            double d = value / 1024;
            if (d < 1024)
            {
                return String.Format("{0}KB/S", Math.Round(d, 1));
            }
            else
            {
                return String.Format("{0}MB/S", Math.Round(d / 1024, 1));
            }
        }        

        /// <summary>
        /// 判断节点是否为空
        /// </summary>
        public static String IsNullNode(XmlNode node)
        {
            if (node == null)
            {
                return "";
            }
            else
            {
                return node.InnerText;
            }
        }
        /// <summary>
        /// 获取节点属性值
        /// </summary>
        public static String IsNullAttributes(XmlNode node)
        {
            // node.Value holds the text of attribute and text nodes but is null for elements.
            if (node == null)
            {
                return "";
            }
            else
            {
                return node.Value;
            }
        }
        /// <summary>
        /// 节点为空设置为0
        /// </summary>
        public static int NodeZero(XmlNode node)
        {
            if (node == null)
            {
                return 0;
            }
            else
            {
                // Non-numeric text throws FormatException; only a missing node maps to 0.
                return Convert.ToInt32(node.InnerText);
            }
        }
        /// <summary>
        /// 属性为空设置为0
        /// </summary>
        public static int AttributesZero(XmlNode node)
        {
            if (node == null)
            {
                return 0;
            }
            else
            {
                // A null Value converts to 0; non-numeric text throws FormatException.
                return Convert.ToInt32(node.Value);
            }
        }

        /// <summary>
        /// 将字符串转变为int
        /// </summary>
        /// <param name="rawString">字符串</param>
        /// <param name="repValue">默认值</param>
        /// <returns></returns>
        public static int StringToInt(string rawString, int repValue)
        {
            // Null, empty, non-numeric and out-of-range text all return repValue: "42" gives 42,
            // "4x" gives repValue.
            try
            {
                if (!String.IsNullOrEmpty(rawString))
                {
                    return int.Parse(rawString);
                }
            }
            catch
            {

            }

            return repValue;
        }
        /// <summary>
        /// 获取随机数
        /// </summary>
        /// <param name="maxValue"></param>
        /// <returns></returns>
        public static int GetRadValue(int maxValue)
        {
            long seed = DateTime.Now.Ticks;
            // ORs the low and high 32 bits of the tick count into the seed, so calls within the
            // same tick get the same seed and the same number.
            Random r = new Random(((int)(seed & 0xffffffffL) | (int)(seed >> 32)));
            // Returns 0 to maxValue - 1; maxValue 0 returns 0, and a negative one throws
            // ArgumentOutOfRangeException.
            return r.Next(0, maxValue);
        }
        /// <summary>
        /// 获取流量数
        /// </summary>
        public static String GetFlowData(double rate)
        {
            // Same scaling as GetRateData without the per-second suffix: 5242880 gives "5MB".
            double d = rate / 1024;
            if (d < 1024)
            {
                return String.Format("{0}KB", Math.Round(d, 1));
            }
            else
            {
                return String.Format("{0}MB", Math.Round(d / 1024, 1));
            }
        }
        /// <summary>
        /// 去除全角空和半角空
        /// </summary>
        public static String Space(String input)
        {
            String value = String.Empty;
            if (input != null && !string.IsNullOrEmpty(input))
            {
                input = input.Replace(' ', ' ');
                // U+3000, the full-width space, becomes an ordinary space.
                input = input.Replace('　', ' ');//这里用的是全角
                char[] c = input.ToCharArray();
                for (int i = 0; i < c.Length; i++)
                {
                    if (c[i] == 12288)
                    {
                        c[i] = (char)' ';
                        break;
                    }
                }
                value = new String(c);
                // Each whitespace run, tabs and newlines included, becomes one space, and the ends
                // are not trimmed: " a\t\tb" becomes " a b".
                value = new Regex("[\\s]+").Replace(value, " ");
            }
            return value;
        }
        /// <summary>
        /// 全角转半角
        /// </summary>
        /// <param name="input">全角文本</param>
        /// <returns>半角文本</returns>
        public static String ToDbc(String input)
        {
            // A null input throws; U+3000 maps to the ASCII space.
            char[] c = input.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] == 12288)
                {
                    c[i] = (char)32;
                    continue;
                }
                // Full-width forms U+FF01 to U+FF5E sit 65248 above ASCII, so 'Ａ' (65313) becomes
                // 'A' (65).
                if (c[i] > 65280 && c[i] < 65375)
                    c[i] = (char)(c[i] - 65248);
            }
            return new String(c);
        }
        /// <summary>
        /// 半角转全角
        /// </summary>
        /// <param name="input">半角文本</param>
        /// <returns>全角文本</returns>
        public String ToSbc(String input)
        {
            // Reverse of ToDbc: space becomes U+3000 and ASCII 33 to 126 moves up 65248, so 'A'
            // (65) becomes 'Ａ' (65313); other characters are unchanged.
            char[] c = input.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] == 32)
                {
                    c[i] = (char)12288;
                    continue;
                }
                if (c[i] > 32 && c[i] < 127)
                    c[i] = (char)(c[i] + 65248);
            }
            return new String(c);
        }
        /// <summary> 
        /// 重设图片大小 
        /// </summary> 
        /// <param name="bmp">原始Bitmap </param> 
        /// <param name="newW">新的宽度</param> 
        /// <param name="newH">新的高度</param> 
        /// <returns>处理以后的图片</returns> 
        public static Bitmap ResizeImage(Bitmap bmp, int newW, int newH)
        {
            // Stretches the whole source to newW by newH without keeping the aspect ratio; any
            // exception, such as a zero size, returns null.
            try
            {
                Bitmap newImage = new Bitmap(newW, newH);
                Graphics gteamp = Graphics.FromImage(newImage);
                gteamp.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gteamp.DrawImage(bmp, new Rectangle(0, 0, newW, newH),
                    new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);
                gteamp.Dispose();
                return newImage;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// 判断是否为电话号码
        /// </summary>
        public static bool IsTel(string tel)
        {
            //以400开始 为特殊电话
            if (tel.StartsWith("400"))
            {
                // These patterns are unanchored, so they match anywhere in the string:
                // "400-123-4567" and "4001234567" both pass.
                return Regex.IsMatch(tel, "400-\\d{3,4}-\\d{3,4}") || Regex.IsMatch(tel, "400\\d{7}");

            }
            else
            {
                // Landline: an optional area code (0 plus 2 or 3 digits and a hyphen), a 7 or 8
                // digit number starting 2 to 9, and an optional hyphen with a 1 to 4 digit
                // extension, e.g. "010-82345678-12"; otherwise the IsMobile pattern applies.
                return Regex.IsMatch(tel, @"^(0[0-9]{2,3}\-)?([2-9][0-9]{6,7})+(\-[0-9]{1,4})?$") ||
                    Regex.IsMatch(tel, @"^1[3578]\d{9}$");
            }
        }
        /// <summary>
        /// 判断是否为手机号码
        /// </summary>
        public static bool IsMobile(string mobile)
        {
            // Eleven digits, starting with 1 and then 3, 5, 7 or 8: "13812345678" matches,
            // "12812345678" does not.
            return Regex.IsMatch(mobile, @"^1[3578]\d{9}$");
        }
        /// <summary>
        /// 判断是否全为中文或全为英文和数字
        /// </summary>
        public static bool IsEngOrChi(string str)
        {
            //匹配中文
            if (Regex.IsMatch(str, @"^[\u4e00-\u9fa5]+$"))
                return true;
            //匹配英文和数字
            return Regex.IsMatch(str, @"^[A-Za-z0-9]+$");

        }
    }

}
