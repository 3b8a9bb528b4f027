/*
 * Sends a push message through the igetui open service SDK, either to all devices of one app or to
 * a single client ID. Both methods build the same TransmissionTemplate with an APN payload that
 * carries the same text. They wrap it in an offline-capable message and send it with an IGtPush
 * built from the app key and master secret. Success is reported only when the JSON reply's result
 * field reads ok.
 */
using System.Collections.Generic;
using com.igetui.api.openservice;
using com.igetui.api.openservice.igetui;
using com.igetui.api.openservice.igetui.template;
using com.igetui.api.openservice.payload;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 个推助手类
    /// </summary>
    public sealed class PushHelper
    {
        #region 推送消息到App
        /// <summary>
        /// 推送消息到App
        /// </summary>
        /// <param name="appID">应用ID</param>
        /// <param name="appKey">应用Key</param>
        /// <param name="masterSecret">应用MasterSecret</param>
        /// <param name="messageContent">消息内容</param>
        public static bool PushMessageToApp(string appID, string appKey, string masterSecret, string messageContent)
        {
            // Any exception thrown inside this block is swallowed and turned into a false return,
            // whether it comes from building the message, the network call or reading the reply,
            // so callers cannot tell one cause of failure from another.
            try
            {
                TransmissionTemplate template = new TransmissionTemplate
                {
                    AppId = appID,
                    AppKey = appKey,
                    TransmissionType = 2,
                    TransmissionContent = messageContent,
                };
                // The APN payload repeats the message as its alert text, so iOS devices get a
                // visible alert as well as the transmission content; ContentAvailable is set to 1
                // next to it.
                template.setAPNInfo(new APNPayload
                {
                    AlertMsg = new SimpleAlertMsg(messageContent),
                    ContentAvailable = 1
                });
                // AppIdList holds only the app ID passed in, so the broadcast reaches that one
                // app's devices.
                AppMessage message = new AppMessage
                {
                    IsOffline = true,
                    OfflineExpireTime = 43200000,
                    Data = template,
                    AppIdList = new List<string> { appID }
                };
                // The result value is lowercased before the comparison, so OK and ok both count as
                // success; any other value falls through to the false return below.
                if (JsonHelper.GetString(JsonHelper.Deserialize<dynamic>(new IGtPush("https://api.getui.com/apiex.htm", appKey, masterSecret).pushMessageToApp(message)), "result").ToLower() == "ok")
                {
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }
        #endregion

        #region 推送消息到指定用户
        /// <summary>
        /// 推送消息到指定用户
        /// </summary>
        /// <param name="appID">应用ID</param>
        /// <param name="appKey">应用Key</param>
        /// <param name="masterSecret">应用MasterSecret</param>
        /// <param name="clientID">ClientID</param>
        /// <param name="messageContent">消息内容</param>
        public static bool PushMessageToSingle(string appID, string appKey, string masterSecret, string clientID, string messageContent)
        {
            try
            {
                // Builds the same template and APN payload as PushMessageToApp; the two methods
                // differ only in the message type and the Target.
                TransmissionTemplate template = new TransmissionTemplate
                {
                    AppId = appID,
                    AppKey = appKey,
                    TransmissionType = 2,
                    TransmissionContent = messageContent,
                };
                template.setAPNInfo(new APNPayload
                {
                    AlertMsg = new SimpleAlertMsg(messageContent),
                    ContentAvailable = 1
                });
                SingleMessage message = new SingleMessage
                {
                    IsOffline = true,
                    OfflineExpireTime = 43200000,
                    Data = template
                };
                // The Target pairs the client ID with the app ID, so the message goes to that one
                // device registration only.
                Target target = new Target
                {
                    appId = appID,
                    clientId = clientID
                };
                // Uses the same success check as PushMessageToApp: only a result of ok, in any
                // letter case, returns true.
                if (JsonHelper.GetString(JsonHelper.Deserialize<dynamic>(new IGtPush("https://api.getui.com/apiex.htm", appKey, masterSecret).pushMessageToSingle(message, target)), "result").ToLower() == "ok")
                {
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }
        #endregion
    }
}
