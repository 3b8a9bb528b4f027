/*
 * Reads, writes and deletes cookies through HttpContext.Current, so it works only while a request
 * is being handled. Changes go to the response, which carries them to the browser, and to the
 * request collection, so later reads in the same request see them.
 */
using System;
using System.Web;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 类型：通用
    /// 说明：Cookie通用方法。
    /// </summary>
    public sealed class CookieHelper
    {
        #region Cookie通用方法

        /// <summary>
        /// 获取Cookie内容(GetCookie)。
        /// </summary>
        /// <param name="cookieName">Cookie名称。</param>
        /// <returns>返回Cookie值。</returns>
        public static string GetCookie(string cookieName)
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[cookieName];
            // An absent cookie gives String.Empty rather than null.
            return (cookie == null) ? string.Empty : cookie.Value;
        }

        /// <summary>
        /// 设置Cookie内容(SetCookie)。
        /// </summary>
        /// <param name="cookieName">Cookie名称。</param>
        /// <param name="cookieValue">Cookie值。</param>
        public static void SetCookie(string cookieName, string cookieValue)
        {
            HttpCookie cookie = new HttpCookie(cookieName, cookieValue);
            // Path "/" makes the cookie visible to every path of the site.
            cookie.Path = "/";
            if (HttpContext.Current.Request.Cookies[cookieName] != null)
            {
                // The old request entry is removed before the new one is set, so GetCookie in this
                // same request returns the new value.
                HttpContext.Current.Request.Cookies.Remove(cookieName);
            }
            HttpContext.Current.Response.Cookies.Set(cookie);
            HttpContext.Current.Request.Cookies.Set(cookie);
        }

        /// <summary>
        /// 删除Cookie内容(DeleteCookie)。
        /// </summary>
        /// <param name="cookieName">Cookie名称。</param>
        public static void DeleteCookie(string cookieName)
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[cookieName];
            if (cookie != null)
            {
                // A past expiry tells the browser to drop the cookie. Only a cookie present in the
                // request is expired, so nothing is sent when it is absent.
                cookie.Expires = DateTime.Now.AddYears(-3);
                HttpContext.Current.Response.Cookies.Add(cookie);
                HttpContext.Current.Request.Cookies.Remove(cookieName);
            }
        }

        #endregion
    }
}
