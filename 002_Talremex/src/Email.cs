/*
 * Builds an HTML, UTF-8 encoded mail message for a single recipient from a fixed sender address,
 * wraps it in FFMailMessage, and then either sends it at once or queues it, depending on
 * queueOnly. Any exception along the way is written to the email exception log and reported to the
 * caller only as a false return value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Globalization;
using System.IO;
using Talremex.DataExtraction.Wrapper;
using Talremex.Database;

public partial class Email
{
    public static bool sendMailTo(string subject, string htmlMsg, string userEmail, bool queueOnly = false)
    {
        FFMailMessage mailMessage = null;
        try
        {

            MailMessage m = new MailMessage();

            // MailAddressCollection.Add throws on a null, empty or malformed address, so bad input
            // ends in the catch block below rather than reaching the send step.
            m.To.Add(userEmail);
            m.From = new MailAddress("noreply@mailer.example", "Renvavik");
            m.Body = htmlMsg;
            m.BodyEncoding = System.Text.Encoding.UTF8;
            m.IsBodyHtml = true;
            m.Subject = subject;
            m.SubjectEncoding = System.Text.Encoding.UTF8;


            mailMessage = new FFMailMessage(m);

            if (!queueOnly)
            {
                mailMessage.send(true, true);

            }
            else
            {
                mailMessage.queue();
            }

        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so callers only learn of a failure through the false
            // result.
            UsersData.debugLogger("logs.emailExceptions", ex.Message + "  |  Stack:" + ex.StackTrace, "", true);
            return false;
        }
        return true;
    }
}
