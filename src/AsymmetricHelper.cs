using System;
using System.Security.Cryptography;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 加密算法类AsymmetricHelper
    /// </summary>
    /// <typeparam name="T">泛型参数约束，必须为AsymmetricAlgorithm的子类</typeparam>
    public class AsymmetricHelper<T> where T : AsymmetricAlgorithm, new()
    {
        /// <summary>
        /// 非对称加密算法
        /// </summary>
        /// <typeparam name="TResult">返回值类</typeparam>
        /// <param name="key">非对称加密的密钥</param>
        /// <param name="func">委托算法,返回TResult类型</param>
        /// <returns>返回方法返回值</returns>
        protected static TResult Execute<TResult>(string key, Func<T, TResult> func)
        {
            using (var algorithm = new T())//初始化对象
            {
                // The key must be .NET RSAKeyValue XML. The algorithm is disposed when this
                // returns, so func must finish its result before then.
                algorithm.FromXmlString(key);//将密钥信息导入到密钥对象实例中
                return func.Invoke(algorithm);
            }
        }
    }
}
