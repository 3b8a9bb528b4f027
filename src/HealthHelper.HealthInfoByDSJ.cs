/*
 * Builds one combined HealthInfoEntity for a person from three lookups, starting from an ID card,
 * a phone number or a QR code. Each entry point checks that the URL, key, secret and identifier
 * are non-empty and gets a HealthCodeEntity. It then fetches a NucleicAcidEntity and a
 * VaccineInoculationEntity list by ID card and flattens them into the result. The same credentials
 * and requestTimeout go to every lookup. The shared errorCode out parameter is reassigned by each
 * call, so it keeps the value set by the last lookup that ran.
 */
using System;
using System.Collections.Generic;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 健康助手
    /// </summary>
    public sealed partial class HealthHelper
    {
        #region 大数金健康宝接口
        /// <summary>
        /// Unlike the phone and QR variants, this one runs the health code and nucleic acid lookups
        /// before deciding whether a result exists. realName is used only when a substitute health
        /// code has to be built.
        /// </summary>
        public static HealthInfoEntity GetHealthInfoForIDCardByDSJ(string requestUrl, string appKey, string requestSecret, string idCard, string realName, out string errorCode, int requestTimeout = 2000)
        {
            // The out parameter must be assigned on every path, including the early null return
            // when an input is empty.
            errorCode = string.Empty;
            if (!string.IsNullOrEmpty(requestUrl)
                && !string.IsNullOrEmpty(appKey)
                && !string.IsNullOrEmpty(requestSecret)
                && !string.IsNullOrEmpty(idCard))
            {
                // Upper-casing here means all three lookups and the returned IDCard receive the
                // same normalized value.
                idCard = idCard.ToUpper();
                HealthCodeEntity healthCode = GetHealthCodeForIDCardByDSJ(requestUrl, appKey, requestSecret, idCard, out errorCode, requestTimeout);
                // This overwrites the errorCode set by the health code lookup, so a health code
                // failure is not reported through errorCode once this call has run.
                NucleicAcidEntity nucleicAcid = GetNucleicAcidByDSJ(requestUrl, appKey, requestSecret, idCard, out errorCode, requestTimeout);
                // A substitute green code is built only when the health code lookup returned null
                // but the nucleic acid lookup returned data. For example, null plus a nucleic
                // record gives a green entity with an empty phone number, while null plus null
                // stays null and the method returns null.
                healthCode = healthCode != null || nucleicAcid == null ? healthCode : new HealthCodeEntity()
                {
                    IDCard = idCard,
                    RealName = realName,
                    PhoneNum = string.Empty,
                    HealthCode = "green"
                };
                if (healthCode != null
                    && !string.IsNullOrEmpty(healthCode.HealthCode))
                {
                    // The vaccine lookup happens only after a usable health code is confirmed, so
                    // no vaccine request is made for a person without one.
                    List<VaccineInoculationEntity> vaccineInoculation = GetVaccineInoculationByDSJ(requestUrl, appKey, requestSecret, idCard, out errorCode, requestTimeout);
                    string nucleicAcidName = nucleicAcid != null ? nucleicAcid.NucleicAcidName : string.Empty;
                    DateTime? nucleicAcidTime = nucleicAcid?.NucleicAcidTime;
                    string nucleicAcidResult = nucleicAcid != null ? nucleicAcid.NucleicAcidResult : string.Empty;
                    // A null list and an empty list both give zero doses.
                    int vaccinationNum = vaccineInoculation != null ? vaccineInoculation.Count : 0;
                    // The last entry in list order supplies the time and site. For example, three
                    // entries give vaccinationNum 3 and index 2. An empty or null list yields null
                    // here and an empty site below.
                    DateTime? vaccinationTime = vaccineInoculation != null && vaccineInoculation.Count > 0 ? vaccineInoculation[vaccinationNum - 1].VaccinationTime : null;
                    string vaccinationSite = vaccineInoculation != null && vaccineInoculation.Count > 0 ? vaccineInoculation[vaccinationNum - 1].VaccinationSite : string.Empty;
                    // HealthCodeReason, TravelCode and PassCity are never filled by these lookups
                    // and are always returned as empty or zero.
                    return new HealthInfoEntity()
                    {
                        IDCard = idCard,
                        RealName = healthCode.RealName,
                        HealthCode = healthCode.HealthCode,
                        HealthCodeReason = string.Empty,
                        TravelCode = 0,
                        PassCity = string.Empty,
                        NucleicAcidName = nucleicAcidName,
                        NucleicAcidTime = nucleicAcidTime,
                        NucleicAcidResult = nucleicAcidResult,
                        VaccinationNum = vaccinationNum,
                        VaccinationTime = vaccinationTime,
                        VaccinationSite = vaccinationSite
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// A missing or empty health code ends the method before any nucleic acid or vaccine
        /// request is made.
        /// </summary>
        public static HealthInfoEntity GetHealthInfoForPhoneByDSJ(string requestUrl, string appKey, string requestSecret, string phoneNum, out string errorCode, int requestTimeout = 2000)
        {
            errorCode = string.Empty;
            if (!string.IsNullOrEmpty(requestUrl)
                && !string.IsNullOrEmpty(appKey)
                && !string.IsNullOrEmpty(requestSecret)
                && !string.IsNullOrEmpty(phoneNum))
            {
                HealthCodeEntity healthCode = GetHealthCodeForPhoneByDSJ(requestUrl, appKey, requestSecret, phoneNum, out errorCode, requestTimeout);
                if (healthCode != null
                    && !string.IsNullOrEmpty(healthCode.HealthCode))
                {
                    // The ID card is passed exactly as the health code lookup returned it,
                    // possibly null or empty and not upper-cased. Upper-casing applies only to the
                    // returned IDCard.
                    NucleicAcidEntity nucleicAcid = GetNucleicAcidByDSJ(requestUrl, appKey, requestSecret, healthCode.IDCard, out errorCode, requestTimeout);
                    List<VaccineInoculationEntity> vaccineInoculation = GetVaccineInoculationByDSJ(requestUrl, appKey, requestSecret, healthCode.IDCard, out errorCode, requestTimeout);
                    string nucleicAcidName = nucleicAcid != null ? nucleicAcid.NucleicAcidName : string.Empty;
                    DateTime? nucleicAcidTime = nucleicAcid?.NucleicAcidTime;
                    string nucleicAcidResult = nucleicAcid != null ? nucleicAcid.NucleicAcidResult : string.Empty;
                    int vaccinationNum = vaccineInoculation != null ? vaccineInoculation.Count : 0;
                    DateTime? vaccinationTime = vaccineInoculation != null && vaccineInoculation.Count > 0 ? vaccineInoculation[vaccinationNum - 1].VaccinationTime : null;
                    string vaccinationSite = vaccineInoculation != null && vaccineInoculation.Count > 0 ? vaccineInoculation[vaccinationNum - 1].VaccinationSite : string.Empty;
                    // RealName and HealthCode come straight from the health code lookup. No
                    // substitute green code is made on this path.
                    return new HealthInfoEntity()
                    {
                        IDCard = !string.IsNullOrEmpty(healthCode.IDCard) ? healthCode.IDCard.ToUpper() : string.Empty,
                        RealName = healthCode.RealName,
                        HealthCode = healthCode.HealthCode,
                        HealthCodeReason = string.Empty,
                        TravelCode = 0,
                        PassCity = string.Empty,
                        NucleicAcidName = nucleicAcidName,
                        NucleicAcidTime = nucleicAcidTime,
                        NucleicAcidResult = nucleicAcidResult,
                        VaccinationNum = vaccinationNum,
                        VaccinationTime = vaccinationTime,
                        VaccinationSite = vaccinationSite
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Follows the same flow as the phone variant; only the first lookup differs, taking the QR
        /// code content instead of a phone number.
        /// </summary>
        public static HealthInfoEntity GetHealthInfoForQRCodeByDSJ(string requestUrl, string appKey, string requestSecret, string qrCode, out string errorCode, int requestTimeout = 2000)
        {
            errorCode = string.Empty;
            if (!string.IsNullOrEmpty(requestUrl)
                && !string.IsNullOrEmpty(appKey)
                && !string.IsNullOrEmpty(requestSecret)
                && !string.IsNullOrEmpty(qrCode))
            {
                HealthCodeEntity healthCode = GetHealthCodeForQRCodeByDSJ(requestUrl, appKey, requestSecret, qrCode, out errorCode, requestTimeout);
                if (healthCode != null
                    && !string.IsNullOrEmpty(healthCode.HealthCode))
                {
                    // As in the phone variant, the later lookups depend on the IDCard the QR
                    // lookup returned, not on any caller-supplied identifier.
                    NucleicAcidEntity nucleicAcid = GetNucleicAcidByDSJ(requestUrl, appKey, requestSecret, healthCode.IDCard, out errorCode, requestTimeout);
                    List<VaccineInoculationEntity> vaccineInoculation = GetVaccineInoculationByDSJ(requestUrl, appKey, requestSecret, healthCode.IDCard, out errorCode, requestTimeout);
                    string nucleicAcidName = nucleicAcid != null ? nucleicAcid.NucleicAcidName : string.Empty;
                    DateTime? nucleicAcidTime = nucleicAcid?.NucleicAcidTime;
                    string nucleicAcidResult = nucleicAcid != null ? nucleicAcid.NucleicAcidResult : string.Empty;
                    int vaccinationNum = vaccineInoculation != null ? vaccineInoculation.Count : 0;
                    DateTime? vaccinationTime = vaccineInoculation != null && vaccineInoculation.Count > 0 ? vaccineInoculation[vaccinationNum - 1].VaccinationTime : null;
                    string vaccinationSite = vaccineInoculation != null && vaccineInoculation.Count > 0 ? vaccineInoculation[vaccinationNum - 1].VaccinationSite : string.Empty;
                    return new HealthInfoEntity()
                    {
                        IDCard = !string.IsNullOrEmpty(healthCode.IDCard) ? healthCode.IDCard.ToUpper() : string.Empty,
                        RealName = healthCode.RealName,
                        HealthCode = healthCode.HealthCode,
                        HealthCodeReason = string.Empty,
                        TravelCode = 0,
                        PassCity = string.Empty,
                        NucleicAcidName = nucleicAcidName,
                        NucleicAcidTime = nucleicAcidTime,
                        NucleicAcidResult = nucleicAcidResult,
                        VaccinationNum = vaccinationNum,
                        VaccinationTime = vaccinationTime,
                        VaccinationSite = vaccinationSite
                    };
                }
            }
            return null;
        }
        #endregion
    }
}
