/*
 * Shared string constants: log4net logger names, the configuration section name, the IDPS cache
 * name and the denied-SQL message.
 */
namespace CdbcServiceUtils.Common 
{
    public static class ServiceConsts
    {
        public const string SystemLogName = "system";
        public const string AuditLogName = "audit";

        public const string CdbcServiceConfigSection = "cdbcService";
        public const string CdbcServiceIdpsCachingProviderName = "CdbcServiceIdpsCachingProvider";
        public const string ExceptionMessageDeniedSql = "insufficient privileges. (cdbc service)";
    }
}
