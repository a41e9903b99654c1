/*
 * Builds and sends the application's HTML mails and runs a follow-up mail pass over the user
 * table. createMails reads all user rows and drops unsubscribed, uninstalled and repeated
 * addresses. For users whose signup age falls inside a window derived from their trial length, it
 * queues a resource-based mail and marks the row so it is not picked again. sendResourceMailToUser
 * fills the embedded HTML template with localized resource strings and passes it to
 * sendMailToUser, which wraps it in an FFMailMessage and either sends it at once or queues it.
 * Support mail and the daily log digest take the same path.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Net.Mail;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Web.Hosting;
using System.Diagnostics;
using Talremex.DataExtraction.Wrapper;
using System.Net.Security;
using Talremex.Database;

public partial class Email
{
    public Email()
    {
    }

    /// <summary>
    /// Returns how many mails were queued in this pass. A row that throws anywhere is skipped
    /// silently by the catch at the end of the loop, so one bad row does not stop the pass.
    /// </summary>
    public static int createMails()
    {
        int mailsCounter = 0;
        DateTime curr = DateTime.Now;
        DataBaseCommands dbc = UsersData.getGlobalDBCommands("udb", Crypto.CryptoString_Decrypt("ENCRYPTED_DB_PASSWORD_PLACEHOLDER"), "");
        Dictionary<string, object> cond = new Dictionary<string, object>();
        // Sorting by address and then docid puts all rows of one address next to each other, which
        // the lastmail comparison below relies on to handle only the first of them.
        cond.Add("order", "enc_email,docid");
        DataTable dt = dbc.db.SelectWhere("users", cond);
        if(dt != null)
        {
            string mail = "", lastmail = "", lng, signup;
            string flag;
            int trialduration = 62;
            foreach(DataRow row in dt.Rows)
            {
                try
                {
                    mail = row["enc_email"].ToString().ToLower().Trim();
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    // lastmail is set only after a row passes the filters and has a signup date,
                    // so an unsubscribed or uninstalled row does not block a later row with the
                    // same address.
                    if (mail == lastmail)
                    {
                        continue;
                    }

                    flag = "mailUnsubscribe";
                    if (dt.Columns.Contains(flag) && row[flag].ToString() == "True")
                    {
                        continue;
                    }

                    flag = "status";
                    if (dt.Columns.Contains(flag) && row[flag].ToString() == "uninstalled")
                    {
                        continue;
                    }

                    flag = "uninstalled";
                    if (dt.Columns.Contains(flag) && row[flag].ToString() == "True")
                    {
                        continue;
                    }

                    signup = row["signupDate"].ToString();
                    // Keeps only the first ten characters, so a value that carries a time after
                    // the date is cut to its date before WrapperDate parses it.
                    if (signup.Length>10)
                    {
                        signup = signup.Substring(0, 10);
                    }
                    if (signup == "")
                    {
                        continue;
                    }
                    DateTime d = WrapperDate.fromStringSortableDate(signup);
                    // Whole days since signup, truncated toward zero by the int cast.
                    int diffDays = (int)((curr - d).TotalDays);

                    lng = row["language"].ToString();
                    if (lng == "")
                    {
                        lng = "en";
                    }

                    int trial_duration = 62;
                    if(Int32.TryParse(row["trialduration"].ToString(), out trial_duration))
                    {
                        trialduration = trial_duration;
                    }

                    flag = "mail_aftertwoweeks";
                    // A missing column or an empty value means this mail has not been handled for
                    // the row; any other value, such as the queued marker set below, skips it.
                    if (!dt.Columns.Contains(flag) || row[flag].ToString() == "")
                    {
                        // With the default 62 days, after = Convert.ToInt32(12.4) = 12 and before
                        // = Convert.ToInt32(37.2) = 37, so the mail goes to users whose signup is
                        // 12 to 36 days old.
                        int after = Convert.ToInt32(Convert.ToDouble(trialduration) * 0.2);
                        int before = Convert.ToInt32(Convert.ToDouble(trialduration) * 0.6);
                        if (diffDays >= after && diffDays < before)
                        {
                            // Passing true stores the mail in the unsent queue instead of sending
                            // it, so it goes out only when send_queued_mail runs.
                            sendResourceMailToUser(mail, lng, "aftertwoweeksmail", "aftertwoweeksSub", true);
                            dict[flag] = "queued";
                            mailsCounter++;
                        }
                    }
                    lastmail = mail;

                    if (dict.Count > 0)
                    {
                        Dictionary<string, object> cond4 = new Dictionary<string, object>();
                        cond4["enc_email"] = mail;
                        // The update is keyed on the address rather than on docid.
                        dbc.update("users", ref dict, cond4);
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }
        return mailsCounter;
    }

    /// <summary>
    /// Mails the previous log to support once per day. When the log file was last written on a
    /// different UTC date than now, its whole content is sent, with that date in the subject,
    /// before the new entry is logged.
    /// </summary>
    public static void logAndsendMailToSupport(string logname, string logdata)
    {
        bool sendnew = true;

        FileInfo fi = UsersData.getLoggerFile(logname, "");
        if(fi != null)
        {
            DateTime curr = DateTime.UtcNow;
            DateTime last = fi.LastWriteTimeUtc;
            if (curr.Day != last.Day || curr.Month != last.Month || curr.Year != last.Year)
            {
                sendMailToSupport(logname + " - " + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", last), File.ReadAllText(fi.FullName));
                sendnew = false;
            }
        }

        // sendnew is false only when the old log content has just been mailed.
        UsersData.debugLogger(logname, logdata, "", sendnew);
    }

    public static bool sendMailToSupport(string subject, string htmlMsg)
    {
        return sendMailToUser(subject, htmlMsg, Crypto.CryptoString("support-team@mail.example"));
    }

    /// <summary>
    /// Returns false, after logging the exception, when building or sending the message throws;
    /// with queueOnly the message is only serialized to the unsent store. Because send(true) queues
    /// before it rethrows, a failed direct send returns false and still stays queued for a later
    /// retry.
    /// </summary>
    public static bool sendMailToUser(string subject, string htmlMsg, string userEmail, bool queueOnly = false)
    {
        FFMailMessage ffmail = null;
        try
        {
            MailMessage email = new MailMessage();
            // An address that MailMessage rejects throws here and ends in the catch, which returns
            // false.
            email.To.Add(userEmail);

            email.From = new MailAddress("support@mailer.example", "Renvavik");
            email.Body = htmlMsg;
            email.BodyEncoding = System.Text.Encoding.UTF8;
            email.IsBodyHtml = true;
            email.Subject = subject;
            email.SubjectEncoding = System.Text.Encoding.UTF8;

            // FFMailMessage copies only the addresses, the sender display name, the subject and
            // the body; its send sets the encodings and the HTML flag again.
            ffmail = new FFMailMessage(email);
            if (!queueOnly)
            {
                ffmail.send(true);
            }
            else
            {
                ffmail.queue();
            }
        }
        catch (Exception e)
        {
            UsersData.debugLogger("logs.emailExceptions", e.Message + "  |  Stack:" + e.StackTrace, "", true);
            return false;
        }
        return true;
    }
    
    public static void sendWelcomeMail(string useremail, string lng)
    {
        sendResourceMailToUser(useremail, lng, "welcomemail", "welcomeSub");
    }

    /// <summary>
    /// Looks up the content, subject, unsubscribe and contact texts in the emails global resources
    /// for the given language. A culture name the CultureInfo constructor does not know makes it
    /// throw out of this method.
    /// </summary>
    public static void sendResourceMailToUser(string useremail, string lng, string contentResourceName, string subjectResourceName, bool queue=false)
    {
        lng = lng.ToLower();
        System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(lng);
        string cont = (string)HttpContext.GetGlobalResourceObject("emails", contentResourceName, ci);
        string sub = (string)HttpContext.GetGlobalResourceObject("emails", subjectResourceName, ci);
        string unsub = (string)HttpContext.GetGlobalResourceObject("emails", "unsub", ci);
        string contactus = (string)HttpContext.GetGlobalResourceObject("emails", "Contactus", ci);
        
        // The culture's two-letter code goes into the template's [lng] marker, with he widened to
        // he-il.
        lng = ci.TwoLetterISOLanguageName;
        if (lng == "he") { lng = "he-il"; }

        string html = Talremex.FileEmbedder.lib_emails_emailtemplate_html.contentString;
        if (ci.TextInfo.IsRightToLeft)
        {
            // Replaces every occurrence of ltr in the template text, not only direction
            // attributes.
            html = html.Replace("ltr", "rtl");
        }
        html = html.Replace("encuserid", Crypto.EncryptStringAES(useremail, "AES_KEY_PLACEHOLDER")).Replace("[unsub]", unsub).Replace("[Contactus]", contactus).Replace("[lng]",lng);
        // The content is inserted last, so markers such as [unsub] inside the resource text stay
        // as they are and any ltr in it is not flipped.
        html = html.Replace("<content/>", cont);

        // The send result is dropped; a failure shows only in the exception log that
        // sendMailToUser writes.
        sendMailToUser(sub, html, useremail, queue);
    }

    /// <summary>
    /// Sends one mail with every address from the earlybirth table in Bcc and nothing in To.
    /// Returns false when the table is empty or unreadable, otherwise the result of send, which on
    /// failure also queues the mail.
    /// </summary>
    public static bool sendMailToEarlyBirthUsers(string subject, string htmlMsg)
    {
        FFMailMessage mail = new FFMailMessage();

        DataBaseCommands dbc = UsersData.getGlobalDBCommands("mails", Crypto.CryptoString_Decrypt("ENCRYPTED_DB_PASSWORD_PLACEHOLDER"), "");
        Dictionary<string, object> cond = new Dictionary<string, object>();
        DataTable dt = dbc.db.SelectAll("earlybirth", ref cond);
        if(dt == null || dt.Rows.Count == 0)
        {
            return false;
        }

        // The capacity allows about 40 characters per address; the StringBuilder grows if more are
        // needed.
        StringBuilder sb = new StringBuilder(dt.Rows.Count * 40);
        foreach(DataRow row in dt.Rows)
        {
            if(sb.Length > 0)
            {
                sb.Append(@",");
            }
            sb.Append(row["email"].ToString());
        }
        // FFMailMessage.send splits this list on commas only; fromAddress stays empty, so send
        // uses its default sender.
        mail.bccAddress = sb.ToString();
        mail.subject = subject;
        mail.body = htmlMsg;
        return mail.send();
    }
}
