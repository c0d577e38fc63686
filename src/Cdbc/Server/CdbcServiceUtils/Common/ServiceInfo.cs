/*
 * Builds the per-connection ServiceInfo from a client's serialized handshake, authenticating the
 * application and the user before any database work. GetServiceInfo first checks the IP block and
 * deserializes the request. It then checks the application and user blocks and the clock skew,
 * verifies one-time passwords against configured pre-shared keys, derives the AES key and IV, and
 * decrypts the connection name. Failures inside its try block come back through HasError and
 * ErrorMessage instead of being thrown, and each one also adds an IP failure in AccessBlocker.
 * Success clears all three failure records and attaches the configuration that SqlBlocker later
 * reads.
 */
using System;
using System.Net;
using log4net;
using Cdbc.Common.Utils;
using Cdbc.Common.Data.Client;
using System.Reflection;
using CdbcServiceUtils.Config;
using System.Configuration;
using Cdbc.Common.Data.Type;

namespace CdbcServiceUtils.Common
{
    /// <summary>
    /// Server-side form of the client's ServiceInfoCommunicator. It adds error state, the client's
    /// access info, the loaded configuration and the derived AES key and IV.
    /// </summary>
    public class ServiceInfo : ServiceInfoCommunicator
    {
        protected static readonly ILog loggerSystem = LogManager.GetLogger(ServiceConsts.SystemLogName);
        protected static readonly ILog loggerAudit = LogManager.GetLogger(ServiceConsts.AuditLogName);

        bool _HasError;

        public String ErrorMessage { get; set; }

        public AccessInfo accessInfo { get; set; }

        public CdbcConfigurationSectionHandler cdbcConfig { get; set; }

        public ServiceInfo()
        {
            this.DatabaseProduct = DatabaseProductType.Undefined;
        }

        /// <summary>
        /// Copies only the user id, application id, product and the encrypt/compress flags. The
        /// connect time, connection token and access tokens are left at their defaults, as are
        /// AesKey and AesIV.
        /// </summary>
        public ServiceInfo(ServiceInfoCommunicator infoComm)
        {
            this.UserId = infoComm.UserId;
            this.DatabaseProduct = infoComm.DatabaseProduct;
            this.Encrypt = infoComm.Encrypt;
            this.Compress = infoComm.Compress;
            this.ApplicationId = infoComm.ApplicationId;
        }

