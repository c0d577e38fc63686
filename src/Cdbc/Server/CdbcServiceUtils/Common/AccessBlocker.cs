/*
 * Tracks authentication failures per client IP, application and user in a process-wide
 * MemoryCache, and turns repeated failures into timed blocks. Callers check IsBlockingIp,
 * IsBlockingApplication or IsBlockingUser before authenticating. They call AddAuthFailure on each
 * failure and clear the records after a success. Every cache key starts with the client IP, so
 * application and user counters are kept separately for each IP they come from. A count key holds
 * an AccessFailureInfo with a sliding expiry, and a separate block key holds the string "1" with
 * an absolute expiry that sets how long the block lasts.
 */
using System;
using log4net;
using System.Runtime.Caching;
using CdbcServiceUtils.Config;

namespace CdbcServiceUtils.Common
{
    public class AccessBlocker
    {
        /// <summary>
        /// Static, so all callers in the process share one cache. Entries disappear when they
        /// expire, which is how both blocks and failure counters reset.
        /// </summary>
        private static MemoryCache cacheIdpsInfo = new MemoryCache(ServiceConsts.CdbcServiceIdpsCachingProviderName);

        private static readonly ILog loggerSystem = LogManager.GetLogger(ServiceConsts.SystemLogName);

   
        /// <summary>
        /// Divisor applied to BlockNumberOfTimes in AddAuthFailure. A fatal entry is logged only
        /// when the block count is a multiple of this value and the failure count is an exact
        /// multiple of the threshold.
        /// </summary>
        private static int FatalLogErrorCount = 5;


        /// <summary>
        /// Failure record stored under a count key. The key name includes the BlockerType, so only
        /// the counter matching that type is ever incremented and the other two stay at zero.
        /// </summary>
        class AccessFailureInfo
        {
            public AccessFailureInfo()
            {
                this.ApplicationFailureCount = 0;
                this.UserFailureCount = 0;
                this.IpAdressFailureCount = 0;
                this.BlockNumberOfTimes = 0;
            }

            // atack prevention idps
            public long ApplicationFailureCount;
            public long UserFailureCount;
            public long IpAdressFailureCount;
            public long BlockNumberOfTimes; // Number of blocks
        }


        internal enum BlockerType { Ip, Application, User }

        /// <summary>
        /// Picks the value that names the party: the IP itself, the application id or the user id.
        /// Any other enum value leaves the empty string.
        /// </summary>
        static private string getBlockKeyIdentifier(AccessInfo clientInfo, BlockerType blockType, ServiceInfo svcInfo)
        {
            string keyIdentifier = "";
            switch (blockType)
            {
                case BlockerType.Ip:
                    keyIdentifier = clientInfo.IpAddress;
                    break;
                case BlockerType.Application:
                    keyIdentifier = svcInfo.ApplicationId;
                    break;
                case BlockerType.User:
                    keyIdentifier = svcInfo.UserId;
                    break;
            }
            return keyIdentifier;
        }

        /// <summary>
        /// The key is built as IP, identifier, type and "_block". For the Ip type the address
        /// therefore appears twice, as in "&lt;ip&gt;_&lt;ip&gt;_Ip_block".
        /// </summary>
        static private string GetIsBlockKeyName(BlockerType blockType, AccessInfo clientInfo, ServiceInfo svcInfo)
        {
            string keyIdentifier = getBlockKeyIdentifier(clientInfo, blockType, svcInfo);
            return clientInfo.IpAddress + "_" + keyIdentifier + "_" + blockType.ToString() + "_block";
        }

        /// <summary>
        /// Same layout as the block key but ending in "_count", so the counter and the block flag
        /// for one party never share a key.
        /// </summary>
        static private string GetFailureCountKeyName(BlockerType blockType, AccessInfo clientInfo, ServiceInfo svcInfo)
        {
            string keyIdentifier = getBlockKeyIdentifier(clientInfo, blockType, svcInfo);
            return clientInfo.IpAddress + "_" + keyIdentifier + "_" + blockType.ToString() + "_count";
        }


        /// <summary>
        /// Each IsBlocking* wrapper returns false without reading the cache when IDPS is disabled.
        /// </summary>
        static internal bool IsBlockingIp(AccessInfo clientInfo, IdpsElement idps, ref ServiceInfo svcInfo)
        {
            if (idps.Enabled)
            {
                return IsBlocking(GetIsBlockKeyName(BlockerType.Ip, clientInfo, svcInfo), BlockerType.Ip, clientInfo.IpAddress, ref svcInfo);
            }
            return false;
        }

