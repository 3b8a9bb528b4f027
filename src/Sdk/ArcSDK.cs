using System;
using System.Runtime.InteropServices;

namespace FENRODOR.XF.Core.Utility.Sdk
{
    /// <summary>
    /// Plain P/Invoke bindings to the native face engine library. Every entry point uses the Cdecl
    /// convention and returns an int status code. Strings are marshalled with the DllImport default
    /// ANSI character set. ASFInitEngine writes the engine handle through ref pEngine; that same
    /// handle goes to every later call and finally to ASFUninitEngine. Parameters typed IntPtr are
    /// raw addresses, so the caller must supply memory laid out like the matching struct below and
    /// read results back from it.
    /// </summary>
    public sealed class ARCSDK
    {
        /// <summary>
        /// 图像信息
        /// </summary>
        public class ImageInfo
        {
            /// <summary>
            /// 图像数据
            /// </summary>
            public IntPtr imgData { get; set; }

            /// <summary>
            /// 图片宽度
            /// </summary>
            public int width { get; set; }

            /// <summary>
            /// 图片高度
            /// </summary>
            public int height { get; set; }

            /// <summary>
            /// 图片格式
            /// </summary>
            public int format { get; set; }
        }
        /// <summary>
        /// 人脸信息
        /// </summary>
        public class FaceInfo
        {
            /// <summary>
            /// 人脸框信息
            /// </summary>
            public MRECT Rect { get; set; }

            /// <summary>
            /// 人脸框角度
            /// </summary>
            public int Orient { get; set; }

            /// <summary>
            /// 人脸性别
            /// </summary>
            public int Gender { get; set; }

            /// <summary>
            /// 人脸龄
            /// </summary>
            public int Age { get; set; }

            /// <summary>
            /// 人脸3D角度监测结果
            /// </summary>
            public int Face3DStatus { get; set; }
            /// <summary>
            /// 人脸3D角度
            /// </summary>
            public float Face3DRoll { get; set; }

            /// <summary>
            /// 人脸3D角度
            /// </summary>
            public float Face3DYaw { get; set; }

            /// <summary>
            /// 人脸3D角度
            /// </summary>
            public float Face3DPitch { get; set; }

            /// <summary>
            /// 人脸特征
            /// </summary>
            public IntPtr FeatureIntPtr { get; set; }

            /// <summary>
            /// 人脸特征转换后的Bytes
            /// </summary>
            public byte[] FeatureBytes { get; set; }
        }

        /// <summary>
        /// 图片格式
        /// </summary>
        public struct ASF_ImagePixelFormat
        {
            /// <summary>
            /// Passed as the format argument of the detect, process and extract calls; the width,
            /// height and buffer given with it must describe an image in this layout.
            /// </summary>
            public const int ASVL_PAF_RGB24_B8G8R8 = 0x201;
            public const int ASVL_PAF_GRAY = 0x701;
        }
        /// <summary>
        /// 检测模式
        /// </summary>
        public struct DetectionMode
        {
            /// <summary>
            /// Declared uint so the all-bits-set IMAGE value fits, since 0xFFFFFFFF is out of range
            /// for int. ASFInitEngine takes detectMode as uint to match.
            /// </summary>
            public const uint ASF_DETECT_MODE_VIDEO = 0x00000000;// Video模式，一般用于多帧连续检测
            public const uint ASF_DETECT_MODE_IMAGE = 0xFFFFFFFF;// Image模式，一般用于静态图的单次检测
        }

