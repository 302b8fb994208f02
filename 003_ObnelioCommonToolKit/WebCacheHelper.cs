/*
 * Memoizes a delegate's result in the ASP.NET cache under a key built from a prefix and the
 * delegate's method, and simply calls the delegate when there is no current HttpContext. Cache
 * hits skip the lock, while misses and resets run the delegate under one lock shared by every key
 * and every cache.
 */
using System;
using System.Web;


namespace Obnelio.Common.ToolKit
{
    /// <summary>
    /// Web缓存工具类
    /// </summary>
    public static class WebCacheHelper
    {
        /// <summary>
        /// 从缓存读取，如果存在则从缓存读取，否则执行委托内并缓存
        /// </summary>
        /// <typeparam name="TResult">结果数据类型</typeparam>
        /// <param name="cache">缓存对象，为空则使用HttpRuntime.Cache</param>
        /// <param name="func">委托方法</param>
        /// <param name="keyPrefix">缓存键前缀</param>
        /// <param name="isResetCache">完全重置缓存（更新架构后调用一次）</param>
        /// <param name="cacheDurationSeconds">缓存过期秒数</param>
        public static TResult FromCache<TResult>(this System.Web.Caching.Cache cache, Func<TResult> func, string keyPrefix = "key", bool isResetCache = false, int cacheDurationSeconds = 300)
        {
            if (HttpContext.Current == null)
                return func.Invoke();

            if (cache == null)
                cache = HttpRuntime.Cache;

            // For example, prefix "key" yields "cachekey" followed by the declaring type name, a
            // dot and the method's signature text.
            var cacheKey = string.Format("cache{0}{1}.{2}", keyPrefix, func.Method.DeclaringType, func.Method);
            var cached = cache[cacheKey];
            if (cached != null && !isResetCache)
                return (TResult)cached;
            //锁定，防止缓存击穿
            lock (_locker)
            {
                var result = func.Invoke();
                //最少5秒缓存
                if (cacheDurationSeconds < 5)
                    cacheDurationSeconds = 5;
                // Null results are never stored, so the delegate runs again on each later call;
                // stored values expire at an absolute UTC time, with sliding expiration off.
                if (result != null)
                    cache.Insert(cacheKey, result, null, DateTime.UtcNow.AddSeconds(cacheDurationSeconds), TimeSpan.Zero);
                return result;
            }
        }


        static readonly object _locker = new object();
    }

}
