/*
 * Static entry points for reporting errors, warnings and information, each taking any object.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;

public static class Reporter
{
    public static void ReportError(object value)
    {

    }

    public static void ReportWarning(object value)
    {

    }

    public static void ReportInfo(object value)
    {

    }
}
