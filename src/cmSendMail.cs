/*
 * Sends HTML e-mail through an SMTP server with SSL and account credentials. It also looks up rows
 * of the secParam table through the connection string stored in the WPF application's properties.
 */
using System.Data;
using System.Windows;
using System;
using System.Net;
using System.Net.Mail;

public class cmSendMail
{
    public string mailTo;
    public string mailFrom;
    public string mailSubject;
    public string mailBody;
    public string mailAuthentication;
    public string mailPassword;
    public string mailSmtpServer;
    public int Cant_Param;
    public string[] Str_Param = new string[60];
    public object[] Obj_Param = new object[60];
    public string strDB;
    public DataSet dsDB;
    public string acpConnStr;
    public cmDB_app cmd;
    public string wStatus;

    /// <summary>
    /// Sends to a single address. The parameters and the local wStatus shadow the same-named
    /// fields, which stay unchanged. SMTP failures return "ERROR. " plus the message, while invalid
    /// addresses throw before the try.
    /// </summary>
    public string Send(string mailTo, string mailFromAddress, string mailFromName, string mailSubject, 
        string mailBody, string mailAuthentication, string mailPassword, string mailSmtpServer, int mailPort)
    {
        string wStatus = "OK";
        MailMessage mail = new MailMessage();
        var from = new MailAddress(mailFromAddress, mailFromName);
        mail.From = from;

        mail.To.Add(new MailAddress(mailTo));
        mail.Subject = mailSubject;
        mail.Body = mailBody;
        mail.IsBodyHtml = true;

        var smtp = new SmtpClient();
        smtp.Host = mailSmtpServer;
        smtp.Port = mailPort;
        smtp.UseDefaultCredentials = false;
        smtp.Credentials = new NetworkCredential(mailAuthentication, mailPassword);
        smtp.EnableSsl = true;
        smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
        try
        {
            smtp.Send(mail);
        }
        catch (Exception e)
        {
            wStatus = "ERROR. " + e.Message;
        }
        return wStatus;
    }
    /// <summary>
    /// Returns the rows where both idParam and idOrden match. "acpConnStr" must already be set in
    /// Application.Current.Properties, and any failure is rethrown.
    /// </summary>
    public DataTable SelectNumericoDeParam(int idParam, int idOrden)
    {
        try
        {
            strDB = "SELECT * FROM secParam WHERE idParam = @idParam AND idOrden = @idOrden";
            cmd = new cmDB_app();
            Cant_Param = 2;
            Str_Param[0] = "@idParam"; Obj_Param[0] = idParam;
            Str_Param[1] = "@idOrden"; Obj_Param[1] = idOrden;
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
            return dsDB.Tables[0];
        }
        catch (Exception)
        {
            throw;
        }
    }
}
