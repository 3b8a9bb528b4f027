/*
 * Scores how alike two strings are on a 0 to 1 scale, using one of two methods picked through
 * SimilarityEnum. StringSimilarity sends the pair either to a cosine measure over character counts
 * or to a score derived from Levenshtein edit distance. The class keeps no state, so calls are
 * independent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 字符串相似度
    /// </summary>
    public sealed class SimilarityHelper
    {
        /// <summary>
        /// 字符串相似度比较枚举
        /// </summary>
        public enum SimilarityEnum
        {
            /// <summary>
            /// 余弦相似度
            /// </summary>
            Cosine,

            /// <summary>
            /// Levenshtein最短编辑距离
            /// </summary>
            Levenshtein
        }

        /// <summary>
        /// 字符串之间相似度
        /// </summary>
        /// <param name="str1">字符串1</param>
        /// <param name="str2">字符串2</param>
        /// <param name="similarityEnum">相似度算法</param>
        /// <returns>返回字符串相似度值[0~1]</returns>
        public static double StringSimilarity(string str1, string str2, SimilarityEnum similarityEnum)
        {
            switch (similarityEnum)
            {
                case SimilarityEnum.Cosine:
                    {
                        return CosineSimilarity(str1, str2);
                    }
                // This branch takes Levenshtein and also any undefined enum value cast from an
                // integer.
                default:
                    {
                        return LevenshteinSimilarity(str1, str2);
                    }
            }
        }



        #region 余弦相似度算法
        /// <summary>
        ///  余弦值计算相似度，范围在0-1之间。
        /// </summary>
        private static double CosineSimilarity(string str1, string str2)
        {
            // Trimming keeps surrounding whitespace from counting as characters; a null argument
            // makes Trim throw NullReferenceException.
            str1 = str1.Trim();
            str2 = str2.Trim();

            // Returning 0 for an empty side also keeps both vector norms above zero, so the final
            // division never divides by zero.
            if (string.IsNullOrEmpty(str1) || string.IsNullOrEmpty(str2))
            {
                return 0;
            }

            List<string> list1 = SimpParticiple(str1);
            List<string> list2 = SimpParticiple(str2);
            // Union yields each distinct character once, in first-seen order, and these become the
            // dimensions of both count vectors.
            IEnumerable<string> lstUnion = list1.Union(list2);

            List<int> intlist1 = new List<int>();
            List<int> intlist2 = new List<int>();

            // Position k in both lists counts the same character: "aab" and "ab" give the union
            // a,b and the vectors (2,1) and (1,1).
            foreach (var item in lstUnion)
            {
                intlist1.Add(list1.Count(o => o == item));
                intlist2.Add(list2.Count(o => o == item));
            }

            double dotProduct = 0, squareSum1 = 0, squareSum2 = 0;
            for (int i = 0; i < intlist1.Count(); i++)
            {
                dotProduct += intlist1[i] * intlist2[i];
                squareSum1 += Math.Pow(intlist1[i], 2);
                squareSum2 += Math.Pow(intlist2[i], 2);
            }

            // For (2,1) and (1,1), the dot product is 3 and the norms are sqrt 5 and sqrt 2, so
            // the result is 3/sqrt 10 ≈ 0.949. Counts are never negative, so the result stays
            // within 0..1.
            return dotProduct / (Math.Sqrt(squareSum1) * Math.Sqrt(squareSum2));
        }

        /// <summary>
        /// 简单分词
        /// </summary>
        private static List<string> SimpParticiple(string str)
        {
            // Each char becomes its own token, so a surrogate pair counts as two tokens.
            List<string> chs = new List<string>();
            foreach (char item in str)
            {
                chs.Add(item.ToString());
            }

            return chs;
        }
        #endregion


        #region Levenshtein（最短编辑距离）算法
        /// <summary>
        ///  Levenshtein最短编辑距离计算相似度，范围在0-1之间。
        /// </summary>
        private static double LevenshteinSimilarity(string str1, string str2)
        {
            int distance = LevenshteinDistance(str1, str2);
            // The distance never exceeds the longer length, so the score stays within 0..1. For
            // "kitten" and "sitting" the distance is 3 and the longer length is 7, giving 4/7 ≈
            // 0.571.
            double maxLength = Math.Max(str1.Length, str2.Length);

            // Two empty strings are equal: similarity 1.
            return maxLength == 0 ? 1 : (maxLength - distance) / maxLength;
        }

        /// <summary>
        /// Levenshtein最短编辑距离：允许增加、删除、替换操作
        /// </summary>
        private static int LevenshteinDistance(string str1, string str2)
        {
            int n = str1.Length;
            int m = str2.Length;
            if (n == 0)
            {
                return m;
            }
            if (m == 0)
            {
                return n;
            }

            // Rows follow str2 and columns follow str1. Cell [i,j] holds the distance between the
            // first i chars of str2 and the first j chars of str1.
            int[,] matrix = new int[m + 1, n + 1];

            // Row 0 and column 0 hold the cost of building a prefix from an empty string by
            // insertions alone.
            for (int i = 0; i <= n; i++)
            {
                matrix[0, i] = i;
            }

            for (int i = 1; i <= m; i++)
            {
                matrix[i, 0] = i;
            }

            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    int cost = str1[j].Equals(str2[i]) ? 0 : 1;
                    // Takes the smallest of keep-or-substitute (diagonal plus cost), insertion
                    // (left plus 1) and deletion (above plus 1). Each cell reads only cells above
                    // and to the left, so filling row by row is required.
                    matrix[i + 1, j + 1] =
                        Math.Min((Math.Min((matrix[i, j] + cost), matrix[i + 1, j] + 1)),
                                 matrix[i, j + 1] + 1);
                }
            }

            return matrix[m, n];
        }
        #endregion
    }
}
