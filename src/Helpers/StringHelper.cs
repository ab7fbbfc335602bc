/*
 * Provides two string helpers. One builds random strings from a fixed alphabet, using the
 * cryptographic random number generator. The other compares comma-separated item lists while
 * ignoring the order of their items.
 */
using System.Security.Cryptography;
namespace ELROLIN.Common.Base.Helpers;


public static class StringHelper
{
    /// <summary>
    /// 获取长度为length的字符串
    /// </summary>
    /// <param name="length"></param>
    /// <returns></returns>
    public static string CreateNoncestr(int length)
    {
        // The 56-character alphabet leaves out l, o, I, O, 0 and 1. A length of zero or less gives
        // an empty string.
        string chars = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string res = "";
        for (int i = 0; i < length; i++)
        {
            res = res + chars[RandomNumberGenerator.GetInt32(chars.Length)];
        }
        return res;
    }
    public static bool CompSkuStr(string str1, string str2)
    {
        // The item-by-item match is tried only when both strings contain a comma; otherwise only
        // exact equality at 259 decides.
        if (str1 != null && str2 != null && str1.IndexOf(",") != -1 && str2.IndexOf(",") != -1)
        {
            string[] strs1 = str1.Split(',');
            string[] strs2 = str2.Split(',');
            int chkCount = 0;
            foreach (string strs1_str in strs1)
            {
                for (int i = 0; i < strs2.Length; i++)
                {
                    if (strs1_str.Equals(strs2[i]))
                    {
                        // A matched item is used up, so a repeated item needs a repeat on the
                        // other side.
                        strs2[i] = null;
                        chkCount++;
                        break;
                    }
                }
            }
            // "a,b" against "b,a" matches 2 of 2 and returns true. "a,a" against "a,b" matches
            // only 1, and the strings are not equal, so it returns false.
            if (chkCount == strs1.Count() && chkCount == strs2.Count()) return true;
        }
        // A null str1 always gives false, even when str2 is also null.
        if (str1!=null && str1.Equals(str2)) return true;
        return false;
    }
}
