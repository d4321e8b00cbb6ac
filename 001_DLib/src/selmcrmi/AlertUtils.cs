/*
 * Sends one alert mail from the configured sender to the configured recipient. It goes through an
 * SMTP host when one is set, and otherwise is written as a file into a pickup folder. Any failure,
 * from building the message to delivering it, is logged and not rethrown, so the caller gets no
 * sign of it.
 */
using System;
using System.Net.Mail;

namespace selmcrmi
{
    /// <summary>
    /// Alert mails to the administrator (settings AlertMailTo, AlertMailFrom, SmtpServer). Without
    /// a mail server the mail is written to the pickup folder MailPickupFolder (default
    /// DataFolder\mail).
    /// </summary>
    public class AlertUtils
    {
        public void SendMail(string subject, string body, bool isHtml)
        {
            try
            {
                MailMessage mail = new MailMessage(Config.Get("AlertMailFrom", "dlib@localhost"),
                    Config.Get("AlertMailTo", "administrator@localhost"), subject, body);
                mail.IsBodyHtml = isHtml;
                SmtpClient client = new SmtpClient();
                string server = Config.Get("SmtpServer", "");
                // An empty SmtpServer setting selects the pickup folder, which is created first so
                // the file can be written.
                if (server.Length > 0)
                {
                    client.Host = server;
                }
                else
                {
                    string folder = Config.Get("MailPickupFolder", System.IO.Path.Combine(Config.DataFolder, "mail"));
                    System.IO.Directory.CreateDirectory(folder);
                    client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    client.PickupDirectoryLocation = folder;
                }
                client.Send(mail);
            }
            catch (Exception e)
            {
                LANDETROLog.LogException(e);
            }
        }
    }
}
