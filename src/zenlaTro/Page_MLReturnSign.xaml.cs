/*
 * Lets a logged-in user pick a ZIP from the local backup folder and send it again to the web site
 * for reprocessing. The constructor copies session values from Application.Current.Properties into
 * fields, and InitializeVariable then sets the folder names and hides the result controls. The
 * Accept click runs Process on the UI thread. Process reads the PDF process type from the
 * parameter table, copies the chosen ZIP to Digit.zip and deletes the old upload log. It then runs
 * a batch script to upload the ZIP by FTP, waits for it to exit, checks the log for failure words
 * and, only on success, opens the site page that processes the ZIP. Cancel goes back to the
 * principal page, and gfOut closes the whole application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Linq;

namespace zenlaTro
{
    public partial class Page_MLReturnSign : Page
    {
        /// <summary>
        /// Buffers and count handed to dba_DataSet_Param; Process sets Cant_Param to 0 before its
        /// single query.
        /// </summary>
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public int Cant_Param;
        public string strDB;
        public DataSet dsDB;
        public cmDB_app cmd;
        public string connStr_root;

        public string pSiteFTPaddress, pSiteFTPpath, pSiteFTPuser, pSiteFTPpassword;
        public string acpServer;
        public string acpSiteURL, acpConnStr, acpVersion, acpIssuerName, acpUserId;
        public string acpSiteFTPuser, acpSiteFTPpassword, acpSiteFTPaddress, acpSiteFTPpath;
        public string acpCompanyCode, acpOfficeCode, acpMDATA;
        public OpenFileDialog openPicker;
        public string ProcessPdfType;
        public bool CargaDDL;
        public Process process;
        public X509Certificate2 certSelected;
        public bool GeneralError;
        public string signIssuer;
        public int Cant_Firmados, porc;
        public string UserLog;
        public bool ConfigExist;
        public object[] set_Document, set_8_Document;
        public string ResourceShare, ToSignFolder, BackupFolder, SignedFolder;
        public string acpSignReason, acpSignLocation, acpLocalShareFolder;
        public BackgroundWorker worker = new BackgroundWorker();
        public string ErrorFromWorker, ErrorFromCollect, DoctorName, Matricula;
        public bool Warning, FullWarning, okFTP;

        public Page_MLReturnSign()
        {
            InitializeComponent();

            //Obtiene datos del login
            lbLoginName.Content = (String)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (String)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (String)Application.Current.Properties["acpDataBase"];
            acpSiteURL = (String)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (String)Application.Current.Properties["acpConnStr"];
            acpVersion = "zenlaTro 2019.08.01";

            //Actualiza el logo del cliente desde el sitio
            BitmapImage newImageClient = new BitmapImage();
            newImageClient.BeginInit();
            // The logo URI is built by plain concatenation, so acpSiteURL must end with a slash
            // for the file to resolve inside the site.
            newImageClient.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            newImageClient.EndInit();
            ImageClient.Source = newImageClient;
            lbVersion.Content = acpVersion;

            //Carga las variables del login
            acpUserId = (String)Application.Current.Properties["acpUserId"];
            acpSiteFTPuser = (String)Application.Current.Properties["acpSiteFTPuser"];
            acpSiteFTPpassword = (String)Application.Current.Properties["acpSiteFTPpassword"];
            acpSiteFTPaddress = (String)Application.Current.Properties["acpSiteFTPaddress"];
            acpSiteFTPpath = (String)Application.Current.Properties["acpSiteFTPpath"];
            acpCompanyCode = (String)Application.Current.Properties["acpCompanyCode"];
            acpOfficeCode = (String)Application.Current.Properties["acpOfficeCode"];
            acpSignReason = (String)Application.Current.Properties["acpSignReason"];
            acpSignLocation = (String)Application.Current.Properties["acpSignLocation"];
            acpLocalShareFolder = (String)Application.Current.Properties["acpLocalShareFolder"];
            acpServer = (String)Application.Current.Properties["acpServer"];
            CargaDDL = false;
            InitializeVariable();
        }

        private void InitializeVariable()
        {
            //Oculta los controles
            buFinal.Visibility = Visibility.Hidden;
            lbMsg.Visibility = Visibility.Hidden;
            lbProcessMessage.Visibility = Visibility.Hidden;

            //Inicializa variables
            ToSignFolder = "Examenes_Firmar\\";
            BackupFolder = "Examenes_Backup\\";
            SignedFolder = "Examenes_Firmados\\";
            UserLog = lbLoginName.Content.ToString();
        }

        private void filePickerButtonPDF_Click(object sender, RoutedEventArgs e)
        {
            lbMsg.Content = "";
            openPicker = new OpenFileDialog();
            // The picker starts in the backup folder and lists only ZIP files.
            openPicker.InitialDirectory = acpLocalShareFolder + BackupFolder;
            openPicker.Filter = "ZIP Files|*.zip;*.ZIP";
            bool? result = openPicker.ShowDialog();

            // ShowDialog returns a nullable bool; cancelling or closing gives false and leaves the
            // previous path in the text box.
            if (result == true)
            {
                filePathTextBox.Text = openPicker.FileName;

            }
        }

        private void buAccept_Click(object sender, EventArgs e)
        {
            // Only an empty box is rejected; the path is not checked for existence before Process
            // copies it.
            if (filePathTextBox.Text == "")
            {
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "No ha seleccionado ningún archivo para reprocesar.";
                return;
            }
            // Process blocks until the upload script exits and the browser launch is attempted.
            // The buttons swap and "Proceso finalizado." shows whether or not the FTP step
            // succeeded.
            Process();
            buAccept.Visibility = Visibility.Hidden;
            buCancel.Visibility = Visibility.Hidden;
            buFinal.Visibility = Visibility.Visible;
            lbProcessMessage.Content = "Proceso finalizado.";
            lbProcessMessage.Visibility = Visibility.Visible;
        }

        private void Process()
        {
            //Recupero parámetro con el tipo de proceso PDF
            ProcessPdfType = "";
            // Reads the Texto column of the row with idParam 1000 and idOrden 1. If there is no
            // row or the query throws, ProcessPdfType stays "" and is sent as an empty query
            // value.
            strDB = "SELECT Texto FROM secParam WHERE idParam = 1000 AND idOrden = 1";
            cmd = new cmDB_app();
            Cant_Param = 0;

            try
            {
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                DataTable dtPdfType = dsDB.Tables[0];
                if (dtPdfType.Rows.Count > 0)
                {
                    ProcessPdfType = dtPdfType.Rows[0]["Texto"].ToString();
                }
            }
            catch (Exception)
            {
            }


            FileInfo fOpen = new FileInfo(filePathTextBox.Text);
            string localIncomingZIP = acpLocalShareFolder + BackupFolder + "Digit.zip";
            // The chosen file is copied to the fixed name Digit.zip, overwriting any earlier copy,
            // unless it is that Digit.zip itself. That copy is the only file sent, whatever name
            // the user picked.
            if (!string.Equals(fOpen.FullName, Path.GetFullPath(localIncomingZIP), StringComparison.OrdinalIgnoreCase))
            {
                fOpen.CopyTo(localIncomingZIP, true);
            }

            //Elimina el log
            try
            {
                // The log is removed first so that the check after the upload reads only this
                // run's output. If deleting fails, a message appears and the upload still goes
                // ahead.
                FileInfo fLogOut = new FileInfo(@"c:\MQ_CynoVo\rs_log.log");
                if (fLogOut.Exists)
                    fLogOut.Delete();
            }
            catch (Exception Err)
            {
                System.Windows.MessageBox.Show("ERROR Log 1. " + Err.Message);
            }

            //Sube el archivo al servidor FTP
            try
            {
                // For "localConn" the FTP credential fields themselves are overwritten, so they
                // stay anonymous for later runs on this page.
                if (acpServer == "localConn")
                {
                    acpSiteFTPuser = "anonymous";
                    acpSiteFTPpassword = "anonymous@domain.com";
                }

                string localPath = acpLocalShareFolder + BackupFolder + "Digit.zip";
                string remotePath = "Files_Site//ZIP//";
                string remoteFTP = acpSiteFTPaddress + acpSiteFTPpath + remotePath;
                process = System.Diagnostics.Process.Start("cmd.exe", "/c " + "c:\\MQ_CynoVo\\RS_upLoad.BAT" + @" ftp://" + acpSiteFTPuser + ":" + acpSiteFTPpassword + "@" + remoteFTP + " " + localPath);
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Hay problemas con el comando winSCP");
            }
            //Espera a que termine
            do { } while (!process.HasExited);

            //Verifica que la transacción FTP se ha completado
            try
            {
                // The script is expected to write its log to this fixed path. If the file is
                // missing, the reader throws and the catch below sets okFTP to false.
                StreamReader sReadeFTP = new StreamReader(@"c:\MQ_CynoVo\rs_log.log");
                string cadFTP = sReadeFTP.ReadToEnd();
                sReadeFTP.Close();

                // The upload counts as failed if the log contains any of these four case-sensitive
                // substrings. The non-short-circuit | still gives the same result as ||.
                if (cadFTP.Contains("lost") | cadFTP.Contains("failed") | cadFTP.Contains("cannot") | cadFTP.Contains("No file matching"))
                {
                    System.Windows.MessageBox.Show("ERROR. Problemas con el proceso FTP. Por favor, intente nuevamente", "MEDICINA LABORAL. CATALOGANDO PROFORMAS");
                    okFTP = false;
                }
                else
                {
                    System.Windows.MessageBox.Show("El proceso FTP para subir los archivos a Web, finalizó correctamente.", "MEDICINA LABORAL. CATALOGANDO PROFORMAS");
                    okFTP = true;
                }
            }
            catch (Exception Err)
            {
                System.Windows.MessageBox.Show("ERROR Log 2. " + Err.Message);
                okFTP = false;
            }


            //Llama a CynovoF22ML.aspx con el archivo ZIP subido
            if (okFTP)
            {
                //Abre la página que procesa el archivo ZIP
                try
                {
                    // Only the login name and title are escaped with Uri.EscapeDataString;
                    // qProtect, qPermission and ProcessPdfType are appended as they are.
                    string qTitle = "MEDICINA LABORAL. REPROCESO";
                    string qProtect = "L";
                    string qPermission = "PU";
                    // The full URL is passed to Process.Start for the system to open; any
                    // exception is reported in a message box rather than stopping the page.
                    System.Diagnostics.Process.Start(acpSiteURL + "Gestion/CynovoF22ML.aspx?qsu=" + Uri.EscapeDataString(lbLoginName.Content.ToString())
                        + "&qTitle=" + Uri.EscapeDataString(qTitle) + "&qProtect=" + qProtect + "&qPermission=" + qPermission + "&qProcessPdfType=" + ProcessPdfType);
                }
                catch (Exception Err)
                {
                    System.Windows.MessageBox.Show("ERROR F22ML. " + Err.Message);
                }

            }
        }

        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            // Relative URI resolved against the application, leading back to the main page without
            // reprocessing.
            Uri principalPage = new Uri("Page_Principal.xaml", UriKind.Relative);
            NavigationService.Navigate(principalPage);
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            // Shutdown ends the whole application, not just this page.
            Application.Current.Shutdown();
        }
    }
}