        /// <summary>
        /// 图片人脸角度信息结构体
        /// </summary>
        public struct ASF_OrientPriority
        {
            /// <summary>
            /// These are enumerated choices, not bit flags: 0x3 equals 0x1 | 0x2, so pass exactly
            /// one value and never OR them together.
            /// </summary>
            public const int ASF_OP_0_ONLY = 0x1;
            public const int ASF_OP_90_ONLY = 0x2;
            public const int ASF_OP_270_ONLY = 0x3;
            public const int ASF_OP_180_ONLY = 0x4;
            public const int ASF_OP_0_HIGHER_EXT = 0x5;
        }
        /// <summary>
        /// 引擎初始化时支持的检测功能
        /// </summary>
        public struct FaceEngineMask
        {
            /// <summary>
            /// Each capability occupies its own bit, so combinedMask is built with bitwise OR. For
            /// example, ASF_FACE_DETECT | ASF_AGE | ASF_GENDER gives 0x19. ASFProcess takes its own
            /// mask argument, separate from the one given to ASFInitEngine.
            /// </summary>
            public const int ASF_NONE = 0x00000000;// 无任何含义
            public const int ASF_FACE_DETECT = 0x00000001;// 此处仅表示初始化时是否构造人脸检测引擎
            public const int ASF_FACERECOGNITION = 0x00000004;// 此处仅表示初始化时是否构造人脸特征提取引擎，人脸特征比对时不需要开启此功能
            public const int ASF_AGE = 0x00000008;// 此处仅表示初始化时是否构造年龄检测引擎
            public const int ASF_GENDER = 0x00000010;// 此处仅表示初始化时是否构造性别检测引擎
            public const int ASF_FACE3DANGLE = 0x00000020;// 此处仅表示初始化时是否构造3D角度检测引擎
            public const int ASF_LIVENESS = 0x00000080;// 此处仅表示初始化时是否构造RGB活体检测引擎
            public const int ASF_IR_LIVENESS = 0x00000400;// 此处仅表示初始化时是否构造IR活体检测引擎
        }
        /// <summary>
        /// 图片人脸矩形框位置信息结构体
        /// </summary>
        public struct ASF_SingleFaceInfo
        {
            /// <summary>
            /// Field order and types mirror the native struct. C# structs use sequential layout by
            /// default, so reordering, retyping or adding fields changes what the native side
            /// reads.
            /// </summary>
            public MRECT faceRect;
            public int faceOrient;
        }
        /// <summary>
        /// 人脸年龄信息
        /// </summary>
        public struct ASF_AgeInfo
        {
            /// <summary>
            /// num is the element count behind ageArray; never read more entries than that.
            /// </summary>
            public IntPtr ageArray; // 检测出来的年龄结果数组
            public int num; // 检测到的年龄数目
        }
        /// <summary>
        /// 人脸矩形框信息
        /// </summary>
        public struct MRECT
        {
            /// <summary>
            /// Edges are stored in this order, and width is right - left. For example, left 10 and
            /// right 110 give a box 100 wide.
            /// </summary>
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
        /// <summary>
        /// 返回3D角度检测结果指针
        /// </summary>
        public struct ASF_Face3DAngle
        {
            /// <summary>
            /// Each pointer addresses an array, and num bounds all four of them.
            /// </summary>
            public IntPtr roll;// 横滚角
            public IntPtr yaw;// 偏航角
            public IntPtr pitch;// 俯仰角
            public IntPtr status;// 人脸状态结果
            public int num;// 检测到的角度数目
        }
        /// <summary>
        /// 人脸特征信息
        /// </summary>
        public struct ASF_FaceFeature
        {
            /// <summary>
            /// featureSize is the byte length behind feature; copying the feature out needs exactly
            /// that many bytes.
            /// </summary>
            public IntPtr feature; // 人脸特征信息
            public int featureSize; // 人脸特征大小
        }
        /// <summary>
        /// 选中性别信息
        /// </summary>
        public struct ASF_GenderInfo
        {
            /// <summary>
            /// genderArray holds num entries, the same bound rule as ASF_AgeInfo.
            /// </summary>
            public IntPtr genderArray; // 检测出来的性别结果数组
            public int num; // 检测到的性别数目
        }
        /// <summary>
        /// 检测到人脸集合
        /// </summary>
        public struct ASF_MultiFaceInfo
        {
            /// <summary>
            /// faceRects addresses faceNum MRECT entries and faceOrients faceNum orientation
            /// values. When faceNum is 0, neither should be read.
            /// </summary>
            public IntPtr faceRects; // 人脸框位置矩阵
            public IntPtr faceOrients; // 人脸角度
            public int faceNum; // 检测到的人脸个数
            public IntPtr faceID; // ASF_FACE_ENGINE为ASF_TRACK_ENGINE时，当前返回人脸的ID，当ASF_FACE_ENGINE为ASF_IMAGE_ENGINE时，该变量返回空
        }

