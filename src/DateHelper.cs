using System;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 类型：日期。
    /// 说明：日期与 Unix 时间戳的转换帮助类。
    /// </summary>
    public sealed class DateHelper
    {
        #region 变量定义

        // Unix 纪元。
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        #endregion

        #region 转换

        /// <summary>
        /// 日期转 Unix 时间戳。
        /// </summary>
        /// <param name="dateTime">日期。</param>
        /// <param name="isMillisecond">true 为毫秒，false 为秒。</param>
        /// <returns>返回 Unix 时间戳。</returns>
        public static long DateTimeToUnixTimestamp(DateTime dateTime, bool isMillisecond)
        {
            TimeSpan span = dateTime.ToUniversalTime() - UnixEpoch;
            return isMillisecond ? (long)span.TotalMilliseconds : (long)span.TotalSeconds;
        }

        /// <summary>
        /// Unix 时间戳转日期。
        /// </summary>
        /// <param name="unixTimestamp">Unix 时间戳。</param>
        /// <param name="isMillisecond">true 为毫秒，false 为秒。</param>
        /// <returns>返回本地时间。</returns>
        public static DateTime UnixTimestampToDateTime(long unixTimestamp, bool isMillisecond)
        {
            return (isMillisecond ? UnixEpoch.AddMilliseconds(unixTimestamp) : UnixEpoch.AddSeconds(unixTimestamp)).ToLocalTime();
        }

        #endregion
    }
}
