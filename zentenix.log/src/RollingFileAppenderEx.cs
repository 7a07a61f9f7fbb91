/*
 * Subclass of log4net's rolling file appender that adds no behavior.
 */
using log4net.Appender;

namespace zentenix.log
{
    internal class RollingFileAppenderEx : RollingFileAppender
    {

    }
}
