/*
 * Holds one outgoing mail in plain string fields so it can be sent over SMTP or serialized into
 * the unsent_emails store and sent later. send rebuilds a MailMessage from the fields and, on
 * failure, can write itself to the store through queue. send_queued_mail reads every stored file
 * back, retries it without queueing it again, and deletes the files whose mail went out. All
 * instances share one SMTP credential, while each instance owns its own SmtpClient, which Dispose
 * releases.
 */
using System;
using System.IO;

using System.Net;
using System.Net.Mail;
using System.Text;
using Talremex.Database;

public sealed class FFMailMessage : IDisposable
{
    public string fromAddress = @"";
    public string fromDisplayName = @"";
    public string toAddress = @"";
    public string bccAddress = @"";
    public string body = @"";
    public string subject = @"";
    /// <summary>
    /// Computed once, when the type is first used, and reused by every send; null means sending
    /// without authentication.
    /// </summary>
    private static NetworkCredential cred = getCredential();
    /// <summary>
    /// Host and port come from appSettings, with fallbacks; a SmtpPort value that is not an integer
    /// makes int.Parse throw while any instance is being constructed.
    /// </summary>
    SmtpClient serv = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"] ?? "smtp.1and1.com", int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"] ?? "587"));
    public string clientAgrees = "";
   public FFMailMessage()
	{
    }

    public FFMailMessage(MailMessage mailmessage)
    {
        this.fromAddress = mailmessage.From.Address;
        this.fromDisplayName = mailmessage.From.DisplayName;

        // Addresses are joined with commas, the format that send splits again; recipient display
        // names are dropped.
        foreach(var to in mailmessage.To)
        {
            if(toAddress.Length != 0)
            {
                toAddress += ",";
            }
            toAddress += to.Address;
        }

        foreach (var to in mailmessage.Bcc)
        {
            if (bccAddress.Length != 0)
            {
                bccAddress += ",";
            }
            bccAddress += to.Address;
        }

        this.body = mailmessage.Body;
        this.subject = mailmessage.Subject;
    }

    // Text that is not in the encrypted form (a placeholder) gives no credentials: the mail then goes
    // to the server unauthenticated, which a server that asks for none (the SMTP stand-in) accepts.
    private static NetworkCredential getCredential()
    {
        try
        {
            return new NetworkCredential(Crypto.CryptoString_Decrypt("ENCRYPTED_SMTP_USER_PLACEHOLDER"), Crypto.CryptoString_Decrypt("ENCRYPTED_SMTP_PASSWORD_PLACEHOLDER"));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        serv.Dispose();
    }

    public void queue()
    {
        // The public fields are what the serializer writes and what send_queued_mail later
        // deserializes into a new instance.
        CBJSONSerializer cb = new CBJSONSerializer();
        string ser = cb.Serialize(this);
        UsersData.saveAutoNumberedData("unsent_emails", ser, "");
    }

    public bool send(bool throwex = false, bool queue_on_failed=true)
    {
        MailMessage mail = new MailMessage();
        try
        {
            // To is split on commas and spaces, Bcc on commas only.
            string[] to = toAddress.Split(new Char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string t in to)
                mail.To.Add(t);
            to = bccAddress.Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string t in to)
                mail.Bcc.Add(t);

            if (fromAddress == null || fromAddress == "")
            {
                mail.From = new MailAddress(Crypto.CryptoString_Decrypt("ENCRYPTED_SENDER_ADDRESS_PLACEHOLDER"), "Renvavik");
            }
            else
            {
                mail.From = new MailAddress(fromAddress, fromDisplayName);
            }
            mail.Body = body;
            mail.BodyEncoding = Encoding.UTF8;
            mail.IsBodyHtml = true;
            mail.Subject = subject;
            mail.SubjectEncoding = System.Text.Encoding.UTF8;
            serv.Credentials = cred;
           // 100000 milliseconds, that is 100 seconds, before the send is abandoned.
           serv.Timeout = 100000;
            serv.Send(mail);
        }
        catch (Exception ex)
        {
            // The message is queued before the throw or the false return, so callers get both the
            // failure and a stored copy unless they pass queue_on_failed as false.
            if (queue_on_failed)
            {
                queue();
            }
            if (throwex)
            {
                throw ex;
            }
            else
            {
                return false;
            }
        }
        return true;
    }

    public static string send_queued_mail()
    {
        CBJSONSerializer cb = new CBJSONSerializer();
        int sent = 0, queued = 0;
        string ser = "", str=null;
        System.Collections.Generic.List<FileInfo> files = UsersData.getAutoNumberedFiles("unsent_emails", "");
        if (files != null)
        {
            // queued counts every file found, including files whose content was empty and so were
            // not sent.
            queued = files.Count;
            foreach (var file in files)
            {
                UsersData.loadData("unsent_emails\\" + file.Name, out ser, "", "");
                if (ser != "" && ser != null)
                {
                    FFMailMessage ffm = cb.Deserialize<FFMailMessage>(ser);
                    // With false, false a failed retry neither throws nor writes a second copy;
                    // the file stays and is tried again on the next run.
                    bool res = ffm.send(false, false);
                    if (res)
                    {
                        sent++;
                        file.Delete();
                    }
                }
            }
        }
        return "Queued mail sent: " + sent.ToString() + "out of " + queued.ToString() + ".";
    }
}
