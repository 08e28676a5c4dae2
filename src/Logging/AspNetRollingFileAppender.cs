/*
 * Log4net rolling file appender for ASP.NET hosting that passes every path assigned to File
 * through HostingEnvironment.MapPath, turning application-relative paths into physical ones.
 */
using System.Web.Hosting;
using log4net.Appender;
using log4net.Core;

namespace Valrira.Bugslayer.Logging
{
    public class AspNetRollingFileAppender : RollingFileAppender
    {
        public override string File
        {
            get
            {
                return base.File;
            }
            set
            {
                base.File = HostingEnvironment.MapPath(value);
            }
        }
    }
}
