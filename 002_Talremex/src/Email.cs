using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Mail;
using System.Text;
using Talremex.FileEmbedder;
using System.Web;
using System.Globalization;
using System.IO;
using Talremex.DataExtraction.Wrapper;
using Talremex.Database;
using FFMailMessage;

public class Email
{
    public static int createMails()
    {
        int totalCreated = 0;
        DateTime startProcess = DateTime.Now;
        DataBaseCommands dbc = UsersData.getGlobalDBCommands("udb", Crypto.CryptoString_Decrypt(Crypto.dbkey), "");
        Dictionary<string, object> criteria = new Dictionary<string, object>();


        criteria.Add("order", "enc_email,docid");
        DataTable allusers = dbc.db.SelectWhere("users", criteria);
        if (allusers != null)
        {
            string email = "";
            string lastemail = "";
            string enc_email = "";
            string signupDate = "";
            string prop = "";
            int defaultDuration = 62;
            foreach (DataRow row in allusers.Rows)
            {
                try
                {
                    email = row["enc_email"].ToString().ToLower().Trim(); //hard coded because it's always exists
                    Dictionary<string, object> updatevalues = new Dictionary<string, object>();

                    if (email == lastemail) //skip dups because of uninstalled
                        continue;


                    prop = "mailUnsubscribe";
                    if (allusers.Columns.Contains(prop) && row[prop].ToString() == "True")
                        continue;
                    prop = "status";
                    if (allusers.Columns.Contains(prop) && row[prop].ToString() == "uninstalled")
                        continue;
                    prop = "uninstalled";
                    if (allusers.Columns.Contains(prop) && row[prop].ToString() == "True")
                        continue;

                    signupDate = row["signupDate"].ToString();
                    if (signupDate.Length > 10)
                        signupDate = signupDate.Substring(0, 10);

                    if (signupDate == "") //no date signup
                        continue;

                    int daystotal = (int)((startProcess - WrapperDate.fromStringSortableDate(signupDate)).TotalDays);
                    string lng = row["language"].ToString();
                    if (lng == "") lng = "en";

                    int dur = 62; //two months as default

                    if (int.TryParse(row["trialduration"].ToString(), out dur))
                    {
                        defaultDuration = dur;
                    }

                    //after two weeks
                    prop = "mail_aftertwoweeks";
                    if (true && !allusers.Columns.Contains(prop) || row[prop].ToString() == "")
                    {
                        int day14 = Convert.ToInt32((Convert.ToDouble(defaultDuration) * 0.2));
                        int day50 = Convert.ToInt32((Convert.ToDouble(defaultDuration) * 0.6));
                        if (daystotal >= day14 && daystotal < day50)
                        {
                            sendResourceMailToUser(email, lng, "aftertwoweeksmail", "aftertwoweeksSub", true);
                            updatevalues[prop] = "queued";
                            totalCreated++;
                        }
                    }



                    lastemail = email;

                    //update signup record only if modified
                    if (updatevalues.Count > 0)
                    {
                        Dictionary<string, object> criteria2 = new Dictionary<string, object>();
                        criteria2["enc_email"] = email;

                        dbc.update("users", ref updatevalues, criteria2);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
        return totalCreated;
    }

    public static void logAndsendMailToSupport(string logname, string logdata)
    {
        bool doClearLogFile = true;
        System.IO.FileInfo fi = UsersData.getLoggerFile(logname);
        if (fi != null)
        {
            //check if it's previous day to id and send the whole log file
            DateTime _now = DateTime.UtcNow;
            DateTime _modifiedtime = fi.LastWriteTimeUtc;
            if (_now.Day != _modifiedtime.Day || _now.Month != _modifiedtime.Month || _now.Year != _modifiedtime.Year)
            {
                //it's day old send it!
                sendMailToSupport(logname + " - " + string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", _modifiedtime), System.IO.File.ReadAllText(fi.FullName));
                doClearLogFile = false; //log file will be deleted after it's sent to mail
            }
        }
        UsersData.debugLogger(logname, logdata, "", doClearLogFile);
    }

    public static bool sendMailToSupport(string subject, string htmlMsg)
    {
        return sendMailTo(subject, htmlMsg, Crypto.CryptoString("support-desk@mail.example"));
    }

    public static bool sendMailTo(string subject, string htmlMsg, string userEmail, bool queueOnly = false, FFMailMessage.MailService mailService = FFMailMessage.MailService.Host)
    {
        FFMailMessage.FFMailMessage mailMessage = null;
        try
        {

            MailMessage m = new MailMessage();

            m.To.Add(userEmail);
            m.From = new MailAddress("noreply@mailer.example", "Renvavik");
            m.Body = htmlMsg;
            m.BodyEncoding = System.Text.Encoding.UTF8;
            m.IsBodyHtml = true;
            m.Subject = subject;
            m.SubjectEncoding = System.Text.Encoding.UTF8;


            mailMessage = new FFMailMessage.FFMailMessage(m);

            if (!queueOnly)
            {
                mailMessage.send(true, true, mailService);

            }
            else
            {
                mailMessage.queue();
            }

        }
        catch (Exception ex)
        {
            UsersData.debugLogger("logs.emailExceptions", ex.Message + "  |  Stack:" + ex.StackTrace, "", true);
            return false;
        }
        return true;
    }

    public static void sendWelcomeMail(string useremail, string lng)
    {

        sendResourceMailToUser(useremail, lng, "welcomemail", "welcomeSub");
    }


    public static void sendResourceMailToUser(string useremail, string lng, string contentResourceName, string subjectResourceName, bool queue = false)
    {
        lng = lng.ToLower();
        CultureInfo cinfo = new CultureInfo(lng);
        string htmlmsg = (string)HttpContext.GetGlobalResourceObject("emails", contentResourceName, cinfo);
        string subject = (string)HttpContext.GetGlobalResourceObject("emails", subjectResourceName, cinfo);

        string unsub = (string)HttpContext.GetGlobalResourceObject("emails", "unsub", cinfo);
        string contactus = (string)HttpContext.GetGlobalResourceObject("emails", "Contactus", cinfo);

        lng = cinfo.TwoLetterISOLanguageName;
        if (lng == "he") lng = "he-il"; //google doesn't support 'he'


        string emailTemplate = lib_emails_emailtemplate_html.contentString;

        if (cinfo.TextInfo.IsRightToLeft)
        {
            emailTemplate = emailTemplate.Replace("ltr", "rtl");
        }
        emailTemplate = emailTemplate.Replace("encuserid", Crypto.EncryptStringAES(useremail, "ENCRYPTION_KEY_PLACEHOLDER")).Replace("[unsub]", unsub).Replace("[Contactus]", contactus).Replace("[lng]", lng);
        string finalhtml = emailTemplate.Replace("<content/>", htmlmsg);
        sendMailTo(subject, finalhtml, useremail, queue, FFMailMessage.MailService.SendGrid);
    }
    public static bool sendMailToEarlyBirthUsers(string subject, string htmlMsg)
    {
        FFMailMessage.FFMailMessage mailMessage = new FFMailMessage.FFMailMessage();
        DataBaseCommands dbc = UsersData.getGlobalDBCommands("mails", Crypto.CryptoString_Decrypt(Crypto.dbkey), "");
        Dictionary<string, object> criteria = new Dictionary<string, object>();
        DataTable dt = dbc.db.SelectAll("earlybirth", ref criteria);
        if (dt == null || dt.Rows.Count == 0) //no early birth users
        {
            return false;
        }

        StringBuilder emails = new StringBuilder(dt.Rows.Count * 40); //around 40 chars per email
        foreach (DataRow dr in dt.Rows)
        {
            if (emails.Length > 0) emails.Append(",");
            emails.Append(dr["email"].ToString());
        }
        mailMessage.bccAddress = emails.ToString();
        mailMessage.subject = subject;
        mailMessage.body = htmlMsg;
        return mailMessage.send(false, true);
    }
}
