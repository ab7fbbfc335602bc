/*
 * Builds a lowercase hex MD5 digest of a string and several order numbers, each made of a
 * local-clock stamp and random decimal digits, with an optional prefix in front. CreateNo(int) and
 * CreateNo16(string) draw their digits from GetRandomNum, while the other overloads make their own
 * Random and format the number under the lock on obj.
 */
using System.Security.Cryptography;
using System.Text;


namespace ELROLIN.Common.Base.Helpers
{
    public class AlgorithmHelper
    {
        /// <summary>
        /// The input is hashed as UTF-8 bytes, and the 16-byte digest gives a 32-character result.
        /// </summary>
        public static string ComputeMD5Hash(string input)
        {
            // 创建 MD5 实例
            using (MD5 md5 = MD5.Create())
            {
                // 将输入字符串转换为字节数组
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);

                // 计算哈希值
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // 将字节数组转换为十六进制字符串
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "x2" writes each byte as two lowercase hex digits and keeps the leading
                    // zero, so 0x0A becomes "0a".
                    sb.Append(hashBytes[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }

        private static object obj = new object();
        #region 创建单号
        public static string CreateNo()
        {
            return CreateNo("");
        }

        public static string CreateNo(string prefix)
        {
            string no = "";
            Random r = new Random();
            int rN = r.Next(1000000);
            lock (obj)
            {
                // The result is the prefix, 12 clock digits and the random number padded to six
                // digits (42 becomes "000042"), so it is 18 characters longer than the prefix.
                no = prefix + DateTime.Now.ToString("yyMMddHHmmss") + rN.ToString("D6");
            }
            return no;
        }
        public static string CreateNo(int len)
        {
            // The stamp at 56 is 14 digits long, so len 20 adds 6 random digits and len 15 adds
            // one; any len below 15 gives an empty string.
            if (len < 15)
            {
                return "";
            }
            string dtNow = DateTime.Now.ToString("yyMMddHHmmssff");
            string randomNo = GetRandomNum(len - dtNow.Length);
            return dtNow + randomNo;
        }

        private static Random r = Random.Shared;

        public static string GetRandomNum(int len)
        {
            string randomNo = string.Empty;
            // A len of zero or less gives an empty string.
            for (int i = 0; i < len; i++)
            {
                randomNo += r.Next(0, 10).ToString();
            }
            return randomNo;
        }

        #endregion

        #region 创建16位单号
        public static string CreateNo16()
        {
            string no = "";
            Random r = new Random();
            int rN = r.Next(10000);
            lock (obj)
            {
                // The 12 clock digits plus four padded random digits make the 16 characters.
                no = DateTime.Now.ToString("yyMMddHHmmss") + rN.ToString("D4");
            }
            return no;
        }

        public static string CreateNo16(string prefix)
        {
            string dtNow = DateTime.Now.ToString("yyMMddHHmmss");
            // This overload adds only three random digits, so without a prefix the result is 15
            // characters.
            string randomNo = GetRandomNum(3);
            return prefix + dtNow + randomNo;
        }
        #endregion
    }
}