        /// <summary>
        /// SDK激活
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="sdkKey"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFActivation(string appId, string sdkKey);

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="detectMode">-VIDEO模式：一般用于多张连续图片的检测
        ///-IMAGE模式：一般用于静态图片单张检测</param>
        /// <param name="detectFaceOrientPriority">检测脸部角度优先值</param>
        /// <param name="detectFaceScaleVal">用于数值表示的最小人脸尺寸，该尺寸代表人脸尺寸相对于图片长边的占比，默认原则上不小于32</param>
        /// <param name="detectFaceMaxNum"> 用于表示需要检测的最大人脸个数</param>
        /// <param name="combinedMask">用户选择需要检测的功能组合，可单个或多个</param>
        /// <param name="pEngine"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFInitEngine(uint detectMode, int detectFaceOrientPriority, int detectFaceScaleVal, int detectFaceMaxNum, int combinedMask, ref IntPtr pEngine);

        /// <summary>
        /// 人脸检测
        /// </summary>
        /// <param name="pEngine"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="format"></param>
        /// <param name="imgData"></param>
        /// <param name="detectedFaces"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFDetectFaces(IntPtr pEngine, int width, int height, int format, IntPtr imgData, IntPtr detectedFaces);


        /// <summary>
        /// 人脸属性检测：当pEngine初始化时检测模式使用ASF_DETECT_MODE_IMAGE时，可调用此API进行人脸属性检测，以获取年龄、性别信息
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="format"></param>
        /// <param name="imgData"></param>
        /// <param name="detectedFaces"></param>
        /// <param name="combinedMask"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFProcess(IntPtr pEngine, int width, int height, int format, IntPtr imgData, IntPtr detectedFaces, int combinedMask);


        /// <summary>
        /// 特征提取
        /// </summary>
        /// <param name="pEngine"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="format"></param>
        /// <param name="imgData"></param>
        /// <param name="faceInfo"></param>
        /// <param name="faceFeature"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFFaceFeatureExtract(IntPtr pEngine, int width, int height, int format, IntPtr imgData, IntPtr faceInfo, IntPtr faceFeature);


        /// <summary>
        /// 人脸特征比对  人脸特征比对，输入两个人脸特征，获取相似度
        /// </summary>
        /// <param name="pEngine"></param>
        /// <param name="faceFeature1"></param>
        /// <param name="faceFeature2"></param>
        /// <param name="similarity"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFFaceFeatureCompare(IntPtr pEngine, IntPtr faceFeature1, IntPtr faceFeature2, ref float similarity);


        /// <summary>
        /// 年龄检测结果获取
        /// </summary>
        /// <param name="pEngine"></param>
        /// <param name="ageInfo"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFGetAge(IntPtr pEngine, IntPtr ageInfo);

        /// <summary>
        /// 性别检测结果获取
        /// </summary>
        /// <param name="pEngine"></param>
        /// <param name="genderInfo"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFGetGender(IntPtr pEngine, IntPtr genderInfo);

        /// <summary>
        /// 3D角度检测结果获取
        /// </summary>
        /// <param name="pEngine"></param>
        /// <param name="p3DAngleInfo"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFGetFace3DAngle(IntPtr pEngine, IntPtr p3DAngleInfo);

        /// <summary>
        /// 活体检测结果获取（RGB活体）
        /// </summary>
        /// <param name="hEngine"></param>
        /// <param name="livenessInfo"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFGetLivenessScore(IntPtr hEngine, IntPtr livenessInfo);

        /// <summary>
        ///  IR活体：人脸属性检测，可通过接口进IR活体检测
        /// </summary>
        /// <param name="pEngine"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="format"></param>
        /// <param name="imgData"></param>
        /// <param name="faceInfo"></param>
        /// <param name="combinedMask"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFProcess_IR(IntPtr pEngine, int width, int height, int format, IntPtr imgData, IntPtr faceInfo, int combinedMask);

        /// <summary>
        /// IR活体的结果获取  活体检测结果获取（IR活体）
        /// </summary>
        /// <param name="pEngine"></param>
        /// <param name="irLivenessInfo"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFGetLivenessScore_IR(IntPtr pEngine, IntPtr irLivenessInfo);

        /// <summary>
        /// UnIntialization 卸载引擎
        /// </summary>
        /// <param name="pEngine"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ASFUninitEngine(IntPtr pEngine);

        /// <summary>
        /// 获取SDK版本信息
        /// </summary>
        /// <param name="pEngine"></param>
        /// <returns></returns>
        [DllImport("libarcsoft_face_engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ASFGetVersion(IntPtr pEngine);
    }
}
