using System.Collections.Generic;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 固定字段集合帮助类
    /// </summary>
    public sealed class FixedHelper
    {
        /// <summary>
        /// 民族固定集合
        /// </summary>
        public readonly static List<string> NationList = new List<string>
        {
            "汉",
            "蒙古",
            "回",
            "藏",
            "维吾尔",
            "苗",
            "彝",
            "壮",
            "布依",
            "朝鲜",
            "满",
            "侗",
            "瑶",
            "白",
            "土家",
            "哈尼",
            "哈萨克",
            "傣",
            "黎",
            "傈僳",
            "佤",
            "畲",
            "高山",
            "拉祜",
            "水",
            "东乡",
            "纳西",
            "景颇",
            "柯尔克孜",
            "土",
            "达斡尔",
            "仫佬",
            "羌",
            "布朗",
            "撒拉",
            "毛难",
            "仡佬",
            "锡伯",
            "阿昌",
            "普米",
            "塔吉克",
            "怒",
            "乌孜别克",
            "俄罗斯",
            "鄂温克",
            "崩龙",
            "保安",
            "裕固",
            "京",
            "塔塔尔",
            "独龙",
            "鄂伦春",
            "赫哲",
            "门巴",
            "珞巴",
            "基诺",
            "穿青人",
            "其他"
        };

        /// <summary>
        /// 政治面貌固定集合
        /// </summary>
        public readonly static List<string> PoliticsList = new List<string> { "中共党员", "中共预备党员", "共青团员", "群众", "其他" };

        /// <summary>
        /// 学历集合
        /// </summary>
        public readonly static List<string> EducationList = new List<string> { "博士", "硕士", "本科", "大专", "高中", "中专", "初中", "小学", "文盲", "其他" };
    }
}
