/*
 * Sends email notifications from a queue, using one background task that is started on demand.
 * Send builds an SMTP message from notification settings, and turns inline base64 PNG or GIF
 * images in HTML bodies into linked resources referenced by content ID. In testing mode it writes
 * the HTML view to a stream instead of contacting a server.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

namespace Dradetor.Net;

public static class Email
   {
   /// <summary>
   /// Raised only on the testing path of Send.
   /// </summary>
   internal static event Action EmailSent;

   /// <summary>
   /// The running worker task, or null when idle. It is read and written only under the lock on
   /// sMessages.
   /// </summary>
   private static Task sMailer = null;

   public class Msg
      {
      public string Header;
      public string Body;
      public bool Html;
      public NotificationSettings Settings;
      }

   private static readonly ConcurrentQueue<Msg> sMessages = new();

   /// <summary>
   /// The array index selects the content type: 0 means image/png and 1 means image/gif.
   /// </summary>
   private static readonly string[] ImgTags =
      {
      "data:image/png;base64,", "data:image/gif;base64,"
      };

   public static void SendNotification(Msg msg)
      {
      // The message is queued before the lock is taken. Either the running worker dequeues it, or
      // the worker has already set sMailer to null under the lock and a new worker starts below.
      sMessages.Enqueue(msg);

      void SendMessages()
         {
         while(true)
            {
            Msg msg;
            lock (sMessages)
               {
               // The empty check and clearing sMailer happen together under the lock, so a new
               // worker cannot be skipped while this one is finishing.
               if (!sMessages.TryDequeue(out msg))
                  {
                  sMailer = null;
                  return;
                  }
               }
            try // JIC
               {
               var S = msg.Settings ?? PX.Settings.Notification;
               // Messages with no configured addresses are dropped. Addresses are split on spaces,
               // commas and semicolons.
               if (!S.EMailAddresses.IsBlank())
                  Send(msg.Header, msg.Body, S.EMailAddresses.Split(new[] { ' ', ',', ';' }), null, msg.Html, null);
               }
            catch
               {
               // Send errors are swallowed unless testing, so one bad message does not stop the
               // queue.
               if (BA.Testing)
                  throw;
               }
            }
         }

      lock (sMessages)
         {
         sMailer ??= Task.Run(SendMessages);
         }
      }

   public static void Send(string sub, string body, IEnumerable<string> to, IEnumerable<string> cc = null, bool html = false, NotificationSettings set = null)
      {
      string from = "";
      // Recipients are trimmed and blanks are removed before the empty check below.
      to = to?.Select(x => x.Trim()).Where(x => !x.IsBlank());

      // Each entry may hold several addresses separated by semicolons, and addresses that
      // MailAddress rejects are skipped.
      void FillAddr(MailAddressCollection list, IEnumerable<string> ids)
         {
         if (ids == null)
            return;
         foreach (var i in ids)
            {
            foreach (var ii in i.Split(';'))
               {
               var addr = ii.Trim();
               if (!addr.IsBlank())
                  try // Don't care
                     {
                     list.Add(new MailAddress(addr));
                     }
                  catch { }
               }
            }
         }

      // Copies the text up to each "<img " tag. When a listed data URI appears before that tag's
      // closing bracket, the base64 payload up to the closing quote, slash and bracket is decoded.
      // It is replaced with a cid:img_N reference plus a LinkedResource carrying the same content
      // ID. The scan then resumes four characters after that closing sequence.
      AlternateView ContentToAlternateView(string content)
         {
         var resources = new List<LinkedResource>();
         var newContent = new StringBuilder();
         var offs = 0;

         for(int i = 0; i < content.Length; i++)
            {
            var pos = content.IndexOf("<img ", i);
            if (pos < 0)
               break;
            if (offs < pos)
               {
               newContent.Append(content.Substring(offs, pos - offs));
               offs = pos;
               }
            for (var j = 0; j < ImgTags.Length; ++j)
               {
               var tag = ImgTags[j];
               var imgIx = content.IndexOf(tag, pos);
               if (imgIx < 0 || imgIx > content.IndexOf('>', pos))
                  continue;

               pos = content.IndexOf("\" />", pos + 27);
               imgIx += tag.Length;
               var imgSource = content.Substring(imgIx, pos - imgIx);

               var img = Convert.FromBase64String(imgSource);
               newContent.AppendLine($"<img src=\"cid:img_{resources.Count}\" />");
               var imgStr = new MemoryStream(img, 0, img.Length);
               resources.Add(new(imgStr, new ContentType(j == 0 ? "image/png" : "image/gif")) { ContentId = $"img_{resources.Count}" });
               i = offs = pos + 4;
               }
            }
         newContent.Append(content.Substring(offs));
         var res = AlternateView.CreateAlternateViewFromString(newContent.ToString(), null, "text/html");
         res.LinkedResources.AddRange(resources);
         return res;
         }

      if (to.IsBlank())
         return;

      if (BA.Testing)
         {
         // The HTML view is written to a stream from BA.OpenWrite named by the first recipient,
         // instead of being sent.
         using (var str = BA.OpenWrite(to.First()))
            ContentToAlternateView(body).ContentStream.CopyTo(str);
         EmailSent?.Invoke();
         return;
         }

      set ??= PX.Settings.Notification;
      var elms = new SmtpClient { Host = set.SMTPServer };
      if (set.UseSSL)
         elms.EnableSsl = true;
      // Without a positive port, the SmtpClient default port is kept.
      if (set.PortNumber > 0)
         elms.Port = set.PortNumber;
      if (set.ServerNeedsAuthentication && !set.AccountName.IsBlank())
         {
         var user = set.AccountName;
         var pass = set.Password.Decrypt();
         // With authentication, the account name becomes the sender address.
         if (string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(user))
            from = user;
         elms.Credentials = new NetworkCredential(user, pass);
         }
      else
         try { elms.UseDefaultCredentials = true; } catch (NotImplementedException) { } // Mono has no default (Windows) credentials

      if (string.IsNullOrEmpty(from))
         from = "noreply";
      if (!from.Contains('@'))
         {
         var dom = set.SMTPServer;
         var serverElems = dom.Split('.');
         if (serverElems.Length > 2)
            dom = string.Join(".", serverElems.Skip(serverElems.Length - 2));
         from = from + '@' + dom;
         }
      MailAddress addr = new(from, "Fennoza");
      MailMessage msg = new()
         {
         Sender = addr,
         From = addr,
         Subject = sub,
         Body = body,
         IsBodyHtml = html
         };
      if (html)
         {
         msg.AlternateViews.Add(ContentToAlternateView(body));
         // The HTML and its images travel in the alternate view, and the plain body falls back to
         // the subject.
         msg.Body = msg.Subject; // JIC
         }
      FillAddr(msg.To, to);
      FillAddr(msg.CC, cc);
      elms.Send(msg);
      }

   // Remove this when MS.net goes obsolete, about 2060 at this rate
   static Email()
      {
      // The static constructor runs before the first use of Email, so these TLS versions are
      // enabled process-wide before any send.
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
      }
   }
