/*
 * Builds handled-error reports and sends them to App Center Crashes. Create wraps an exception in
 * an ErrorModel, the With methods add parameters and text attachments and return the same model so
 * calls can be chained, and Track sends the result. Byte attachments are stored as Base64 text,
 * and Track later sends every attachment as ASCII bytes.
 */
using dorvefen.crossplatform.core.AppCenter;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace dorvefen.crossplatform.core.extensions.Tracking
{
  public static class Error
  {
    const int LimitOfNumberOfParameter = 20;

    public static ErrorModel Create(Exception e)
    {
      return new ErrorModel(e);
    }

    public static ErrorModel WithParameter(this ErrorModel error, string parameterName, object parameterValue) 
    {
      // A parameter is added only if its name is not blank, is not already present and fewer than
      // 20 are stored; otherwise it is dropped without notice, so the first value for a name wins.
      if (!String.IsNullOrWhiteSpace(parameterName) && !error.Parameters.ContainsKey(parameterName) && error.Parameters.Count < LimitOfNumberOfParameter)
      {
        // Null values stay null; anything else is kept as its ToString text.
        var paramValue = parameterValue is null ? null : parameterValue.ToString();

        error.Parameters.Add(parameterName, paramValue);
      }

      return error;
    }

    public static ErrorModel WithParameters(this ErrorModel error, IEnumerable<KeyValuePair<string,string>> parameters)
    {
      if (parameters != null && parameters.Any())
      {
        foreach (var parameter in parameters)
        {
          error.WithParameter(parameter.Key, parameter.Value);
        }
      }

      return error;
    }

    public static ErrorModel WithAttachment(this ErrorModel error, string attachmentName, string attachmentContent)
    {
      // Attachments have no count limit; a blank or repeated name is ignored, so the first one
      // with a given name wins.
      if (!String.IsNullOrWhiteSpace(attachmentName) && !error.Attachments.ContainsKey(attachmentName))
      {
        error.Attachments.Add(attachmentName, attachmentContent);
      }
      return error;
    }

    public static ErrorModel WithAttachment(this ErrorModel error, string attachmentName, byte[] attachmentContent)
    {
      string base64AttachmentContent;

      try
      {
        // The bytes are stored as Base64 text; if encoding throws, a fixed message is stored in
        // place of the content.
        base64AttachmentContent = Convert.ToBase64String(attachmentContent);
      }
      catch
      {
        base64AttachmentContent = "Error during the decoding.";
      }

      return error.WithAttachment(attachmentName, base64AttachmentContent);

    }

    /// <summary>
    /// Each text attachment is sent as ASCII bytes with a text content type, so non-ASCII
    /// characters become '?'. An attachment that cannot be converted, such as one with a null
    /// value, is left out rather than stopping the report.
    /// </summary>
    public static void Track(this ErrorModel error)
    {
      var attachmentLogs = new List<ErrorAttachmentLog>(); 

      foreach(var attachment in error.Attachments)
      {
        try
        {
          byte[] attachmentContentInByte =  System.Text.Encoding.ASCII.GetBytes(attachment.Value);
          var attachmentLog = ErrorAttachmentLog.AttachmentWithBinary(attachmentContentInByte, attachment.Key, "application/text");
          attachmentLogs.Add(attachmentLog);
        }
        catch
        {

          // ignored because it's not an important info
        }
      }

      Crashes.TrackError(error.Exception, error.Parameters, attachmentLogs.ToArray());
    }
  }
}
