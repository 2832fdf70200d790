/*
 * Reads one JSON envelope line from standard input after printing an input-phase marker, checks
 * its fields, and passes them to OfficeNativeWindowGuard.Run. Console input and output are first
 * switched to strict UTF-8 without a byte-order mark, so invalid bytes throw instead of being
 * replaced. Any exception is reported through ReportFailure and gives exit code 1; success gives
 * 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class CodexOfficeWindowHost
{
    internal static int Run()
    {
        try
        {
            UTF8Encoding strict = new UTF8Encoding(false, true);
            Console.SetIn(new StreamReader(Console.OpenStandardInput(), strict));
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), strict) { AutoFlush = true });
            Console.WriteLine("{\"phase\":\"input\"}");
            string envelopeText = Console.ReadLine();
            // Rejects end of input and envelopes longer than 64 KiB before they are parsed.
            if (envelopeText == null || envelopeText.Length > 64 * 1024) throw new ArgumentException();
            Dictionary<string, object> envelope = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(envelopeText);
            string executable = Text(envelope, "executable");
            string desktopData = Text(envelope, "desktopData");
            string wake = Text(envelope, "wakeFile");
            string guid = Text(envelope, "trayGuid");
            object parent, background;
            // Paths must be absolute, except that desktopData may be empty; parentPid must be a
            // positive int and background a bool.
            if (!Path.IsPathRooted(executable) || (desktopData.Length > 0 && !Path.IsPathRooted(desktopData)) || !Path.IsPathRooted(wake) || !envelope.TryGetValue("parentPid", out parent) || !(parent is int) || (int)parent <= 0 || !envelope.TryGetValue("background", out background) || !(background is bool)) throw new ArgumentException();
            // Throws on a malformed GUID, which leads to the failure path.
            new Guid(guid);
            OfficeNativeWindowGuard.Run(executable, desktopData, (int)parent, (bool)background, wake, guid);
            return 0;
        }
        catch (Exception exception)
        {
            // Errors while reporting the failure are swallowed so that the exit code is still 1.
            try { OfficeNativeWindowGuard.ReportFailure(exception); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            return 1;
        }
    }

    /// <summary>
    /// Throws unless the key is present and its value is a string.
    /// </summary>
    private static string Text(Dictionary<string, object> input, string name)
    {
        object value;
        if (input == null || !input.TryGetValue(name, out value) || !(value is string)) throw new ArgumentException();
        return (string)value;
    }
}