        static internal bool IsBlockingUser(IdpsElement idps, AccessInfo clientInfo, ref ServiceInfo svcInfo)
        {
            if (idps.Enabled)
            {
                return IsBlocking(GetIsBlockKeyName(BlockerType.User, clientInfo, svcInfo), BlockerType.User, svcInfo.UserId, ref svcInfo);
            }
            return false;
        }

        static internal bool IsBlockingApplication(IdpsElement idps, AccessInfo clientInfo, ref ServiceInfo svcInfo)
        {
            if (idps.Enabled)
            {
                return IsBlocking(GetIsBlockKeyName(BlockerType.Application, clientInfo, svcInfo), BlockerType.Application, svcInfo.ApplicationId, ref svcInfo);
            }
            return false;
        }

        /// <summary>
        /// A party counts as blocked only while the block key exists and holds "1". On a hit,
        /// HasError is set, which also turns off Compress and Encrypt. The message is generic and
        /// does not say which identifier was blocked.
        /// </summary>
        static internal bool IsBlocking(string keyIsBlock, BlockerType blockType, string blockValue, ref ServiceInfo svcInfo)
        {
            object cache = cacheIdpsInfo[keyIsBlock];
            if (cache != null && cache.ToString() == "1")
            {
                loggerSystem.WarnFormat("Access is temporarily blocked from the {0}. ({1}={2} {3})", blockType, blockType, blockValue, svcInfo);
                svcInfo.HasError = true;
                svcInfo.ErrorMessage = "Your access may be temporarily blocked due to security reasons. Please try again after a certain amount of time.";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Increments the counter for blockType and, once the counter reaches the configured
        /// threshold, sets the block flag again. Each failure at or past the threshold renews the
        /// block with a fresh expiry. Example with threshold 5 and AccessBlockSeconds 60: the 5th
        /// failure blocks for 60 seconds; the 7th gives 7/5 = 1 and blocks for 60 again; the 10th
        /// gives 2 and blocks for 120.
        /// </summary>
        static internal void AddAuthFailure(BlockerType blockType, ServiceInfo svcInfo, AccessInfo clientInfo, IdpsElement idps)
        {
            string keyIsBlock = GetIsBlockKeyName(blockType, clientInfo, svcInfo);
            string keyFailureCount = GetFailureCountKeyName(blockType, clientInfo, svcInfo);

            bool isBlock = false;
            long failureCount = 0L;
            string identifierValue = "";
            long fatalErrorCount = 0;

            // A missing or expired count entry leaves the fresh AccessFailureInfo in place. An
            // entry of another type fails the cast, is caught, and is replaced with a fresh
            // record.
            object cache = cacheIdpsInfo[keyFailureCount];
            AccessFailureInfo idpsInfo = new AccessFailureInfo();
            if (cache != null)
            {
                try
                {
                    idpsInfo = (AccessFailureInfo)cache;
                }
                catch
                {
                    idpsInfo = new AccessFailureInfo();
                }
            }

            switch (blockType)
            {
                case BlockerType.Ip:
                    idpsInfo.IpAdressFailureCount++;
                    if (idpsInfo.IpAdressFailureCount >= idps.AccessBlockIpAdressFailureCount)
                    {
                        failureCount = idpsInfo.IpAdressFailureCount;
                        // The remainder is zero only on an exact multiple of the threshold; it
                        // gates the fatal log below.
                        fatalErrorCount = idpsInfo.IpAdressFailureCount % idps.AccessBlockIpAdressFailureCount;
                        // Integer division, so the block length grows in steps of one
                        // AccessBlockSeconds for every full threshold of failures.
                        idpsInfo.BlockNumberOfTimes = idpsInfo.IpAdressFailureCount / idps.AccessBlockIpAdressFailureCount;
                        isBlock = true;
                        identifierValue = clientInfo.IpAddress;
                    }
                    break;
                case BlockerType.Application:
                    idpsInfo.ApplicationFailureCount++;
                    if (idpsInfo.ApplicationFailureCount >= idps.AccessBlockApplicationFailureCount)
                    {
                        failureCount = idpsInfo.ApplicationFailureCount;
                        fatalErrorCount = idpsInfo.ApplicationFailureCount % idps.AccessBlockApplicationFailureCount;
                        idpsInfo.BlockNumberOfTimes = idpsInfo.ApplicationFailureCount / idps.AccessBlockApplicationFailureCount;
                        isBlock = true;
                        identifierValue = svcInfo.ApplicationId;
                    }
                    break;
                case BlockerType.User:
                    idpsInfo.UserFailureCount++;
                    if (idpsInfo.UserFailureCount >= idps.AccessBlockUserFailureCount)
                    {
                        failureCount = idpsInfo.UserFailureCount;
                        fatalErrorCount = idpsInfo.UserFailureCount % idps.AccessBlockUserFailureCount;
                        idpsInfo.BlockNumberOfTimes = idpsInfo.UserFailureCount / idps.AccessBlockUserFailureCount;
                        isBlock = true;
                        identifierValue = svcInfo.UserId;
                    }
                    break;
                // Returning here skips storing the counter; none of the three enum values reach
                // this branch.
                default:
                    return;
            }

            if (isBlock)
            {
                long blockedSeconds = idpsInfo.BlockNumberOfTimes * idps.AccessBlockSeconds;

                // Expires at DateTime.Now plus blockedSeconds. The flag then vanishes on its own,
                // independent of the counter's expiry.
                cacheIdpsInfo.Set(keyIsBlock, "1", new CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(blockedSeconds) });

                loggerSystem.ErrorFormat("Too many authorization errors , access from the {0} will be blocked for {1} seconds. ( Type={2}  Value={3} FailureCount={4} BlockNumberOfTimes={5} {6}). ", blockType.ToString(), blockedSeconds.ToString(), blockType.ToString(), identifierValue, failureCount, idpsInfo.BlockNumberOfTimes.ToString(), svcInfo);

                // Example with threshold 5: the 25th failure gives BlockNumberOfTimes 5 and
                // remainder 0, so a fatal entry is logged. The 26th to 29th failures do not log
                // it, and the 50th does again.
                if (idpsInfo.BlockNumberOfTimes % FatalLogErrorCount == 0 && fatalErrorCount == 0)
                {
                    loggerSystem.FatalFormat("Perhaps somebody is trying to attack the service. Access from the {0} will be blocked for {1} seconds. ( Type={2}  Value={3} FailureCount={4} BlockNumberOfTimes={5} {6}). ", blockType.ToString(), blockedSeconds.ToString(), blockType.ToString(), identifierValue, failureCount, idpsInfo.BlockNumberOfTimes.ToString(), svcInfo);
                }
            }

            // Stored on every failure, whether or not a block was set. The sliding expiry restarts
            // whenever the entry is used, so the counter resets only after FailureResetSeconds
            // pass without another failure for this key.
            cacheIdpsInfo.Set(keyFailureCount, idpsInfo, new CacheItemPolicy() { SlidingExpiration = TimeSpan.FromSeconds(idps.FailureResetSeconds) });
        }

        /// <summary>
        /// The Clear* wrappers drop both the counter and any block flag for one party. They do
        /// nothing when IDPS is disabled.
        /// </summary>
        static internal void ClearFailureRecordIp(AccessInfo clientInfo, ServiceInfo svcInfo, IdpsElement idps)
        {
            if (idps.Enabled)
            {
                string keyIsBlock = GetIsBlockKeyName(BlockerType.Ip, clientInfo, svcInfo);
                string keyFailureCount = GetFailureCountKeyName(BlockerType.Ip, clientInfo, svcInfo);
                ClearFailureRecord(keyFailureCount, keyIsBlock);
            }
        }
        static internal void ClearFailureRecordUser(AccessInfo clientInfo, ServiceInfo svcInfo, IdpsElement idps)
        {
            if (idps.Enabled)
            {
                string keyIsBlock = GetIsBlockKeyName(BlockerType.User, clientInfo, svcInfo);
                string keyFailureCount = GetFailureCountKeyName(BlockerType.User, clientInfo, svcInfo);
                ClearFailureRecord(keyFailureCount, keyIsBlock);
            }
        }
        static internal void ClearFailureRecordApplication(AccessInfo clientInfo, ServiceInfo svcInfo, IdpsElement idps)
        {
            if (idps.Enabled)
            {
                string keyIsBlock = GetIsBlockKeyName(BlockerType.Application, clientInfo, svcInfo);
                string keyFailureCount = GetFailureCountKeyName(BlockerType.Application, clientInfo, svcInfo);
                ClearFailureRecord(keyFailureCount, keyIsBlock);
            }
        }

        /// <summary>
        /// Removes both entries from the shared cache; a key that is not present is simply ignored
        /// by MemoryCache.Remove.
        /// </summary>
        static internal void ClearFailureRecord(string keyIsBlock, string keyFailureCount)
        {
  
            cacheIdpsInfo.Remove(keyIsBlock);
            cacheIdpsInfo.Remove(keyFailureCount);
        }
    }
}
