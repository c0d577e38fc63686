/*
 * Decides whether a command's SQL text matches any configured deny pattern, and records each match
 * in the audit log. The patterns come from the ServiceInfo's configuration, which GetServiceInfo
 * attaches only on success.
 */
using System.Data.Common;
using log4net;
using System;
using System.Text.RegularExpressions;
using CdbcServiceUtils.Config;

namespace CdbcServiceUtils.Common
{
    public static class SqlBlocker
    {
        private static readonly ILog loggerAudit = LogManager.GetLogger(ServiceConsts.AuditLogName);

        /// <summary>
        /// Returns true on the first matching pattern. A null command, empty text or missing
        /// pattern list means the command is not denied.
        /// </summary>
        public static bool IsDenyCommand(DbCommand cmd, ServiceInfo svcInfo)
        {
            if (cmd == null || String.IsNullOrEmpty(cmd.CommandText))
            {
                return false;
            }

            DenySqlsCollection denySqls = svcInfo.cdbcConfig.denySqls;

            if (denySqls == null)
            {
                return false;
            }

            string cmdSql = cmd.CommandText;

            for (int i = 0; i < denySqls.Count; i++)
            {
                DenySqlElement denySql = denySqls[i];

                if (isMatch(cmdSql, denySql.SqlPattern))
                {
                    loggerAudit.WarnFormat("Command denied. (Command={0} {1})", cmdSql, svcInfo);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive regex search anywhere in the text. An empty pattern never matches
        /// rather than matching everything.
        /// </summary>
        private static bool isMatch(string sql, string pattern)
        {

            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(sql))
            {
                return false;
            }

            if (Regex.IsMatch(sql, pattern, RegexOptions.IgnoreCase))
            {
                return true;
            }

            return false;
        }

    }
}