        static public ServiceInfo GetServiceInfo(AccessInfo accessInfo, byte[] info)
        {

            ServiceInfo svcInfo = new ServiceInfo();

            // The section is read on every call; its Idps settings drive all the block checks
            // below.
            CdbcConfigurationSectionHandler cdbcConfig = (CdbcConfigurationSectionHandler)ConfigurationManager.GetSection(ServiceConsts.CdbcServiceConfigSection);

            // The IP check runs before deserialization, so a blocked address is rejected without
            // parsing the request.
            if (AccessBlocker.IsBlockingIp(accessInfo, cdbcConfig.Idps, ref svcInfo))
            {
                // return if IP blocked.
                return svcInfo;
            }

            try
            {
                ServiceInfoCommunicator comm = CdbcUtils.DeserializerBytes<ServiceInfoCommunicator>(info);

                svcInfo.UserId = comm.UserId;
                svcInfo.Encrypt = comm.Encrypt;
                svcInfo.Compress = comm.Compress;
                svcInfo.DatabaseProduct = comm.DatabaseProduct;
                svcInfo.ConnectUTCTime = comm.ConnectUTCTime;
                svcInfo.ApplicationId = comm.ApplicationId;
                svcInfo.ConnectionToken = comm.ConnectionToken;
                svcInfo.accessInfo = accessInfo;

                // The application and user checks need the ids from the request, so they come
                // after deserialization.
                if (AccessBlocker.IsBlockingApplication(cdbcConfig.Idps, accessInfo, ref svcInfo))
                {
                    // return if Application blocked.
                    return svcInfo;
                }
                if (AccessBlocker.IsBlockingUser(cdbcConfig.Idps, accessInfo, ref svcInfo))
                {
                    // return if User blocked.
                    return svcInfo;
                }

                // Uses the absolute difference, so client clocks that are ahead and behind are
                // treated alike. Example: with a limit of 300 seconds, a client 301 seconds off
                // fails and one 299 seconds off passes.
                if ((Math.Abs((comm.ConnectUTCTime - DateTime.UtcNow).TotalSeconds)) > cdbcConfig.Idps.ClientServerMaxTimeLagSeconds)
                {
                    loggerSystem.ErrorFormat("Server UTC Time is expired. (ServerUTCTime={0} authMethod={1} {2})", comm.ConnectUTCTime.ToString("yyyy/MM/dd HH:mm:ss.fff"), cdbcConfig.UserAuthority.AuthMethod, svcInfo);
                    throw new CdbcException("Authorization error, please try to restart the application.");
                }

                // Stays empty when application authentication is None, so the AES key is then
                // derived from an empty PSK.
                string appPsk = "";
                if (cdbcConfig.ClientApplicationAuthority.AuthMethod != ClientApplicationAuthenticationElement.EnumApplicationAuthMethod.None)
                {
                    switch (cdbcConfig.ClientApplicationAuthority.AuthMethod)
                    {
                        case ClientApplicationAuthenticationElement.EnumApplicationAuthMethod.ApplicationPsk:
                            if (string.IsNullOrEmpty(svcInfo.ApplicationId))
                            {
                                loggerSystem.ErrorFormat("No Application Id identified. (AuthMethod={0} {1} )", cdbcConfig.ClientApplicationAuthority.AuthMethod, svcInfo);
                                AccessBlocker.AddAuthFailure(AccessBlocker.BlockerType.Application, svcInfo, accessInfo, cdbcConfig.Idps);
                                throw new CdbcException("No Application Id identified.");
                            }

                            // An unknown id gives a null element and so an empty PSK. That case is
                            // reported the same way as a configured id that has no PSK.
                            AuthenticatedApplicationElement appElem = cdbcConfig.ClientApplicationAuthority.authenticatedApplications[svcInfo.ApplicationId];
                            if (appElem != null)
                            {
                                appPsk = appElem.ApplicationPsk;
                            }

                            if (string.IsNullOrEmpty(appPsk))
                            {
                                loggerSystem.ErrorFormat("Application ID not found. ({0})", svcInfo);
                                AccessBlocker.AddAuthFailure(AccessBlocker.BlockerType.Application, svcInfo, accessInfo, cdbcConfig.Idps);
                                throw new CdbcException("Application is not authorized.");

                            }
                            break;
                        default:
                            break;
                    }
                }

                // The IV is built from the key and the connect time's ticks, so it differs for
                // each handshake time even when the key is the same.
                svcInfo.AesKey = CdbcUtils.GetAesKeyFromString(appPsk);
                svcInfo.AesIV = CdbcUtils.CreateIV(svcInfo.AesKey, svcInfo.ConnectUTCTime.Ticks.ToString());

                // Runs whichever application auth method is configured, including None.
                if (!CdbcUtils.VerifyOneTimePassword(svcInfo.AesKey, svcInfo.ConnectUTCTime, comm.AccessTokenApplication))
                {
                    loggerSystem.ErrorFormat("Application Psk is incorrect while verifing one time password . (authMethod={0} {1})", cdbcConfig.ClientApplicationAuthority.AuthMethod, svcInfo);
                    AccessBlocker.AddAuthFailure(AccessBlocker.BlockerType.Application, svcInfo, accessInfo, cdbcConfig.Idps);
                    throw new CdbcException("Not authorized.");
                }

                string userPsk = "";
                if (cdbcConfig.UserAuthority.AuthMethod != UserAuthenticationElement.EnumUserAuthMethod.None)
                {
                    switch (cdbcConfig.UserAuthority.AuthMethod)
                    {
                        // Basic performs no check at this point.
                        case UserAuthenticationElement.EnumUserAuthMethod.Basic:
                            break;
                        case UserAuthenticationElement.EnumUserAuthMethod.UserPsk:
                            if (string.IsNullOrEmpty(svcInfo.UserId))
                            {
                                loggerSystem.ErrorFormat("Not authorized , No user id identified. (AuthMethod={0} {1})", cdbcConfig.UserAuthority.AuthMethod, svcInfo);
                                AccessBlocker.AddAuthFailure(AccessBlocker.BlockerType.User, svcInfo, accessInfo, cdbcConfig.Idps);
                                throw new CdbcException("No user id identified.");
                            }

                            AuthenticatedUserElement userElem = cdbcConfig.UserAuthority.authenticatedUsers[svcInfo.UserId];
                            if (userElem != null)
                            {
                                userPsk = userElem.UserPsk;
                            }

                            if (string.IsNullOrEmpty(userPsk))
                            {
                                loggerSystem.ErrorFormat("Not authorized , User not found. (AuthMethod={0} {1})", cdbcConfig.UserAuthority.AuthMethod, svcInfo);
                                AccessBlocker.AddAuthFailure(AccessBlocker.BlockerType.User, svcInfo, accessInfo, cdbcConfig.Idps);
                                throw new CdbcException("Not authorized.");
                            }

                            if (!CdbcUtils.VerifyOneTimePassword(userPsk, svcInfo.ConnectUTCTime, comm.AccessTokenUser))
                            {
                                loggerSystem.ErrorFormat("User is not authorized. ({0})", svcInfo);
                                AccessBlocker.AddAuthFailure(AccessBlocker.BlockerType.User, svcInfo, accessInfo, cdbcConfig.Idps);
                                throw new CdbcException("Not authorized.");
                            }
                            break;
                        // Any user method other than None, Basic and UserPsk is rejected.
                        default:
                            throw new CdbcException("Unknown authMethod in userAuthentication.");
                    }
                }

                // Uses the key and IV derived above together with the client's compress and
                // encrypt flags. Anything this call throws is handled by the catch below.
                string connName = CdbcUtils.DeserializerBytes<String>(svcInfo.ConnectionToken, svcInfo.Compress, svcInfo.Encrypt, svcInfo.AesKey, svcInfo.AesIV);

                // The decrypted name must exist among the configured connection strings.
                if (cdbcConfig.connectionStrings[connName] == null)
                {
                    loggerSystem.ErrorFormat("Invalid connection string. (connectionStrings={0} {1})", connName, svcInfo);
                    throw new CdbcException("Invalid connection string.");
                }

                // Reached only after every check has passed. It clears the counters and block
                // flags for the IP, the user and the application.
                AccessBlocker.ClearFailureRecordIp(accessInfo, svcInfo, cdbcConfig.Idps);
                AccessBlocker.ClearFailureRecordUser(accessInfo, svcInfo, cdbcConfig.Idps);
                AccessBlocker.ClearFailureRecordApplication(accessInfo, svcInfo, cdbcConfig.Idps);
   
                // Set only on success. SqlBlocker reads this field, so a failed ServiceInfo has no
                // configuration attached.
                svcInfo.cdbcConfig = cdbcConfig;

                return svcInfo;
            }
            catch (Exception e)
            {
                // Every exception also counts as an IP failure, including those thrown after an
                // application or user failure was already recorded. So one bad request can raise
                // two counters.
                svcInfo.HasError = true;
                svcInfo.ErrorMessage = e.Message;
                loggerSystem.ErrorFormat(e.Message);

              
                AccessBlocker.AddAuthFailure(AccessBlocker.BlockerType.Ip, svcInfo, accessInfo, cdbcConfig.Idps);
              
                return svcInfo;
            }
        }

        static public bool isSupportedClientVersion(string clientVersion, ref string serviceVersion)
        {
            Version clientCurVer = new Version(clientVersion);
            serviceVersion = CdbcUtils.GetDllCurrentVersion(Assembly.GetExecutingAssembly().Location);
            Version svcCurVer = new Version(serviceVersion);

            if (clientCurVer.Major == svcCurVer.Major && clientCurVer.Minor == svcCurVer.Minor)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Setting true also turns off Compress and Encrypt; setting false leaves them unchanged.
        /// </summary>
        public bool HasError
        {
            get
            {
                return _HasError;
            }
            set
            {
                _HasError = value;
                if (_HasError)
                {
                    this.Compress = false;
                    this.Encrypt = false;
                }
            }
        }

        public byte[] AesKey { get; set; }
   
        public byte[] AesIV { get; set; }
      
        /// <summary>
        /// Used in log messages. It reads accessInfo.IpAddress, so it needs accessInfo to be
        /// assigned.
        /// </summary>
        public override string ToString()
        {
            return string.Format("DatabaseProduct={0} UserId={1} ApplicationId={2} ClientIp={3} ",
                DatabaseProduct, UserId, ApplicationId, accessInfo.IpAddress);
        }


    }

}
