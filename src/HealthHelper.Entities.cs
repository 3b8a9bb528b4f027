using System;
using Newtonsoft.Json;
namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 健康助手
    /// </summary>
    public sealed partial class HealthHelper
    {
        #region 分类结果

        /// <summary>
        /// 获取健康码返回结果
        /// </summary>
        public sealed partial class HealthCodeEntity
        {
            /// <summary>
            /// 健康码Base64
            /// </summary>
            [JsonProperty("healthCode", NullValueHandling = NullValueHandling.Ignore)]
            public string HealthCode { get; set; }
        }

        /// <summary>
        /// 获取核酸检测结果返回结果
        /// </summary>
        public sealed class NucleicAcidEntity
        {
            /// <summary>
            /// 核酸类别
            /// </summary>
            [JsonProperty("nucleicAcidName", NullValueHandling = NullValueHandling.Ignore)]
            public string NucleicAcidName { get; set; }

            /// <summary>
            /// 核酸检测时间
            /// </summary>
            [JsonProperty("nucleicAcidTime", NullValueHandling = NullValueHandling.Ignore)]
            public DateTime? NucleicAcidTime { get; set; }

            /// <summary>
            /// 核酸检测结果 
            /// </summary>
            [JsonProperty("nucleicAcidResult", NullValueHandling = NullValueHandling.Ignore)]

            public string NucleicAcidResult { get; set; }
        }

        /// <summary>
        /// 疫苗接种记录返回结果
        /// </summary>
        public sealed class VaccineInoculationEntity
        {
            /// <summary>
            /// 疫苗名称
            /// </summary>
            [JsonProperty("vaccineName", NullValueHandling = NullValueHandling.Ignore)]
            public string VaccineName { get; set; }

            /// <summary>
            /// 接种时间
            /// </summary>
            [JsonProperty("vaccinationTime", NullValueHandling = NullValueHandling.Ignore)]
            public DateTime? VaccinationTime { get; set; }

            /// <summary>
            /// 接种地点
            /// </summary>
            [JsonProperty("vaccinationSite", NullValueHandling = NullValueHandling.Ignore)]
            public string VaccinationSite { get; set; }
        }
        /// <summary>
        /// 健康信息。包含防疫及健康信息。
        /// </summary>
        public sealed class HealthInfoEntity
        {
            /// <summary>
            /// 身份证
            /// </summary>
            [JsonProperty("idCard", NullValueHandling = NullValueHandling.Ignore)]
            public string IDCard { get; set; }
            /// <summary>
            /// 姓名
            /// </summary>
            [JsonProperty("realName", NullValueHandling = NullValueHandling.Ignore)]
            public string RealName { get; set; }

            /// <summary>
            /// 健康码Base64
            /// </summary>
            [JsonProperty("healthCode", NullValueHandling = NullValueHandling.Ignore)]
            public string HealthCode { get; set; }
            /// <summary>
            /// 健康码不是绿码的原因
            /// </summary>
            [JsonProperty("healthCodeReason", NullValueHandling = NullValueHandling.Ignore)]
            public string HealthCodeReason { get; set; }

            /// <summary>
            /// 行程码
            /// </summary>
            [JsonProperty("travelCode", NullValueHandling = NullValueHandling.Ignore)]

            public int TravelCode { get; set; }


            /// <summary>
            /// 途经停留城市
            /// </summary>
            [JsonProperty("passCity", NullValueHandling = NullValueHandling.Ignore)]
            public string PassCity { get; set; }

            /// <summary>
            /// 核酸类别
            /// </summary>
            [JsonProperty("nucleicAcidName", NullValueHandling = NullValueHandling.Ignore)]
            public string NucleicAcidName { get; set; }

            /// <summary>
            /// 核酸检测时间
            /// </summary>
            [JsonProperty("nucleicAcidTime", NullValueHandling = NullValueHandling.Ignore)]
            public DateTime? NucleicAcidTime { get; set; }

            /// <summary>
            /// 核酸检测结果 
            /// </summary>
            [JsonProperty("nucleicAcidResult", NullValueHandling = NullValueHandling.Ignore)]

            public string NucleicAcidResult { get; set; }
            /// <summary>
            /// 接种次数
            /// </summary>
            [JsonProperty("vaccinationNum", NullValueHandling = NullValueHandling.Ignore)]

            public int VaccinationNum { get; set; }

            /// <summary>
            /// 接种时间
            /// </summary>
            [JsonProperty("vaccinationTime", NullValueHandling = NullValueHandling.Ignore)]
            public DateTime? VaccinationTime { get; set; }

            /// <summary>
            /// 接种地点
            /// </summary>
            [JsonProperty("vaccinationSite", NullValueHandling = NullValueHandling.Ignore)]
            public string VaccinationSite { get; set; }
        }

        /// <summary>
        /// 详细到区县级别地区风险
        /// </summary>
        public sealed class AreaInfoEntity
        {
            /// <summary>
            /// 风险类型
            /// </summary>
            [JsonProperty("riskType", NullValueHandling = NullValueHandling.Ignore)]
            public int RiskType { get; set; }

            /// <summary>
            /// 该风险数据更新时间
            /// </summary>
            [JsonProperty("updateTime", NullValueHandling = NullValueHandling.Ignore)]
            public DateTime UpdateTime { get; set; }
        }

        /// <summary>
        /// 获取请求密钥
        /// </summary>
        public sealed class RequestSecretEntity
        {
            /// <summary>
            /// 请求密钥
            /// </summary>
            [JsonProperty("requestSecret", NullValueHandling = NullValueHandling.Ignore)]
            public string RequestSecret { get; set; }
            /// <summary>
            /// 请求密钥有效时间
            /// </summary>
            [JsonProperty("effectiveTime", NullValueHandling = NullValueHandling.Ignore)]
            public DateTime EffectiveTime { get; set; }

        }
        #endregion

    }
}
