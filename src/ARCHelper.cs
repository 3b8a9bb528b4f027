/*
 * Wraps a native face-recognition SDK in static helpers that take an engine handle and return
 * managed results or sentinel values. InitEngine creates that handle, and if the first attempt
 * fails it activates and retries once. UninitEngine releases the handle. DetectFaceInfo turns
 * encoded image bytes into a BGR24 buffer in unmanaged memory and runs face detection on it. When
 * exactly one face is found, it runs gender, age, 3D-angle and feature extraction over the same
 * buffer, then frees it. CompareFaceFeature scores two feature pointers taken from earlier
 * extractions. Errors are swallowed throughout: callers see IntPtr.Zero, false, null or -1 instead
 * of exceptions.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using FENRODOR.XF.Core.Utility.Sdk;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 虹软人脸识别开发类
    /// </summary>
    public sealed class ARCHelper
    {
        /// <summary>
        /// IMAGE图像检测模式
        /// </summary>
        private const uint DetectModeImage = ARCSDK.DetectionMode.ASF_DETECT_MODE_IMAGE;
        /// <summary>
        /// 调用成功返回值
        /// </summary>
        private const int ResultOk = 0;
        /// <summary>
        /// 图像格式 BGR24
        /// </summary>
        private const int ImageFormatBgr24 = ARCSDK.ASF_ImagePixelFormat.ASVL_PAF_RGB24_B8G8R8;
        /// <summary>
        /// 年龄检测
        /// </summary>
        private const int DetectMaskAge = ARCSDK.FaceEngineMask.ASF_AGE;
        /// <summary>
        /// 性别检测
        /// </summary>
        private const int DetectMaskGender = ARCSDK.FaceEngineMask.ASF_GENDER;
        /// <summary>
        /// 3D角度检测
        /// </summary>
        private const int DetectMaskFace3DAngle = ARCSDK.FaceEngineMask.ASF_FACE3DANGLE;

        /// <summary>
        /// 初始化人脸识别引擎
        /// </summary>
        /// <param name="appId">App Id</param>
        /// <param name="sdkKey">SDK Key</param>
        /// <param name="detectMode">VIDEO图像检测 or IMAGE图像检测 FACEREADY 为视频模式下检测人脸精度高速度慢 FACERECT为视频模式下快速检测</param>
        /// <param name="detectFaceMaxNum">最大需要检测的人脸个数，取值范围[1,50]</param>
        /// <returns></returns>
        public static IntPtr InitEngine(string appId, string sdkKey, UInt32 detectMode = DetectModeImage, int detectFaceMaxNum = 1)
        {
            // Any exception, including one from the native calls, is swallowed and falls through
            // to return IntPtr.Zero, so callers must check for a zero handle before using it.
            try
            {
                // The native init fills this through ref; it stays zero when init fails.
                IntPtr pEngine = IntPtr.Zero;
                // Image mode gets the first value and every other mode gets the second.
                int orientPriority = detectMode == DetectModeImage ? ARCSDK.ASF_OrientPriority.ASF_OP_0_ONLY : ARCSDK.ASF_OrientPriority.ASF_OP_0_HIGHER_EXT; //检测脸部的角度优先值 视频模式下 IMAGE检测为0
                int detectFaceScaleVal = detectMode == DetectModeImage ? 32 : 16; //人脸最小尺寸 取值范围 [2-32] 1/detectFaceScaleVal Default = 16 值越大检测人脸越小，数值越大越好
                // Both init attempts reuse this mask and the orientation and scale values above,
                // so a change here affects the retry as well as the first try.
                int combinedMask = detectMode == DetectModeImage ? 61 : 5;
                // Init is first tried without activation; only a non-zero result leads to
                // ASFActivation and a single second attempt.
                int resOK = ARCSDK.ASFInitEngine(detectMode, orientPriority, detectFaceScaleVal, detectFaceMaxNum, combinedMask, ref pEngine);
                if (resOK == ResultOk)//激活成功
                    return pEngine;
                else
                {
                    // Activation's return value and any exception it throws are ignored; success
                    // is judged only by the second init call.
                    try
                    {
                        ARCSDK.ASFActivation(appId, sdkKey);
                    }
                    catch { }
                    //重新初始化
                    if (ARCSDK.ASFInitEngine(detectMode, orientPriority, detectFaceScaleVal, detectFaceMaxNum, combinedMask, ref pEngine) == ResultOk)//激活成功
                        return pEngine;
                }
            }
            catch
            {
            }
            // Reached when both init calls fail or when an exception is thrown.
            return IntPtr.Zero;
        }
        /// <summary>
        /// 释放人脸识别引擎
        /// </summary>
        /// <param name="pEngine">初始化引擎时的IntPtr</param>
        /// <returns></returns>
        public static bool UninitEngine(IntPtr pEngine)
        {
            try
            {
                // True only when the native uninit returns 0; a non-zero code or an exception
                // yields false.
                return ARCSDK.ASFUninitEngine(pEngine) == ResultOk;
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// 人脸检测返回人脸信息
        /// </summary>
        /// <param name="pEngine">初始化引擎时返回的IntPtr</param>
        /// <param name="byteImage">待检测人脸的图像数据</param>
        /// <returns>FaceInfo</returns>
        public static ARCSDK.FaceInfo DetectFaceInfo(IntPtr pEngine, Byte[] byteImage)
        {
            // Declared outside the try so the catch can still see imgData and free it if the pixel
            // copy was made before the failure.
            ARCSDK.ImageInfo imageInfo = new ARCSDK.ImageInfo();
            try
            {
                // Null or empty input skips all work and falls through to return null.
                if (byteImage != null && byteImage.Length != 0)
                {
                    //读取图片信息
                    using (Bitmap bmp = ImageHelper.BytesToBitmap(byteImage))
                    {
                        // Converting through an Emgu CV Bgr/byte image gives 3-byte BGR pixels,
                        // which matches the BGR24 format tag set below.
                        using (var img = new Emgu.CV.Image<Emgu.CV.Structure.Bgr, Byte>(bmp))
                        {
                            imageInfo.format = ImageFormatBgr24;
                            imageInfo.width = img.Width;
                            imageInfo.height = img.Height;
                            // Unmanaged copy of the BGR pixels shared by every engine call below;
                            // it must stay allocated until the last call and is freed on the
                            // single-face path, the other path and in the catch.
                            imageInfo.imgData = Marshal.AllocHGlobal(img.Bytes.Length);
                            Marshal.Copy(img.Bytes, 0, imageInfo.imgData, img.Bytes.Length);
                        }
                    }
                    //检测人脸
                    ARCSDK.ASF_MultiFaceInfo multiFaceInfo = DetectFace(pEngine, imageInfo);
                    //检测到人脸才进行操作
                    if (multiFaceInfo.faceNum == 1)
                    {
                        // These defaults mark values that were not obtained: gender -1, age 0, 3D
                        // status -1 and zero angles. They survive whenever an estimation step
                        // reports anything other than exactly one result.
                        ARCSDK.FaceInfo faceInfo = new ARCSDK.FaceInfo { Gender = -1, Age = 0, Face3DStatus = -1, Face3DRoll = 0F, Face3DYaw = 0F, Face3DPitch = 0F };
                        // The first and only face is read, since faceNum was checked to be 1.
                        faceInfo.Rect = (ARCSDK.MRECT)Marshal.PtrToStructure(multiFaceInfo.faceRects, typeof(ARCSDK.MRECT));
                        // Orientation comes from the first element of faceOrients, paired with the
                        // first rectangle above.
                        faceInfo.Orient = (int)Marshal.PtrToStructure(multiFaceInfo.faceOrients, typeof(int));
                        // Both feature fields start empty and are filled only when extraction
                        // succeeds below.
                        faceInfo.FeatureIntPtr = IntPtr.Zero;
                        faceInfo.FeatureBytes = null;
                        //3.性别检测
                        ARCSDK.ASF_GenderInfo genderInfo = GenderEstimation(pEngine, imageInfo, multiFaceInfo);
                        // Each estimation helper reruns ASFProcess on the same image and face list
                        // with its own mask, so the image is processed three times before feature
                        // extraction. Gender is read from the first array element only when num is
                        // 1.
                        faceInfo.Gender = genderInfo.num == 1 ? (int)Marshal.PtrToStructure(genderInfo.genderArray, typeof(int)) : -1;
                        //4.年龄检测
                        ARCSDK.ASF_AgeInfo ageInfo = AgeEstimation(pEngine, imageInfo, multiFaceInfo);
                        // An age of 0 therefore means no age result was read.
                        faceInfo.Age = ageInfo.num == 1 ? (int)Marshal.PtrToStructure(ageInfo.ageArray, typeof(int)) : 0;
                        //5.3D角度检测
                        ARCSDK.ASF_Face3DAngle face3DAngleInfo = Face3DAngleDetection(pEngine, imageInfo, multiFaceInfo);
                        // Like gender and age, the 3D values are read only when the engine reports
                        // exactly one result; otherwise the defaults are kept.
                        if (face3DAngleInfo.num == 1)
                        {
                            faceInfo.Face3DStatus = (int)Marshal.PtrToStructure(face3DAngleInfo.status, typeof(int));
                            faceInfo.Face3DRoll = (float)Marshal.PtrToStructure(face3DAngleInfo.roll, typeof(float));
                            faceInfo.Face3DYaw = (float)Marshal.PtrToStructure(face3DAngleInfo.yaw, typeof(float));
                            faceInfo.Face3DPitch = (float)Marshal.PtrToStructure(face3DAngleInfo.pitch, typeof(float));
                        }
                        //6.人脸特征检测
                        Byte[] featureByte = null;
                        // On success, ExtractFeature returns an unmanaged ASF_FaceFeature buffer
                        // that this class does not free. That pointer is what CompareFaceFeature
                        // takes. FeatureBytes gets the managed byte copy only when the pointer is
                        // non-zero.
                        faceInfo.FeatureIntPtr = ExtractFeature(pEngine, imageInfo, multiFaceInfo, out featureByte);
                        if (faceInfo.FeatureIntPtr != IntPtr.Zero)
                        {
                            faceInfo.FeatureBytes = featureByte;
                        }
                        // The image buffer is freed only after every engine call that reads it;
                        // the returned FaceInfo keeps no reference to it.
                        Marshal.FreeHGlobal(imageInfo.imgData);
                        return faceInfo;
                    }
                    // Reached when zero faces or more than one face were detected; the buffer is
                    // freed and the method returns null.
                    Marshal.FreeHGlobal(imageInfo.imgData);
                }
            }
            catch
            {
                // imgData is still zero if the exception came before allocation, so this guard
                // avoids freeing a zero pointer.
                if (imageInfo.imgData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(imageInfo.imgData);
                }
            }
            // Null covers empty input, a face count other than one, and any exception.
            return null;
        }
        /// <summary>
        /// 人脸特征1:1对比返回比对分数
        /// </summary>
        /// <param name="pEngine">初始化引擎时返回的IntPtr</param>
        /// <param name="faceFeature1">待对比的人脸特征IntPtr</param>
        /// <param name="faceFeature2">待对比的人脸特征IntPtr</param>
        /// <returns></returns>
        public static float CompareFaceFeature(IntPtr pEngine, IntPtr faceFeature1, IntPtr faceFeature2)
        {
            try
            {
                // Preset to -1 so an unchanged value already means failure.
                float similarity = -1F;
                // The score is returned only when the native compare returns 0 and its default
                // string form has no exponent. For example, 0.85 prints as "0.85" and is returned,
                // while 1.5E-05 prints as "1.5E-05" and gives -1.
                if (ARCSDK.ASFFaceFeatureCompare(pEngine, faceFeature1, faceFeature2, ref similarity) == ResultOk && similarity.ToString().IndexOf("E") <= -1)
                    return similarity;
            }
            catch { }
            // Also returned after an exception from the native call.
            return -1;
        }

        #region ARCSDK调用
        /// <summary>
        /// 检测图像中的人脸信息
        /// </summary>
        /// <param name="pEngine">初始化引擎时的IntPtr</param>
        /// <param name="imageInfo">提供图像数据</param>
        /// <returns></returns>
        private static ARCSDK.ASF_MultiFaceInfo DetectFace(IntPtr pEngine, ARCSDK.ImageInfo imageInfo)
        {
            // A default struct has faceNum 0. When detection fails it is returned unchanged, so
            // DetectFaceInfo's single-face check fails and that method returns null.
            ARCSDK.ASF_MultiFaceInfo multiFaceInfo = new ARCSDK.ASF_MultiFaceInfo();
            // Unmanaged buffer for the native call to fill. It is copied into the managed struct
            // and then freed on both the success and failure paths.
            IntPtr pMultiFaceInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ARCSDK.ASF_MultiFaceInfo)));
            if (ARCSDK.ASFDetectFaces(pEngine, imageInfo.width, imageInfo.height, imageInfo.format, imageInfo.imgData, pMultiFaceInfo) == ResultOk)
            {
                multiFaceInfo = (ARCSDK.ASF_MultiFaceInfo)Marshal.PtrToStructure(pMultiFaceInfo, typeof(ARCSDK.ASF_MultiFaceInfo));
            }
            Marshal.FreeHGlobal(pMultiFaceInfo);
            return multiFaceInfo;
        }
        /// <summary>
        /// 性别检测
        /// </summary>
        /// <param name="pEngine">初始化引擎时的IntPtr</param>
        /// <param name="imageInfo">图像数据和宽、高</param>
        /// <param name="multiFaceInfo">人脸框、角度等信息</param>
        /// <returns></returns>
        private static ARCSDK.ASF_GenderInfo GenderEstimation(IntPtr pEngine, ARCSDK.ImageInfo imageInfo, ARCSDK.ASF_MultiFaceInfo multiFaceInfo)
        {
            ARCSDK.ASF_GenderInfo genderInfo = new ARCSDK.ASF_GenderInfo();
            // With zero faces no native call is made and the default struct with num 0 is
            // returned, which the caller treats as no gender.
            if (multiFaceInfo.faceNum > 0)
            {
                IntPtr pMultiFaceInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ARCSDK.ASF_MultiFaceInfo)));
                // ASFProcess takes a pointer, so the managed face list is marshalled back to fresh
                // unmanaged memory; false because there is no old content to release.
                Marshal.StructureToPtr(multiFaceInfo, pMultiFaceInfo, false);
                int res = ARCSDK.ASFProcess(pEngine, imageInfo.width, imageInfo.height, imageInfo.format, imageInfo.imgData, pMultiFaceInfo, DetectMaskGender);
                if (res == ResultOk)
                {
                    IntPtr pGenderInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ARCSDK.ASF_GenderInfo)));
                    // Gender is read only after a successful ASFProcess; on either failure num
                    // stays 0.
                    if (ARCSDK.ASFGetGender(pEngine, pGenderInfo) == ResultOk)
                    {
                        genderInfo = (ARCSDK.ASF_GenderInfo)Marshal.PtrToStructure(pGenderInfo, typeof(ARCSDK.ASF_GenderInfo));
                    }
                    Marshal.FreeHGlobal(pGenderInfo);
                }
                // Freed whether or not processing succeeded.
                Marshal.FreeHGlobal(pMultiFaceInfo);
            }
            return genderInfo;
        }
        /// <summary>
        /// 年龄段检测
        /// </summary>
        /// <param name="pEngine">初始化引擎时的IntPtr</param>
        /// <param name="imageInfo">图像数据和宽、高</param>
        /// <param name="multiFaceInfo">人脸框、角度等信息</param>
        /// <returns></returns>
        private static ARCSDK.ASF_AgeInfo AgeEstimation(IntPtr pEngine, ARCSDK.ImageInfo imageInfo, ARCSDK.ASF_MultiFaceInfo multiFaceInfo)
        {
            ARCSDK.ASF_AgeInfo ageInfo = new ARCSDK.ASF_AgeInfo();
            // Same pattern as gender: no faces means a default struct with num 0.
            if (multiFaceInfo.faceNum > 0)
            {
                IntPtr pMultiFaceInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ARCSDK.ASF_MultiFaceInfo)));
                Marshal.StructureToPtr(multiFaceInfo, pMultiFaceInfo, false);
                // The age mask limits this ASFProcess run to age estimation.
                int res = ARCSDK.ASFProcess(pEngine, imageInfo.width, imageInfo.height, imageInfo.format, imageInfo.imgData, pMultiFaceInfo, DetectMaskAge);
                if (res == ResultOk)
                {
                    IntPtr pAgeInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ARCSDK.ASF_AgeInfo)));
                    // The age result is copied out only when both native calls return 0.
                    if (ARCSDK.ASFGetAge(pEngine, pAgeInfo) == ResultOk)
                    {
                        ageInfo = (ARCSDK.ASF_AgeInfo)Marshal.PtrToStructure(pAgeInfo, typeof(ARCSDK.ASF_AgeInfo));
                    }
                    Marshal.FreeHGlobal(pAgeInfo);
                }
                Marshal.FreeHGlobal(pMultiFaceInfo);
            }
            return ageInfo;
        }
        /// <summary>
        /// 人脸3D角度检测
        /// </summary>
        /// <param name="pEngine">初始化引擎时的IntPtr</param>
        /// <param name="imageInfo">图像数据和宽、高</param>
        /// <param name="multiFaceInfo">人脸框、角度等信息</param>
        /// <returns></returns>
        private static ARCSDK.ASF_Face3DAngle Face3DAngleDetection(IntPtr pEngine, ARCSDK.ImageInfo imageInfo, ARCSDK.ASF_MultiFaceInfo multiFaceInfo)
        {
            ARCSDK.ASF_Face3DAngle face3DAngleInfo = new ARCSDK.ASF_Face3DAngle();
            // Same pattern again: zero faces gives a struct with num 0, so DetectFaceInfo keeps
            // its 3D defaults.
            if (multiFaceInfo.faceNum > 0)
            {
                IntPtr pMultiFaceInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ARCSDK.ASF_MultiFaceInfo)));
                Marshal.StructureToPtr(multiFaceInfo, pMultiFaceInfo, false);
                // The 3D-angle mask limits this run to angle estimation over the same face list.
                int res = ARCSDK.ASFProcess(pEngine, imageInfo.width, imageInfo.height, imageInfo.format, imageInfo.imgData, pMultiFaceInfo, DetectMaskFace3DAngle);
                if (res == ResultOk)
                {
                    IntPtr pFace3DAngleInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ARCSDK.ASF_Face3DAngle)));
                    // On success the struct carries pointers that DetectFaceInfo reads for status,
                    // roll, yaw and pitch.
                    if (ARCSDK.ASFGetFace3DAngle(pEngine, pFace3DAngleInfo) == ResultOk)
                    {
                        face3DAngleInfo = (ARCSDK.ASF_Face3DAngle)Marshal.PtrToStructure(pFace3DAngleInfo, typeof(ARCSDK.ASF_Face3DAngle));
                    }
                    Marshal.FreeHGlobal(pFace3DAngleInfo);
                }
                Marshal.FreeHGlobal(pMultiFaceInfo);
            }
            return face3DAngleInfo;
        }
        /// <summary>
        /// 单人脸特征抽取
        /// </summary>
        /// <param name="pEngine">初始化引擎时的IntPtr</param>
        /// <param name="imageInfo">图像数据和宽高</param>
        /// <param name="multiFaceInfo">人脸框、角度等信息</param>
        /// <param name="bFaceFeature">人脸特征</param>
        private static IntPtr ExtractFeature(IntPtr pEngine, ARCSDK.ImageInfo imageInfo, ARCSDK.ASF_MultiFaceInfo multiFaceInfo, out Byte[] bFaceFeature)
        {
            // The out array stays null unless extraction succeeds, including when the face count
            // is not 1.
            bFaceFeature = null;
            //当且仅当检测到一张人脸才进行操作 如果检测到多张人脸可能会造成程序异常
            if (multiFaceInfo.faceNum == 1)
            {
                // Extraction takes a single face, so the first rectangle and orientation from the
                // detection result are copied into a single-face struct.
                ARCSDK.ASF_SingleFaceInfo singleFaceInfo = new ARCSDK.ASF_SingleFaceInfo();
                singleFaceInfo.faceRect = (ARCSDK.MRECT)Marshal.PtrToStructure(multiFaceInfo.faceRects, typeof(ARCSDK.MRECT));
                singleFaceInfo.faceOrient = (int)Marshal.PtrToStructure(multiFaceInfo.faceOrients, typeof(int));
                IntPtr pSingleFaceInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ARCSDK.ASF_SingleFaceInfo)));
                Marshal.StructureToPtr(singleFaceInfo, pSingleFaceInfo, false);
                // On success this buffer is not freed here; it becomes the return value and the
                // caller keeps it.
                IntPtr pFaceFeature = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ARCSDK.ASF_FaceFeature)));//分配空间
                if (ARCSDK.ASFFaceFeatureExtract(pEngine, imageInfo.width, imageInfo.height, imageInfo.format, imageInfo.imgData, pSingleFaceInfo, pFaceFeature) == ResultOk)
                {
                    ARCSDK.ASF_FaceFeature faceFeature = (ARCSDK.ASF_FaceFeature)Marshal.PtrToStructure(pFaceFeature, typeof(ARCSDK.ASF_FaceFeature));
                    bFaceFeature = new Byte[faceFeature.featureSize];
                    // Copies featureSize bytes from the engine-provided feature pointer into a
                    // managed array for the out parameter.
                    Marshal.Copy(faceFeature.feature, bFaceFeature, 0, faceFeature.featureSize);
                    // On success only the single-face buffer is freed.
                    Marshal.FreeHGlobal(pSingleFaceInfo);
                    return pFaceFeature;
                }
                // On failure both buffers are freed and IntPtr.Zero is returned, which
                // DetectFaceInfo reads as no feature.
                Marshal.FreeHGlobal(pSingleFaceInfo);
                Marshal.FreeHGlobal(pFaceFeature);
            }
            return IntPtr.Zero;
        }
        #endregion
    }
}
