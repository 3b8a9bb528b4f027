/*
 * Extracts, converts and compares face features through ARCHelper and ARCSDK. Each photo is first
 * passed through ImageHelper.MakeThumbnail. A new engine is then initialised for that single call,
 * a face is detected, and the engine and the detected feature's unmanaged buffer are released
 * before returning. ChangeFaceFeature turns stored feature byte arrays into unmanaged
 * ASF_FaceFeature pointers, which CompareFaceFeature reads and FreeFaceFeature releases. A caller
 * therefore converts once, compares any number of times and frees once at the end. Rejected input
 * or a failed step makes extraction and comparison return null.
 */
using FENRODOR.XF.Core.Utility.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 人脸助手
    /// </summary>
    public sealed class FaceHelper
    {
        /// <summary>
        /// 获取人脸特征
        /// </summary>
        /// <param name="appId">AppId</param>
        /// <param name="sdkKey">SdkKey</param>
        /// <param name="bytePhoto">图片二进制</param>
        /// <returns>人脸特征</returns>
        public static byte[] GetFaceFeature(string appId, string sdkKey, byte[] bytePhoto)
        {
            // Discards the face ratio and returns the same results, null included, as the full
            // overload.
            return GetFaceFeature(appId, sdkKey, bytePhoto, out _);
        }

        /// <summary>
        /// 获取人脸特征
        /// </summary>
        /// <param name="appId">AppId</param>
        /// <param name="sdkKey">SdkKey</param>
        /// <param name="bytePhoto">图片二进制</param>
        /// <param name="faceRatio">人脸比例：0至1</param>
        /// <returns>人脸特征</returns>
        public static byte[] GetFaceFeature(string appId, string sdkKey, byte[] bytePhoto, out decimal faceRatio)
        {
            faceRatio = default(decimal);
            // Needs both credentials and a non-empty photo; otherwise faceRatio stays 0 and null
            // is returned.
            if (!string.IsNullOrEmpty(appId) && !string.IsNullOrEmpty(sdkKey) && bytePhoto != null && bytePhoto.Length > 0)
            {
                int width = 0, height = 0;
                // The photo is replaced by its thumbnail, and width and height receive that
                // thumbnail's size, which the face ratio is measured against.
                bytePhoto = ImageHelper.MakeThumbnail(bytePhoto, ".jpg", 480, 720, "W", out width, out height);
                if (bytePhoto != null && bytePhoto.Length > 0)
                {
                    IntPtr pImgEngine = ARCHelper.InitEngine(appId, sdkKey, ARCSDK.DetectionMode.ASF_DETECT_MODE_IMAGE, 1);//初始化引擎
                    if (pImgEngine != IntPtr.Zero)
                    {
                        ARCSDK.FaceInfo faceInfo = ARCHelper.DetectFaceInfo(pImgEngine, bytePhoto);
                        // A face counts only if detection gave a feature pointer, exactly 1032
                        // feature bytes and a Face3DStatus of 0. CompareFaceFeature does not check
                        // Face3DStatus.
                        if (faceInfo != null && faceInfo.Face3DStatus == 0 && faceInfo.FeatureIntPtr != IntPtr.Zero && faceInfo.FeatureBytes != null && faceInfo.FeatureBytes.Length == 1032)
                        {
                            if (faceInfo.FeatureIntPtr != IntPtr.Zero)//释放
                            {
                                Marshal.FreeHGlobal(faceInfo.FeatureIntPtr);
                            }
                            // Both the success path and the failure path free the feature buffer
                            // and uninitialise the engine before returning.
                            ARCHelper.UninitEngine(pImgEngine);//注销引擎
                            decimal photoSize = width * height;
                            // faceRatio is the face rectangle's area divided by the thumbnail's
                            // area. For example, a 120 by 160 face in a 480 by 640 thumbnail gives
                            // 19200 / 307200 = 0.0625.
                            decimal faceSize = (faceInfo.Rect.right - faceInfo.Rect.left) * (faceInfo.Rect.bottom - faceInfo.Rect.top);
                            faceRatio = faceSize / photoSize;
                            return faceInfo.FeatureBytes;
                        }
                        else
                        {
                            if (faceInfo != null && faceInfo.FeatureIntPtr != IntPtr.Zero)//释放
                            {
                                Marshal.FreeHGlobal(faceInfo.FeatureIntPtr);
                            }
                            ARCHelper.UninitEngine(pImgEngine);//注销引擎
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 比较人脸
        /// </summary>
        /// <param name="appId">AppId</param>
        /// <param name="sdkKey">SdkKey</param>
        /// <param name="bytePhoto">图片二进制</param>
        /// <param name="dicFeature">人脸特征，需要提前调用ChangeFaceFeature方法生成ID和人脸特征的对照</param>
        /// <param name="compareScore">比对分数，取值范围：0至1</param>
        /// <param name="topNum">显示个数，根据分差排序后，保留的数据条数，取大于0的值</param>
        /// <returns>按分差倒序排列：不是根据目标人脸做出的排序，而是按两两之间人脸分差的倒序排序</returns>
        public static List<dynamic> CompareFaceFeature(string appId, string sdkKey, byte[] bytePhoto, Dictionary<string, IntPtr> dicFeature, float compareScore, int topNum)
        {
            // Every input must be valid: both credentials, a non-empty photo, at least one stored
            // feature, compareScore from 0 to 1 and topNum above 0. Otherwise null is returned.
            if (!string.IsNullOrEmpty(appId) && !string.IsNullOrEmpty(sdkKey) && bytePhoto != null && bytePhoto.Length > 0 && dicFeature != null && dicFeature.Count > 0 && compareScore >= 0 && compareScore <= 1 && topNum > 0)
            {
                bytePhoto = ImageHelper.MakeThumbnail(bytePhoto, ".jpg", 480, 720, "W");
                if (bytePhoto != null && bytePhoto.Length > 0)
                {
                    IntPtr pImgEngine = ARCHelper.InitEngine(appId, sdkKey, ARCSDK.DetectionMode.ASF_DETECT_MODE_IMAGE, 1);//初始化引擎
                    if (pImgEngine != IntPtr.Zero)
                    {
                        ARCSDK.FaceInfo faceInfo = ARCHelper.DetectFaceInfo(pImgEngine, bytePhoto);
                        if (faceInfo != null && faceInfo.FeatureIntPtr != IntPtr.Zero && faceInfo.FeatureBytes != null && faceInfo.FeatureBytes.Length == 1032)
                        {
                            List<dynamic> lstFeature = new List<dynamic>();
                            foreach (var item in dicFeature)
                            {
                                // Each stored pointer is compared with the probe feature on the
                                // same engine. The stored pointers are only read here and stay
                                // owned by the caller.
                                float score = ARCHelper.CompareFaceFeature(pImgEngine, faceInfo.FeatureIntPtr, item.Value);
                                // Scores outside 0 to 1 are dropped. A compareScore of 0 keeps
                                // every remaining score; any other value requires the score to
                                // reach it.
                                if (score >= 0 && score <= 1)
                                {
                                    if (compareScore == 0 || score >= compareScore)
                                    {
                                        dynamic obj = new System.Dynamic.ExpandoObject();
                                        obj.ID = item.Key;
                                        obj.Score = score;
                                        lstFeature.Add(obj);
                                    }
                                }
                            }
                            if (faceInfo.FeatureIntPtr != IntPtr.Zero)//释放
                            {
                                Marshal.FreeHGlobal(faceInfo.FeatureIntPtr);
                            }
                            ARCHelper.UninitEngine(pImgEngine);//注销引擎
                            // Results are sorted by score, highest first, and only topNum are
                            // kept. For example, scores A 0.9, B 0.4 and C 0.7 with compareScore
                            // 0.5 and topNum 1 give just A. If nothing passes, an empty list is
                            // returned rather than null.
                            return lstFeature.OrderByDescending(d => d.Score).Take(topNum).ToList();
                        }
                        else
                        {
                            if (faceInfo != null && faceInfo.FeatureIntPtr != IntPtr.Zero)//释放
                            {
                                Marshal.FreeHGlobal(faceInfo.FeatureIntPtr);
                            }
                            ARCHelper.UninitEngine(pImgEngine);//注销引擎
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 转换人脸特征
        /// </summary>
        /// <param name="dicFeature">ID和人脸特征的对照</param>
        /// <returns>ID和IntPtr(与ASF_FaceFeature的结构体进行PtrToStructure后指向byte[]的指针)的对照</returns>
        public static Dictionary<string, IntPtr> ChangeFaceFeature(Dictionary<string, byte[]> dicFeature)
        {
            // Null or empty input returns null. Otherwise the result can still be empty if every
            // entry is skipped.
            if (dicFeature != null && dicFeature.Count > 0)
            {
                Dictionary<string, IntPtr> dic = new Dictionary<string, IntPtr>();
                foreach (var item in dicFeature)
                {
                    // Entries with an empty key, or with a feature that is not exactly 1032 bytes,
                    // are skipped without error.
                    if (!string.IsNullOrEmpty(item.Key) && item.Value != null && item.Value.Length == 1032)
                    {
                        ARCSDK.ASF_FaceFeature faceFeature = new ARCSDK.ASF_FaceFeature();
                        // Two unmanaged blocks are allocated per entry: one for the feature bytes,
                        // and one for the ASF_FaceFeature struct that points at them, whose
                        // address is stored. Both stay allocated until FreeFaceFeature releases
                        // them.
                        faceFeature.feature = Marshal.AllocHGlobal(item.Value.Length);
                        Marshal.Copy(item.Value, 0, faceFeature.feature, item.Value.Length);
                        faceFeature.featureSize = item.Value.Length;
                        IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ARCSDK.ASF_FaceFeature)));
                        // Passes false because the block was just allocated and holds no earlier
                        // structure to clean up.
                        Marshal.StructureToPtr(faceFeature, intPtr, false);
                        dic.Add(item.Key, intPtr);
                    }
                }
                return dic;
            }
            return null;
        }

        /// <summary>
        /// 释放人脸特征
        /// </summary>
        /// <param name="dicFeature">ID和IntPtr(与ASF_FaceFeature的结构体进行PtrToStructure后指向byte[]的指针)的对照</param>
        public static void FreeFaceFeature(Dictionary<string, IntPtr> dicFeature)
        {
            if (dicFeature != null && dicFeature.Count > 0)
            {
                foreach (var item in dicFeature)
                {
                    // Errors are swallowed per entry, so one bad pointer does not stop the
                    // remaining entries from being freed.
                    try
                    {
                        // The struct is read back to find its inner feature buffer. That buffer is
                        // freed first, because its address lives inside the struct, and then the
                        // struct's own block is freed.
                        ARCSDK.ASF_FaceFeature faceFeature = (ARCSDK.ASF_FaceFeature)Marshal.PtrToStructure(item.Value, typeof(ARCSDK.ASF_FaceFeature));
                        if (faceFeature.feature != IntPtr.Zero)//释放
                        {
                            Marshal.FreeHGlobal(faceFeature.feature);
                        }
                        Marshal.FreeHGlobal(item.Value);
                    }
                    catch { }
                }
            }
        }
    }
}
