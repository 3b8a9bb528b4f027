// Stand-in for the Getui push SDK (no registry serves it here): only the members PushHelper calls.
// A push service commands devices, so nothing is sent: the reply is worked out from the call,
// "ok" when the message could be delivered, else a named error, as the service would answer.
using System.Collections.Generic;
using com.igetui.api.openservice.igetui;
using com.igetui.api.openservice.igetui.template;

namespace com.igetui.api.openservice
{
    public class IGtPush
    {
        private readonly string host;
        private readonly string appKey;
        private readonly string masterSecret;

        public IGtPush(string host, string appKey, string masterSecret)
        {
            this.host = host;
            this.appKey = appKey;
            this.masterSecret = masterSecret;
        }

        public string pushMessageToApp(AppMessage message)
        {
            string error = Check(message.Data);
            if (error == null && (message.AppIdList == null || !message.AppIdList.Contains(message.Data.AppId)))
            {
                error = "AppidError";
            }
            return Reply(error);
        }

        public string pushMessageToSingle(SingleMessage message, Target target)
        {
            string error = Check(message.Data);
            if (error == null && (target == null || target.appId != message.Data.AppId))
            {
                error = "AppidError";
            }
            if (error == null && string.IsNullOrEmpty(target.clientId))
            {
                error = "target_err";
            }
            return Reply(error);
        }

        private string Check(TransmissionTemplate template)
        {
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(appKey) || string.IsNullOrEmpty(masterSecret) || template == null || template.AppKey != appKey)
            {
                return "sign_error";
            }
            if (string.IsNullOrEmpty(template.AppId))
            {
                return "AppidError";
            }
            return string.IsNullOrEmpty(template.TransmissionContent) ? "NullMsgCommon" : null;
        }

        private static string Reply(string error)
        {
            return "{\"result\":\"" + (error ?? "ok") + "\"}";
        }
    }
}

namespace com.igetui.api.openservice.igetui
{
    public class Target
    {
        public string appId { get; set; }

        public string clientId { get; set; }
    }

    public class SingleMessage
    {
        public bool IsOffline { get; set; }

        public long OfflineExpireTime { get; set; }

        public TransmissionTemplate Data { get; set; }
    }

    public class AppMessage : SingleMessage
    {
        public List<string> AppIdList { get; set; }
    }
}

namespace com.igetui.api.openservice.igetui.template
{
    using com.igetui.api.openservice.payload;

    public class TransmissionTemplate
    {
        public string AppId { get; set; }

        public string AppKey { get; set; }

        public int TransmissionType { get; set; }

        public string TransmissionContent { get; set; }

        public APNPayload APNInfo { get; private set; }

        public void setAPNInfo(APNPayload payload)
        {
            APNInfo = payload;
        }
    }
}

namespace com.igetui.api.openservice.payload
{
    public class APNPayload
    {
        public SimpleAlertMsg AlertMsg { get; set; }

        public int ContentAvailable { get; set; }
    }

    public class SimpleAlertMsg
    {
        public SimpleAlertMsg(string alertMsg)
        {
            this.alertMsg = alertMsg;
        }

        public string alertMsg { get; }
    }
}
