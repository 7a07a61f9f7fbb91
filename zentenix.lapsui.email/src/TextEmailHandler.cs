/*
 * Records a message as two local files instead of sending it: a header file with From, To and
 * Subject, and a body file with the content. The single-recipient Send wraps its address in an
 * array and calls the array overload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using zentenix.log;

#pragma warning disable IDE1006 // Naming Style

namespace zentenix.lapsui.email
{
  public class TextEmailHandler : IEmailHandler
  {
    public string OutputPath { get; set; }

    public TextEmailHandler(string outputPath)
    {
      OutputPath = outputPath;
    }

    public void Dump()
    {
      Log.Write("  Output Path: {0}", LogCat.Info, OutputPath);
    }

    public bool Send(EmailAddress from, EmailAddress to, string subject, string messageContent, bool htmlContent = true, string[] ccAddressList = null)
    {
      return Send(from, new EmailAddress[] { to }, subject, messageContent, htmlContent, ccAddressList);
    }

    public bool Send(EmailAddress from, EmailAddress[] to, string subject, string messageContent, bool htmlContent = true, string[] ccAddressList = null)
    {
      if (string.IsNullOrWhiteSpace(OutputPath))
        throw new NullReferenceException("OutputPath");

      if (!Directory.Exists(OutputPath))
        Directory.CreateDirectory(OutputPath);

      string guid = Guid.NewGuid().ToString("N");
      // Names combine the UTC time, to tenths of a second with that digit dropped when zero, and
      // the last six hex digits of a new GUID, so messages written in the same tenth usually still
      // get distinct names.
      string name = DateTime.UtcNow.ToString("yyMMdd-HHmmssF-") + guid.Substring(guid.Length - 6);

      string headerPath = Path.Combine(OutputPath, name + "-head.txt");
      string messagePath = (htmlContent == true)
        ? Path.Combine(OutputPath, name + "-mssg.html")
        : Path.Combine(OutputPath, name + "-mssg.txt");

      List<string> tos = new List<string>();
      foreach (EmailAddress ea in to)
        tos.Add(string.Format("{0} <{1}>", ea.Name, ea.Email));

      // Header lines end with a semicolon before each newline, and several recipients are joined
      // by semicolons on one To line.
      string header = string.Format(@"From: {0} <{1}>;{2}To: {3};{4}Subject: {5}", from.Name, from.Email, Environment.NewLine, string.Join(@";", tos), Environment.NewLine, subject);

      File.WriteAllText(headerPath, header, Encoding.ASCII);
      File.WriteAllText(messagePath, messageContent, Encoding.ASCII);

      return true;
    }
  }
}
