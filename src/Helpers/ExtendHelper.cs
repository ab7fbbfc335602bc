/*
 * Truncates a decimal to n fractional digits by cutting its string form instead of rounding, then
 * parses the cut text back.
 */
using System;

namespace ELROLIN.Common.Base.Helpers
{
    public static class ExtendHelper
    {
        /// <summary>
        /// decimal截取指定位数
        /// </summary>
        public static decimal CutDecimalWithN(this decimal d, int n)
        {
            string result = d.ToString();
            int begin = result.IndexOf(".");

            // With no dot or too few digits there is nothing to cut, so F-formatting only pads to
            // n places.
            if (begin == -1 || result.Length < begin + n + 1)
            {
                result = string.Format("{0:F" + n.ToString() + "}", d);
            }
            else
            {
                int length = begin;
                if (n != 0)
                {
                    // E.g. 3.14159 with n=2: begin 1, length 4, giving "3.14"; n=0 cuts before the
                    // dot.
                    length = begin + n + 1;
                }
                result = result.Substring(0, length);
            }

            return decimal.Parse(result);
        }
    }
}
