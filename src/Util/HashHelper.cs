/*
 * Lowercases the result of MD5Class.MD5String so stored and compared hashes share one letter case.
 */
using System;
using NSEC.Common.MD5;

namespace NSEC.Core.Util
{
    public static class HashHelper
    {
        /// <summary>
        /// 得到MD5加密字符串，字母是小写
        /// </summary>
        public static string GetMD5(string password)
        {
            return MD5Class.MD5String(password).ToLower();
        }
    }
}
