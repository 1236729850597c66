/*
 * Formats exceptions, SOAP fault XML and plain text into entries written through
 * System.Diagnostics.Trace, each headed by a timestamp between two runs of 20 equals signs.
 * LogException and LogFaultException share _lastException, so an entry whose text equals the one
 * just logged by either is dropped. Every method catches its own failures, so a logging failure is
 * not thrown to the caller.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using System.IO;

namespace MinoTia.WSEventing
{
    internal class TraceUtil
    {
        /// <summary>
        /// Text of the last entry from LogException or LogFaultException, without the timestamp
        /// header, used only to suppress an immediate repeat.
        /// </summary>
        private static string _lastException = null;

        internal static void LogException(Exception ex, params string[] details)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Each detail string becomes its own tab-indented line ahead of the exception
                // text.
                if (details != null && details.Length > 0)
                {
                    foreach (string detail in details)
                    {
                        sb.AppendLine("\t" + detail);
                    }
                }
                // Walks the exception and then each inner exception, appending the type, message,
                // stack trace and readable extra properties of each.
                while (ex != null)
                {
                    sb.AppendLine("---- " + ex.GetType() + " : ");
                    sb.AppendLine("Message:" + ex.Message);
                    sb.AppendLine("StackTrace:" + ex.StackTrace);
                    try
                    {
                        // A type-load failure adds only the message of its first loader exception.
                        if (ex is ReflectionTypeLoadException)
                        {
                            var typeLoadException = ex as ReflectionTypeLoadException;
                            sb.AppendLine("More info: ");
                            if (typeLoadException.LoaderExceptions.Length > 0)
                                sb.AppendLine(typeLoadException.LoaderExceptions[0].Message);
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Other public properties are added when their value is non-null, not
                        // blank and has a ToString that differs from its type name, so e.g. a Data
                        // collection that prints only its type name is left out; a property that
                        // throws is skipped.
                        foreach (var pi in ex.GetType().GetProperties())
                        {
                            try
                            {
                                if (pi.Name == "Message" || pi.Name == "StackTrace")
                                    continue;
                                var pv = pi.GetValue(ex, null);
                                if (pv == null || pv.ToString().Trim() == "")
                                    continue;
                                if (pv.ToString() == pv.GetType().ToString())
                                    continue;
                                sb.AppendLine(pi.Name + ": " + pv.ToString());
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                    // The chain stops when an exception reports itself as its own inner exception.
                    if (ex.Equals(ex.InnerException))
                    {
                        ex = null; // avoid a potential infinite loop
                    }
                    else
                    {
                        ex = ex.InnerException;
                    }
                    // The size limit is checked after each whole exception, so the text can exceed
                    // 10,000 characters by the last exception appended.
                    if (sb.Length > 10000)
                    {
                        break;
                    }
                }

                // Only a repeat of the last entry is dropped, so alternating errors are each
                // logged.
                if (string.Equals(sb.ToString(), _lastException))
                {
                    return;
                }
                _lastException = sb.ToString();
                // The timestamp uses day.month.year with 24-hour time and milliseconds; the entry
                // text follows it directly.
                string message = "".PadLeft(20, '=') + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + "".PadLeft(20, '=') + _lastException;
                Trace.WriteLine(message);
            }
            catch (Exception e)
            {
                // If building the entry fails, a short line with that failure's message is written
                // instead.
                try { Trace.WriteLine("".PadLeft(20, '=') + "LogException: " + e.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Parses a SOAP 1.2 envelope and logs its fault's exception detail in the same layout as
        /// LogException.
        /// </summary>
        internal static void LogFaultException(string xml, params string[] details)
        {
            try
            {
                XPathDocument doc = new XPathDocument(new StringReader(xml));
                XPathNavigator nav = doc.CreateNavigator();
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(nav.NameTable);
                string soapns = "http://www.w3.org/2003/05/soap-envelope";
                string faultns = @"http://schemas.datacontract.org/2004/07/System.ServiceModel";
                nsmgr.AddNamespace("Envelope", soapns);
                nsmgr.AddNamespace("ExceptionDetail", faultns);
                // Selects every Fault in the Body; when there are several, the values from the
                // last one are kept.
                XPathExpression exp = nav.Compile("//Envelope:Envelope/Envelope:Body/Envelope:Fault");
                exp.SetContext(nsmgr);

                XPathNodeIterator iter = nav.Select(exp);
                string reason = string.Empty;
                string message = string.Empty;
                string stacktrace = string.Empty;
                string type = string.Empty;
                if (iter.Count > 0)
                {
                    while (iter.MoveNext())
                    {
                        // MoveToChild leaves the navigator in place on failure, so the detail is
                        // read only when the fault has an exception detail.
                        iter.Current.MoveToChild("Reason", soapns);
                        // Reads the Reason text, then climbs back to the Fault element before
                        // looking for Detail.
                        iter.Current.MoveToChild("Text", soapns);
                        reason = iter.Current.Value;
                        iter.Current.MoveToParent();
                        iter.Current.MoveToParent();
                        //Detail
                        if (iter.Current.MoveToChild("Detail", soapns) &&
                            iter.Current.MoveToChild("ExceptionDetail", faultns))
                        {
                            // Message, StackTrace and Type come from the WCF ExceptionDetail
                            // element in the data contract namespace, returning to ExceptionDetail
                            // after each one.
                            iter.Current.MoveToChild("Message", faultns);
                            message = iter.Current.Value;
                            iter.Current.MoveToParent();
                            iter.Current.MoveToChild("StackTrace", faultns);
                            stacktrace = iter.Current.Value;
                            iter.Current.MoveToParent();
                            iter.Current.MoveToChild("Type", faultns);
                            type = iter.Current.Value;
                            iter.Current.MoveToParent();
                            iter.Current.MoveToParent();
                        }
                    }
                }

                StringBuilder buffer = new StringBuilder();
                if (details != null && details.Length > 0)
                {
                    foreach (string detail in details)
                    {
                        buffer.AppendLine("\t" + detail);
                    }
                }

                // When no exception detail was found, type, message and stack trace stay empty and
                // the entry holds only the details and the bare headings.
                buffer.AppendLine("---- " + type + " : ");
                buffer.AppendLine("Message:" + message);
                buffer.AppendLine("StackTrace:" + stacktrace);

                // Uses the same repeat check as LogException.
                if (string.Equals(buffer.ToString(), _lastException))
                {
                    return;
                }
                _lastException = buffer.ToString();
                string msg = "".PadLeft(20, '=') + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + "".PadLeft(20, '=') + _lastException;
                Trace.WriteLine(msg);
            }
            catch (Exception e)
            {
                try { Trace.WriteLine("".PadLeft(20, '=') + "LogException: " + e.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Writes the text on the line after a timestamp header, with no repeat check, and ignores
        /// failures.
        /// </summary>
        internal static void LogText(string text)
        {
            try
            {
                text = "".PadLeft(20, '=') + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + "".PadLeft(20, '=') + "\r\n" + text;
                Trace.WriteLine(text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Conditional removes calls to this method from code compiled without the DEBUG symbol, so
        /// there the calls cost nothing.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void LogDebugText(string text)
        {
            try
            {
                text = "".PadLeft(20, '=') + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + "".PadLeft(20, '=') + "\r\n" + text;
                Trace.WriteLine(text);
            }
            catch
            {
            }
        }

    }
}
