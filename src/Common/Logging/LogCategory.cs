/*
 * Categories that Log writes in brackets by each value's name, so names differing only in case,
 * such as DEBUG and Debug, print differently; Log writes every category alike and uses Abnormal
 * for caught exceptions.
 */
namespace TALTALOR.Common.Logging
{
    /// <summary>Log categories; the name is written in brackets on each line.</summary>
    public enum LogCategory
    {
        Abnormal,
        Alignment,
        BCF,
        BtsFlow,
        CTLIB,
        DATA,
        DEBUG,
        Debug,
        Diagnostic,
        ERR,
        ERROR,
        Error,
        INF,
        INFO,
        INFORMATION,
        Information,
        LOGIC,
        Message,
        Method,
        ServiceMethod,
        Shutdown,
        TMP,
        TRACE,
        TRC,
        Trace,
        TraceInfo,
        WARN,
        WARNING,
        WRN,
        Warning
    }
}
