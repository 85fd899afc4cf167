/*
 * Runs a batch that turns per-folder input files into signed PDFs, uploads them and records the
 * run. The constructor loads settings from Application.Current.Properties, and InitializeVariable
 * prunes the input folders and loads the doctor data and ProcessPdfType. buBackup_Click copies the
 * input folders aside and reveals buSign. buSign_Click starts the BackgroundWorker: worker_DoWork
 * calls CollectPDF, which runs WatchDir (and PutDoctorName) per folder to fill the ToSign folder,
 * then SignNow signs into the Signed folder. worker_RunWorkerCompleted then backs up and zips the
 * output, uploads it, writes an audit row and empties the folders, using error flags and
 * folder-name fields shared across all these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Data;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Ionic.Zip;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using igTextSharp = iTextSharp.text;
using igPDF  = iTextSharp.text.pdf;

namespace zenlaTro
{
    /// <summary>
    /// Interaction logic for Page_MLProcess.xaml
    /// </summary>

    public partial class Page_MLProcess : Page
    {

        #region "VARIABLES"
        /// <summary>
        /// Cant_Param, Str_Param and Obj_Param are the count, names and values handed to
        /// cmDB_app.dba_DataSet_Param; each query overwrites slot 0 and resets the count, so only
        /// the first Cant_Param entries of the 60 slots matter for a call.
        /// </summary>
        public int Cant_Param;
        public string strDB;
        public DataSet dsDB;
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public cmDB_app cmd;
        public string acpconnStr_root, acpServer;
        public string pSiteFTPaddress;
        public string pSiteFTPpath;
        public string pSiteFTPuser;
        public string pSiteFTPpassword;

        /// <summary>
        /// These settings are filled in the constructor by casting Application.Current.Properties
        /// entries to string, so a stored value of any other type throws there.
        /// </summary>
        public string acpSiteURL, acpConnStr, acpVersion, acpIssuerName,
            acpUserId,           
            acpSiteFTPuser, acpSiteFTPpassword, acpSiteFTPaddress, acpSiteFTPpath,
            acpCompanyCode, acpOfficeCode,
            acpMDATA;

        public bool CargaDDL;

        public Process process;
        public X509Certificate2 certSelected;
        public BackgroundWorker worker = new BackgroundWorker();

        public bool GeneralError;

        public string signIssuer;
        /// <summary>
        /// Cant_Firmados is set at the end of SignNow to the number of PDFs it attempted, not the
        /// number signed successfully; porc holds the last percentage passed to ReportProgress.
        /// </summary>
        public int Cant_Firmados, porc;

        public string UserLog;
        public bool ConfigExist;
        public bool PreviousBackup;
        public object[] set_Document;
        /// <summary>
        /// Eight values in the column order expected by the audit insert in
        /// worker_RunWorkerCompleted.
        /// </summary>
        public object[] set_8_Document;

        public string ResourceShare;

        /// <summary>
        /// Each name ends in a backslash because folders are matched by comparing file.Name + "\\"
        /// to them, and paths are built as acpLocalShareFolder + name, so acpLocalShareFolder must
        /// end with a separator.
        /// </summary>
        public string ToSignFolder, BackupFolder, SignedFolder;
        public string acpSignReason, acpSignLocation, acpLocalShareFolder, acpDataLocalHelper;
        /// <summary>
        /// ErrorFromCollect is written by CollectPDF, WatchDir and PutDoctorName; worker_DoWork
        /// copies it into ErrorFromWorker when collection fails, and worker_RunWorkerCompleted
        /// shows ErrorFromWorker.
        /// </summary>
        public string ErrorFromWorker, ErrorFromCollect;
        public string DoctorName, Matricula;
        /// <summary>
        /// FullWarning is reset at the start of each run and, when true, replaces the success text
        /// shown at the end of worker_RunWorkerCompleted.
        /// </summary>
        public bool Warning, FullWarning;
        public string ProcessPdfType;
        /// <summary>
        /// okFTP is decided by scanning the upload log; it gates opening the web page and picks the
        /// final status text.
        /// </summary>
        public bool okFTP;
        #endregion
        public Page_MLProcess()
        {
            InitializeComponent();

            lbLoginName.Content     = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content      = (string)Application.Current.Properties["acpDataBase"];
            acpSiteURL              = (string)Application.Current.Properties["acpSiteURL"];
            acpConnStr              = (string)Application.Current.Properties["acpConnStr"];

            acpVersion = "zenlaTro 2020.02.11";

            System.Windows.Media.Imaging.BitmapImage logo = new System.Windows.Media.Imaging.BitmapImage();
            logo.BeginInit();
            // The logo URL is formed by plain concatenation, so acpSiteURL must be absolute and
            // end with a slash; a null or relative value makes the Uri constructor throw.
            logo.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            logo.EndInit();
            ImageClient.Source = logo;
            lbVersion.Content  = acpVersion;

            // acpSiteURL and acpConnStr are read again with the same keys; acpVersion is now
            // replaced by the stored property, but lbVersion already shows the literal assigned
            // above.
            acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            acpVersion = (string)Application.Current.Properties["acpVersion"];
            acpUserId = (string)Application.Current.Properties["acpUserId"];
            acpSiteFTPuser = (string)Application.Current.Properties["acpSiteFTPuser"];
            acpSiteFTPpassword = (string)Application.Current.Properties["acpSiteFTPpassword"];
            acpSiteFTPaddress = (string)Application.Current.Properties["acpSiteFTPaddress"];
            acpSiteFTPpath = (string)Application.Current.Properties["acpSiteFTPpath"];
            acpCompanyCode = (string)Application.Current.Properties["acpCompanyCode"];
            acpOfficeCode = (string)Application.Current.Properties["acpOfficeCode"];
            acpSignReason = (string)Application.Current.Properties["acpSignReason"];
            acpSignLocation = (string)Application.Current.Properties["acpSignLocation"];
            acpLocalShareFolder = (string)Application.Current.Properties["acpLocalShareFolder"];
            acpDataLocalHelper = (string)Application.Current.Properties["acpDataLocalHelper"];
            acpconnStr_root = (string)Application.Current.Properties["acpconnStr_root"];
            acpServer = (string)Application.Current.Properties["acpServer"];

            CargaDDL = false;

            // Must come after the property loads, because InitializeVariable uses
            // acpLocalShareFolder and acpConnStr.
            InitializeVariable();
        }

        /// <summary>
        /// Puts the page in its first state, where only the backup button is visible, fixes the
        /// three working folder names and loads data needed later by the signing run.
        /// </summary>
        private void InitializeVariable()
        {
            PreviousBackup = false;
            Canvas.SetLeft(buBackup, 488);
            Canvas.SetTop(buBackup, 425);
            buBackup.Visibility     = Visibility.Visible;
            buSign.Visibility       = Visibility.Collapsed;
            buFinal.Visibility      = Visibility.Collapsed;
            lbMsg.Visibility        = Visibility.Collapsed;
            lbProcessMessage.Visibility = Visibility.Collapsed;
            lbFirTxt.Visibility     = Visibility.Collapsed;
            lbFirVal.Visibility     = Visibility.Collapsed;
            

            ToSignFolder = "Examenes_Firmar\\";
            BackupFolder = "Examenes_Backup\\";
            SignedFolder = "Examenes_Firmados\\";

            UserLog = lbLoginName.Content.ToString();

            // Starts as an empty array so that, if listing acpLocalShareFolder fails, the error is
            // shown and the cleanup loop below simply does nothing.
            DirectoryInfo[] files = new DirectoryInfo[0];
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(acpLocalShareFolder);
                files = dirInfo.GetDirectories("*.*");
            }
            catch (Exception ex)
            {
                MessageBox.Show("ERROR inicializando directorios. " + ex.Message, "Medicina Laboral", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            foreach (DirectoryInfo file in files)
            {
                // Only the top-level input folders are pruned; the three working folders are left
                // untouched.
                if (file.Name + "\\" != ToSignFolder & file.Name + "\\" != SignedFolder & file.Name + "\\" != BackupFolder)
                {
                    DirectoryInfo fileCompany = new DirectoryInfo(acpLocalShareFolder + file.Name + "\\");
                    foreach (FileInfo filePDF in fileCompany.GetFiles("*.*"))
                    {
                        // The extension test is case-sensitive, so a file ending in ".Pdf" or
                        // ".Txt" is deleted along with every other non-PDF, non-TXT file.
                        if (filePDF.Extension != ".PDF" & filePDF.Extension != ".pdf" & filePDF.Extension != ".TXT" & filePDF.Extension != ".txt")
                        {
                            try
                            {
                                filePDF.Delete();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("ERROR Delete. " + ex.Message);
                            }
                        }
                    }
                }
            }

            strDB = "SELECT Texto FROM secParam WHERE Nombre = @Nombre";
            cmd = new cmDB_app();
            // The doctor data is keyed by the login name shown in the label.
            Cant_Param = 1; Str_Param[0] = "@Nombre"; Obj_Param[0] = lbLoginName.Content.ToString();
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
            System.Data.DataTable dt = dsDB.Tables[0];
            string DocMat = "";
            // Texto is expected as name and registration joined by '&', e.g. "N&123" fills "N" and
            // "123"; without an '&', index 1 is out of range and the exception leaves this method.
            if (dt.Rows.Count > 0)
            {
                DocMat = dt.Rows[0]["Texto"].ToString();
                char[] splitChars = { '&' };
                string[] DocMatArray = DocMat.Split(splitChars);
                tbMedico.Text    = DocMatArray[0];
                tbMatricula.Text = DocMatArray[1];
            }
            ProcessPdfType = "";
            // ProcessPdfType stays "" when no row exists or the query fails; any value other than
            // "MED" makes WatchDir merge each folder into one PDF and makes SignNow skip the TXT
            // data and the company mails.
            strDB = "SELECT Texto FROM secParam WHERE idParam = 1000 AND idOrden = 1";
            cmd = new cmDB_app(); Cant_Param = 0;
            try
            {
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                dt = dsDB.Tables[0];
                if (dt.Rows.Count > 0)
                {
                    ProcessPdfType = dt.Rows[0]["Texto"].ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("ERROR Param. " + ex.Message);
            }
        }

        #region "SIGN"
        /// <summary>
        /// Checks the doctor fields, then starts the background run and hides buSign and buCancel
        /// so the run cannot be started again from these buttons while it works.
        /// </summary>
        private void buSign_Click(object sender, EventArgs e)
        {
            if (tbMedico.Text == "" | tbMatricula.Text == "")
            {
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "Nombre y matrícula del Médico son obligatorias.";
                return;
            }
            // The pattern accepts only digits, e.g. "123" passes and "12a" fails; it would accept
            // an empty string, but that case is already rejected above.
            if (!Regex.IsMatch(tbMatricula.Text, @"^[0-9]*$"))
            {
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "La matrícula del Médico debe ser numérica.";
                return;
            }
            // The values are copied into fields because PutDoctorName runs on the worker thread
            // and reads DoctorName and Matricula instead of the text boxes.
            DoctorName = tbMedico.Text;
            Matricula = tbMatricula.Text;
            lbMsg.Content = "";

            lbProcessMessage.Visibility = Visibility.Visible;
            lbProcessMessage.Content = "";

            // WorkerReportsProgress must be true before the worker starts, otherwise the
            // ReportProgress calls in CollectPDF and SignNow throw InvalidOperationException.
            worker.WorkerSupportsCancellation = true;
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerAsync();

            buSign.Visibility   = Visibility.Collapsed;
            buCancel.Visibility = Visibility.Collapsed;

        }
        /// <summary>
        /// This runs on the worker thread and reports the failures it finds through GeneralError
        /// and ErrorFromWorker, which worker_RunWorkerCompleted reads together with any exception
        /// thrown here (e.Error). e.Result is never set, so the
        /// success text gets nothing appended.
        /// </summary>
        public void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // These fields persist across runs, so they are cleared before each new run.
            GeneralError = false;
            ErrorFromCollect = "";
            ErrorFromWorker = "";
            FullWarning = false;

            // Signing only starts once every input folder has been collected; the first failing
            // folder makes CollectPDF return false.
            if (CollectPDF())
            {
                DirectoryInfo DirInfoToSign = new DirectoryInfo(acpLocalShareFolder + ToSignFolder);
                if (!DirInfoToSign.Exists)
                {
                    GeneralError = true;
                    ErrorFromWorker = "El directorio para los PDF a firmar no existe.";
                    return;
                }

                DirectoryInfo DirInformation = new DirectoryInfo(acpLocalShareFolder + ToSignFolder);
                FileInfo[] Files = DirInformation.GetFiles("*.*");
                // Checks that at least one PDF reached ToSign, which also keeps the progress
                // divisor in SignNow above zero.
                bool fileExists = false;
                foreach (FileInfo fileN in Files)
                {
                    if (fileN.Extension == ".PDF" | fileN.Extension == ".pdf")
                    {
                        fileExists = true;
                    }
                }
                if (!fileExists)
                {
                    GeneralError = true;
                    ErrorFromWorker = "No hay documentos PDF para firmar.";
                    return;
                }


                SeekerCert StoreSeeker = new SeekerCert();
                X509Certificate2 certificate;
                string sResult;
                // Only the exact result "OK" counts as finding a certificate; any other text is
                // shown after the "ERROR Certificado." prefix.
                StoreSeeker.Seek_Certificate("", "", "User", false, out certificate, out sResult);
                if (sResult == "OK")
                {
                    // The issuer is kept for the audit row written in worker_RunWorkerCompleted.
                    signIssuer = certificate.Issuer;
                    SignNow(certificate);
                }
                else
                {
                    GeneralError = true;
                    ErrorFromWorker = "ERROR Certificado. " + sResult;
                }
            }
            else
            {
                GeneralError = true;
                ErrorFromWorker = ErrorFromCollect;
            }
        }
        /// <summary>
        /// Recreates any missing working folders, then copies the files of each input directory
        /// into its own timestamped folder under acpDataLocalHelper\BackupPrevio. It reveals buSign
        /// both on success and after a copy error, but not when there is nothing to back up.
        /// </summary>
        public void buBackup_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Se ejecutará el proceso de Backup Previo. Por favor, aguarde que termine", "BACKUP PREVIO");
            bool bOk = true;
            bool recreo = false;

            DirectoryInfo BackupPrevioDir = new DirectoryInfo(acpDataLocalHelper + "\\BackupPrevio\\");
            if (!BackupPrevioDir.Exists)
            {
                BackupPrevioDir.Create();
                recreo = true;
            }

            DirectoryInfo ToFolderDir = new DirectoryInfo(acpLocalShareFolder + "\\Examenes_Firmados\\");
            if (!ToFolderDir.Exists)
            {
                ToFolderDir.Create();
                recreo = true;
            }
            ToFolderDir = new DirectoryInfo(acpLocalShareFolder + "\\Examenes_Firmar\\");
            if (!ToFolderDir.Exists)
            {
                ToFolderDir.Create();
                recreo = true;
            }
            ToFolderDir = new DirectoryInfo(acpLocalShareFolder + "\\Examenes_Backup\\");
            if (!ToFolderDir.Exists)
            {
                ToFolderDir.Create();
                recreo = true;
            }
            if (recreo)
            {
                MessageBox.Show("Se detectaron faltantes de carpetas del sistema. Se han restaurado automáticamente", "Medicina Laboral", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The search is recursive, so nested folders are backed up too, each into a folder
            // named after its last path segment; the "Examenes" test is a substring test on the
            // whole path, so if acpLocalShareFolder itself contains that text every folder is
            // skipped and cont stays 0.
            string[] inputDirs = System.IO.Directory.GetDirectories(acpLocalShareFolder, "*", System.IO.SearchOption.AllDirectories);
            int cont = 0;
            foreach (string inputDir in inputDirs)
            {
                if (!inputDir.Contains("Examenes"))
                {
                    cont++;
                        try
                        {
                        DirectoryInfo baDir = new DirectoryInfo(inputDir);
                        string folderName = baDir.Name; // (minus the parent route)
                        FileInfo[] files = baDir.GetFiles("*.*");
                        // Every slot of strFile is filled, so j ends equal to files.Length and
                        // strFile1 receives the same paths in the same order.
                        string[] strFile = new string[files.Length];
                        int j = 0;
                        foreach (FileInfo item in files)
                        {
                            strFile[j] = item.FullName;
                            j++;
                        }
                        string[] strFile1 = new string[j];
                        int n = 0;
                        foreach (string strT in strFile)
                        {
                            if (strFile[n] != null)
                            {
                                strFile1[n] = strFile[n];
                                n++;
                            }
                        }
                        
                        // The name is folder name, "_", year, padded month and day, unpadded hour,
                        // then padded minute and second; e.g. folder "A" at 9:05:07 ends in
                        // "_…90507". Two input folders with the same name backed up in the same
                        // second share one target folder.
                        string Ahora = folderName + "_" + System.DateTime.Now.Year + System.DateTime.Now.Month.ToString().PadLeft(2, '0') + System.DateTime.Now.Day.ToString().PadLeft(2, '0') + System.DateTime.Now.Hour + System.DateTime.Now.Minute.ToString().PadLeft(2, '0') + System.DateTime.Now.Second.ToString().PadLeft(2, '0') + "\\";
                        DirectoryInfo BackupSubDir = new DirectoryInfo(acpDataLocalHelper + "\\BackupPrevio\\" + Ahora);
                        if (!BackupSubDir.Exists)
                        {
                            BackupSubDir.Create();
                        }

                        foreach (string filePath in strFile1)
                        {
                            FileInfo filecopy = new FileInfo(filePath);
                            // Overwrite is true, so a file with the same name in the shared target
                            // folder is replaced.
                            filecopy.CopyTo(acpDataLocalHelper + "\\BackupPrevio\\" + Ahora + "\\" + filecopy.Name, true);
                            
                        }
                    }
                        catch
                        {
                        // A failing folder only marks the run as not clean; the loop goes on with
                        // the next folder and buSign is still offered so the user can continue
                        // after checking the backups.
                        bOk = false;
                        lbMsg.Foreground = Brushes.Red;
                        lbMsg.Visibility = Visibility.Visible;
                        lbMsg.Content = "AVISO. Revise las carpetas de Backup y si están correctas, puede continuar con el proceso";
                        buBackup.Visibility = Visibility.Collapsed;
                        buSign.Visibility = Visibility.Visible;
                    }
                }
            }
            // cont counts the input directories found, not files, so a folder with no files still
            // counts as something to process.
            if (cont == 0)
            {
                bOk = false;
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "No hay proformas para procesar. Revise la carpeta de input";
                buBackup.Visibility = Visibility.Collapsed;
                buSign.Visibility = Visibility.Collapsed;
                return;
            } if (bOk)
            {
                lbMsg.Foreground = Brushes.Green;
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "El Backup ha finalizado, puede ejecutar el proceso de compaginación y firma";
                buBackup.Visibility = Visibility.Collapsed;
                buSign.Visibility = Visibility.Visible;
            }

        }
        /// <summary>
        /// BackgroundWorker raises this on the UI thread when RunWorkerAsync was called from it, so
        /// the label can be set directly; UserState carries the step text passed to ReportProgress.
        /// </summary>
        public void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            lbProcessMessage.Content = "Completado " + e.ProgressPercentage.ToString() + "% " + e.UserState?.ToString();
        }
        /// <summary>
        /// Puts a caret before each of ^ &amp; | &lt; &gt; ( ) so cmd.exe takes them literally,
        /// e.g. "a&amp;b" becomes "a^&amp;b"; null or empty input comes back unchanged, and no
        /// other character is altered.
        /// </summary>
        private static string EscapeCmdArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return Regex.Replace(value, @"([\^&|<>()])", "^$1");
        }
        /// <summary>
        /// This runs on the UI thread. On error, reported or thrown by the worker, it clears the
        /// ToSign and Signed working folders but leaves the input folders, so a retry can start
        /// again from them.
        /// </summary>
        public void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (GeneralError | e.Error != null)
            {
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Visibility = Visibility.Visible;
                // Either part may be empty: a reported failure has no e.Error, and a thrown
                // exception leaves ErrorFromWorker as set before it was thrown.
                lbMsg.Content = ErrorFromWorker + e.Error?.Message;
                lbProcessMessage.Content = "";

                buCancel.Visibility = Visibility.Visible;
                Canvas.SetLeft(buCancel,488);

                #region "DELETE ALL"
                DirectoryInfo dirInfoDel = new DirectoryInfo(acpLocalShareFolder);
                DirectoryInfo[] filesDel = dirInfoDel.GetDirectories("*.*");
                foreach (DirectoryInfo file in filesDel)
                {
                    // The Backup folder is not part of this test, so ZIPs kept there by earlier
                    // runs survive a failed run.
                    if (file.Name + "\\" == ToSignFolder | file.Name + "\\" == SignedFolder)
                    {
                        DirectoryInfo fileCompany = new DirectoryInfo(acpLocalShareFolder + file.Name + "\\");
                        foreach (FileInfo filePDF in fileCompany.GetFiles("*.*"))
                        {
                            try
                            {
                                filePDF.Delete();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("ERROR Delete Dir. " + ex.Message);
                            }
                        }
                    }

                }
                #endregion
                // Returning here skips the status block at the end of the method, so
                // lbProcessMessage stays blank and only lbMsg shows the error.
                return;
            }
            else
            {
                try
                {
                        #region "BACKUP FINAL"
                    // This branch runs only after worker_DoWork found a certificate and signed, so
                    // signIssuer used by the audit below has been set.
                    DirectoryInfo backupFinalDir = new DirectoryInfo(acpDataLocalHelper + "\\BackupFinal\\");
                    if (!backupFinalDir.Exists)
                    {
                        backupFinalDir.Create();
                    }

                        lbProcessMessage.Content = "";
                        lbFirTxt.Visibility = Visibility.Visible;
                        lbFirVal.Visibility = Visibility.Visible;
                        buFinal.Visibility = Visibility.Visible;
                        lbFirVal.Content = Cant_Firmados.ToString();

                        string theDirectory = acpLocalShareFolder + SignedFolder;
                        DirectoryInfo dirInfoZip = new DirectoryInfo(theDirectory);
                        // Lists everything in Signed, which holds the signed PDFs and the TXT
                        // files copied there by WatchDir.
                        FileInfo[] compFiles = dirInfoZip.GetFiles("*.*");

                        string[] strPDFFile = new string[compFiles.Length];
                        int ini = 0;
                        foreach (FileInfo item in compFiles)
                        {
                            try
                            {
                                // Each file is copied with overwrite; a failing copy is shown and
                                // the loop continues, so the zip still gets every file listed.
                                item.CopyTo(acpDataLocalHelper + "\\BackupFinal\\" + item.Name, true);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("ERROR en Backup Final. " + ex.Message, "Medicina Laboral", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            strPDFFile[ini] = item.FullName;
                            ini++;
                        }

                        // ini ends equal to compFiles.Length, so strPDFFile1 is the same list; it
                        // is gathered before Digit.zip exists, so the archive does not contain
                        // itself.
                        string[] strPDFFile1 = new string[ini];
                        int m = 0;
                        foreach (string strT in strPDFFile)
                        {
                            if (strPDFFile[m] != null)
                            {
                                strPDFFile1[m] = strPDFFile[m];
                                m++;
                            }
                        }
                        #endregion

                        #region "BACKUP ZIPED"

                        try
                        {
                            Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile();
                            // Files are added without their folder paths, so the archive is flat;
                            // it is saved inside the Signed folder it was built from.
                            zip.AddFiles(strPDFFile1, false, "");
                            zip.Save(theDirectory + "Digit.zip");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("ERROR loanZip. " + ex.Message);
                        }
                    #endregion

                        #region "PROCESANDO FTP"
                        //INICIA COPIA A FTP
                        try
                        {
                        // Removing the previous log keeps a log from an earlier run from being
                        // read below as the result of this upload.
                        FileInfo myfile = new FileInfo("c:\\MQ_CynoVo\\rs_log.log");
                        if (myfile.Exists)
                        {
                            myfile.Delete();
                        }
                        }
                    catch (Exception ex)
                        {
                            MessageBox.Show("ERROR Log 1. " + ex.Message);
                        }

                    try
                        {
                            // With the "localConn" server setting the configured FTP user and
                            // password are replaced by an anonymous login.
                            if (acpServer == "localConn")
                            {
                                acpSiteFTPuser = "anonymous";
                                acpSiteFTPpassword = "anonymous@domain.com";
                            }
                            string LocalZip = theDirectory + "Digit.zip";
                            // The remote target is address + path + "Files_Site//ZIP//", and the
                            // user, password, target and local zip path are each escaped with
                            // EscapeCmdArgument before being put on the cmd.exe command line for
                            // the batch file.
                            string UploadPath = "Files_Site//ZIP//"; ;
                            string Destino = acpSiteFTPaddress + acpSiteFTPpath + UploadPath;
                            process = Process.Start("cmd.exe", "/c c:\\MQ_CynoVo\\RS_upLoad.BAT ftp://" + EscapeCmdArgument(acpSiteFTPuser) + ":" + EscapeCmdArgument(acpSiteFTPpassword) + "@" + EscapeCmdArgument(Destino) + " " + EscapeCmdArgument(LocalZip));
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("ERROR winSCP. " + ex.Message);
                        }
                        // Blocks this thread until the upload process exits, so the log is
                        // complete before it is read.
                        do
                        {
                        } while (!process.HasExited);

                        try
                        {
                        StreamReader SRR = new StreamReader("c:\\MQ_CynoVo\\rs_log.log");
                        string myLOG = SRR.ReadToEnd();
                        SRR.Close();
                        // The log is lower-cased and any of the four phrases marks the upload as
                        // failed; a missing or unreadable log throws and the catch below also sets
                        // okFTP to false.
                        if (myLOG.ToLower().Contains("lost") | myLOG.ToLower().Contains("failed") | myLOG.ToLower().Contains("cannot")  | myLOG.ToLower().Contains("no file matching"))
                            {
                                MessageBox.Show("ERROR. Problemas con el proceso FTP. Por favor, use la función Reprocesar Exámenes", "MEDICINA LABORAL. CATALOGANDO PROFORMAS");
                                okFTP = false;
                            }
                            else
                            {
                                MessageBox.Show("El proceso FTP para subir los archivos a Web, finalizó correctamente.", "MEDICINA LABORAL. CATALOGANDO PROFORMAS");
                                okFTP = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("ERROR Log 2. " + ex.Message);
                        okFTP = false;
                    }

                    // The web page is opened only after a clean upload; login name and title go
                    // through Uri.EscapeDataString (e.g. "a b" becomes "a%20b"), Protect is "L" or
                    // "H" from rbProtectLow, Permission is "PU" or "PR" from rbPermissionPublic,
                    // and ProcessPdfType is appended as it is.
                    if (okFTP)
                        {
                            try
                            {
                                string Title = tbTitle.Text;
                                string Protect = "";
                                string Permission = "";
                                if (rbProtectLow.IsChecked.Value) { Protect = "L"; } else { Protect = "H"; }
                                if (rbPermissionPublic.IsChecked.Value) { Permission = "PU"; } else { Permission = "PR"; }
                                Process.Start(acpSiteURL + "Gestion/CynovoF22ML.aspx?qsu=" + Uri.EscapeDataString(lbLoginName.Content.ToString()) + "&qTitle=" + Uri.EscapeDataString(Title) + "&qProtect=" + Protect + "&qPermission=" + Permission + "&qProcessPdfType=" + ProcessPdfType);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("ERROR F22 A. " + ex.Message);
                            }

                        }
                        #endregion
                        
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("ERROR F22 B. " + ex.Message);
                    }
                // This runs even when the zip or FTP step failed. If Digit.zip was never created,
                // CopyTo fails and the error is shown.
                FileInfo fileDigit = new FileInfo(acpLocalShareFolder + SignedFolder + "Digit.zip");

                // Unlike the backup-folder name, the hour and minute are padded here. For example,
                // 3 Feb 2020 09:05 gives 20200203_0905.ZIP. A second run in the same minute
                // keeps the first ZIP and shows the error, because CopyTo is called without
                // overwrite.
                string Ahora = System.DateTime.Now.Year + "" + System.DateTime.Now.Month.ToString().PadLeft(2, '0') + System.DateTime.Now.Day.ToString().PadLeft(2, '0') + "_" + System.DateTime.Now.Hour.ToString().PadLeft(2, '0') + System.DateTime.Now.Minute.ToString().PadLeft(2, '0') + ".ZIP";
                try
                {
                    fileDigit.CopyTo(acpLocalShareFolder + BackupFolder + Ahora);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ERROR Backup ZIP. " + ex.Message);
                }

                #region "REGISTRO AUDIT"
                // Date plus unpadded hour and minute, e.g. 9:05 gives "9:5" after the space.
                string Ahora2 = System.DateTime.Now.Year + "" + System.DateTime.Now.Month.ToString().PadLeft(2, '0') + System.DateTime.Now.Day.ToString().PadLeft(2, '0') + " " + System.DateTime.Now.Hour.ToString() + ":" + System.DateTime.Now.Minute.ToString();
                // Year + 5 is an integer sum done before the string is joined, so the year plus
                // five is produced; NewDate is that year followed by today's MMdd, with no date
                // arithmetic, so 29 February keeps "0229".
                string Ano5 = System.DateTime.Now.Year + 5 + "";
                string MesDia = System.DateTime.Now.Month.ToString().PadLeft(2, '0') + "" + System.DateTime.Now.Day.ToString().PadLeft(2, '0');
                string NewDate = Ano5 + MesDia;
                set_8_Document = new object[8];
                set_8_Document[0] = Ahora2;
                set_8_Document[1] = "SIGN_DSC";
                set_8_Document[2] = "A";
                set_8_Document[3] = UserLog;
                set_8_Document[4] = signIssuer;
                // The issuer goes into two slots cut to different lengths, e.g. a 60-character
                // issuer gives its first 25 characters in slot 4 and its first 50 in slot 6.
                if (signIssuer.Length > 25)
                {
                    set_8_Document[4] = signIssuer.Substring(0, 25);
                }
                set_8_Document[5] = NewDate;
                set_8_Document[6] = signIssuer;
                if (signIssuer.Length > 50)
                {
                    set_8_Document[6] = signIssuer.Substring(0, 50);
                }
                set_8_Document[7] = "Proceso Medicina Laboral";
                cmInsertElement_app cmd = new cmInsertElement_app();
                try
                {
                    // The table name and the count of 8 match the length of set_8_Document.
                    cmd.Insert_Element(acpConnStr, set_8_Document, "cynovo_TrustAudit", 8);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ERROR Audit. " + ex.Message);
                }
                #endregion

                // Every input folder is deleted with its contents; folders whose name contains
                // "ERROR", such as those renamed by WatchDir after a bad PDF, stay for inspection.
                DirectoryInfo dirInfo = new DirectoryInfo(acpLocalShareFolder);
                DirectoryInfo[] files = dirInfo.GetDirectories("*.*");
                foreach (DirectoryInfo file in files)
                {
                    if (file.Name + "\\" != ToSignFolder & file.Name + "\\" != BackupFolder & file.Name + "\\" != SignedFolder & !file.Name.Contains("ERROR"))
                    {
                        try
                        {
                            file.Delete(true);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("ERROR Directorios. " + ex.Message);
                        }
                    }
                }
                // ToSign and Signed are emptied completely; in Backup only files whose extension
                // is exactly ".ZIP" survive, which keeps the timestamped copies written above.
                DirectoryInfo dirInfoDelete = new DirectoryInfo(acpLocalShareFolder);
                DirectoryInfo[] filesDelete = dirInfoDelete.GetDirectories("*.*");
                foreach (DirectoryInfo file in filesDelete)
                {
                    if (file.Name + "\\" == ToSignFolder | file.Name + "\\" == SignedFolder | file.Name + "\\" == BackupFolder)
                    {
                        DirectoryInfo fileCompany = new DirectoryInfo(acpLocalShareFolder + file.Name + "\\");
                        foreach (FileInfo filePDF in fileCompany.GetFiles("*.*"))
                        {
                            if (file.Name + "\\" == ToSignFolder | file.Name + "\\" == SignedFolder)
                            {
                                try
                                {
                                    filePDF.Delete();
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("ERROR 1. " + ex.Message);
                                }
                            }
                            if (file.Name + "\\" == BackupFolder)
                            {
                                if (filePDF.Extension != ".ZIP")
                                {
                                    try
                                    {
                                        filePDF.Delete();
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("ERROR 2. " + ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // First, handle the case where the operation was cancelled.
            if (e.Cancelled)
            {
                lbProcessMessage.Foreground = Brushes.Red;
                lbProcessMessage.Content = "Proceso Cancelado";
            }
            else if (e.Error != null)
            {
                lbProcessMessage.Foreground = Brushes.Red;
                lbProcessMessage.Content = "Excepción en el hilo de trabajo: " + e.Error.ToString();
            }
            else
            {
                // Finally, handle the case where the operation succeeded.
                if (okFTP)
                {
                    lbProcessMessage.Foreground = Brushes.Green;
                    lbProcessMessage.Content = "Proceso completado correctamente" + e.Result?.ToString();
                }
                else
                {
                    lbProcessMessage.Foreground = Brushes.Red;
                    lbProcessMessage.Content = "Proceso completado con error de FTP. Use la función Reprocesar Exámenes";
                }
                if (FullWarning)
                {
                    lbProcessMessage.Foreground = Brushes.Red;
                    lbProcessMessage.Content = "Proceso completado correctamente. Revisar carpetas con errores"; 
                }
            }

        }
        /// <summary>
        /// Calls WatchDir for each top-level input folder, skipping the working folders and any
        /// folder with "ERROR" in its name, and stops at the first folder that fails. Progress is
        /// reported for every folder, working ones included, e.g. four folders give 25, 50, 75 and
        /// 100.
        /// </summary>
        private bool CollectPDF()
        {
            bool okFirst = true;
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(acpLocalShareFolder);
                // The folder list is taken once here, so "_ERROR" folders created by WatchDir
                // during the loop are not visited.
                DirectoryInfo[] files = dirInfo.GetDirectories("*.*");
                // totFolders is never zero inside the loop, since the loop body only runs when a
                // folder exists.
                int totFolders = files.Length;
                int indexActual = 0;
                foreach (DirectoryInfo file in files)
                {
                    indexActual++;
                    porc = indexActual * 100 / totFolders;
                    worker.ReportProgress(porc, "Compaginando los documentos PDF");

                    string name = file.FullName;
                    if (file.Name + "\\" != ToSignFolder & file.Name + "\\" != BackupFolder & file.Name + "\\" != SignedFolder & !file.Name.Contains("ERROR"))
                    {
                        if (!WatchDir(name))
                        {
                            okFirst = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from listing or from WatchDir ends the whole collection and is
                // reported through ErrorFromCollect.
                MessageBox.Show("ERROR CollectPDF. " + ex.Message);
                okFirst = false;
                ErrorFromCollect = "ERROR CollectPDF. " + ex.Message;
            }
            return okFirst;
        }
        /// <summary>
        /// Prepares one input folder for signing. With ProcessPdfType "MED" its PDFs go to ToSign
        /// and its TXT files to Signed unchanged; otherwise a cover page is added, the "ZZ" PDFs
        /// are stamped, and all PDFs are merged in name order into one ToSign PDF named after the
        /// folder.
        /// </summary>
        private bool WatchDir(string dire)
        {
            bool okWatch = true;
            string pdfFile = "";

            if (ProcessPdfType == "MED")
            {
                DirectoryInfo dirInformation = new DirectoryInfo(dire);
                FileInfo[] Files = dirInformation.GetFiles("*.*");
                FileInfo[] sortedFiles = Files.OrderBy(x => x.Name).ToArray();
                foreach (FileInfo fileSource in sortedFiles)
                {
                    if (fileSource.Extension == ".PDF" | fileSource.Extension == ".pdf")
                    {
                        pdfFile = acpLocalShareFolder + ToSignFolder + fileSource.Name;
                        // Target names are the source file names with overwrite, so same-named
                        // files from different input folders replace each other in ToSign and
                        // Signed.
                        File.Copy(fileSource.FullName, pdfFile, true);
                    }
                    else if(fileSource.Extension == ".TXT" | fileSource.Extension == ".txt")
                    {
                        File.Copy(fileSource.FullName, acpLocalShareFolder + SignedFolder + fileSource.Name, true);
                    }
                        
                }
                
            }
            else
            {
                // creamos un documento con logo y comienzo de informe --------------------------------------------------
                igTextSharp.Document doc = new igTextSharp.Document(igTextSharp.PageSize.A4);
                MemoryStream msInput = new MemoryStream();
                igPDF.PdfWriter writer = igPDF.PdfWriter.GetInstance(doc, msInput);
                doc.Open();
                DirectoryInfo namefileInfo = new DirectoryInfo(dire);
                string namefile = namefileInfo.Name;
                // The cover text uses the folder's own name as the exam number.
                doc.Add(new igTextSharp.Paragraph("Documento Final Exámen Completo Nro: " + namefile));

                byte[] final;

                    try
                    {
                        igTextSharp.Image jpg = igTextSharp.Image.GetInstance(acpDataLocalHelper + "\\images\\logoEmpresa.jpg");
                        jpg.SetAbsolutePosition(0, 0);
                        doc.Add(jpg);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("ERROR First. " + ex.Message);
                        // A missing logo marks this folder as failed but the rest still runs; the
                        // merged PDF is still written, and CollectPDF then stops after this
                        // folder.
                        okWatch = false;
                        ErrorFromCollect = "ERROR configurando PDF";
                    }

                doc.Close();
                final = msInput.ToArray();
                // The cover page is saved into the input folder itself so the name-ordered merge
                // below includes it with the other PDFs.
                File.WriteAllBytes(dire + "\\1111FirstAndLogo.pdf", final);

                try
                {
                    bool okCopy = true;
                    DirectoryInfo dirInformation = new DirectoryInfo(dire);
                    FileInfo[] files = dirInformation.GetFiles("*.*");
                    // Files are ordered by name with the default string comparer; the same
                    // ordering is used again for the merge.
                    FileInfo[] sortedFiles = files.OrderBy(x => x.Name).ToArray();
                    foreach (FileInfo fileSource in sortedFiles)
                    {
                        // Only PDFs (.PDF or .pdf) whose path contains "ZZ" are stamped, and
                        // okCopy is false if any stamped file failed.
                        if ((fileSource.Extension == ".PDF" | fileSource.Extension == ".pdf") && fileSource.FullName.Contains("ZZ"))
                        {
                            // &= keeps okCopy false once any stamping fails while still stamping
                            // the remaining files.
                            okCopy &= PutDoctorName(dire, fileSource.FullName);
                        }
                    }
                    if (okCopy)
                    {
                        MemoryStream msOutput = new MemoryStream();
                        igPDF.PdfCopyFields copy = new igPDF.PdfCopyFields(msOutput);

                        MemoryStream subCOMPLETO = null;
                        // The folder is listed again because PutDoctorName has replaced the
                        // stamped files since the first listing.
                        foreach (FileInfo fileSource in dirInformation.GetFiles("*.*").OrderBy(x => x.Name).ToArray())
                        {
                            try
                            {
                                if (fileSource.Extension == ".PDF" | fileSource.Extension == ".pdf")
                                {
                                    // Each PDF is read fully into memory before it is handed to
                                    // PdfReader.
                                    subCOMPLETO = new MemoryStream(File.ReadAllBytes(fileSource.FullName));
                                    subCOMPLETO.Position = 0;
                                        copy.AddDocument(new igPDF.PdfReader(subCOMPLETO));
                                    subCOMPLETO.Dispose();
                                }
                                if (fileSource.Extension == ".TXT" | fileSource.Extension == ".txt")
                                {
                                    // Every TXT in the folder is copied to the same target name,
                                    // e.g. folder "123" gives Signed\123.TXT, so when there are
                                    // several the last one by name is kept.
                                    System.IO.File.Copy(fileSource.FullName, acpLocalShareFolder + SignedFolder + namefile + ".TXT", true);
                                }
                            }
                            catch (Exception exF)
                            {
                                // A PDF that cannot be read marks the folder as failed, copies all
                                // its files to a sibling "<folder>_ERROR" folder, deletes the
                                // original folder and stops merging; if that marking fails, the
                                // loop moves on to the next file.
                                MessageBox.Show("Error PDF mal formado. " + exF.Message);
                                okWatch = false;
                                ErrorFromCollect = "ERROR compaginando. Por favor revise las carpetas de input";
                                try
                                {
                                    DirectoryInfo dtt = new DirectoryInfo(dire + "_ERROR");
                                    dtt.Create();
                                    DirectoryInfo folderSource = new DirectoryInfo(dire);
                                    foreach (FileInfo fi in folderSource.GetFiles())
                                    {
                                        fi.CopyTo(dire + "_ERROR\\" + fi.Name, true);
                                    }
                                    namefileInfo.Delete(true);
                                    break;
                                }
                                catch (Exception EEE)
                                {
                                    MessageBox.Show("Marcando ERROR. " + EEE.Message);
                                    ErrorFromCollect = "Marcando ERROR. Por favor revise las carpetas de input";
                                }
                            }
                        
                        }
                            #region "CIERRA COPY"
                            // The merge, complete or stopped early, is always closed and written,
                            // e.g. folder "123" becomes ToSign\123.PDF.
                            try
                           
                            {
                            //now Close the final Document
                            copy.Close();

                                final = msOutput.ToArray();
                                pdfFile = acpLocalShareFolder + ToSignFolder + namefile + ".PDF";
                                File.WriteAllBytes(pdfFile, final);
                            }
                            catch (Exception exDic)
                            {
                                MessageBox.Show("ERROR generando el PDF. " + exDic.Message);
                                okWatch = false;
                                ErrorFromCollect = "ERROR generando el PDF. " + exDic.Message;
                            }
                            #endregion
                        }
                        else
                        {
                        // PutDoctorName has already set ErrorFromCollect when okCopy is false, so
                        // only the folder result is set here.
                        okWatch = false;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ERROR General WatchDir. " + ex.Message);
                    okWatch = false;
                    ErrorFromCollect = "ERROR General WatchDir. " + ex.Message;
                }
            }
            return okWatch;
        }
        /// <summary>
        /// Rebuilds the PDF page by page into dire\Output.pdf, drawing the doctor name and
        /// registration in 11-point Helvetica only on the last page, then deletes the original and
        /// moves Output.pdf into its place. Every page of the new document uses the size of page 1.
        /// </summary>
        private bool PutDoctorName(string dire, string filePDF)
        {
            bool okPutDoctorName = true;
            try
            {
                igPDF.PdfReader pdfReader = new igPDF.PdfReader(filePDF);
                igTextSharp.Document document = new igTextSharp.Document(pdfReader.GetPageSizeWithRotation(1));
                FileStream fileStream = new FileStream(dire + "\\Output.pdf", FileMode.Create, FileAccess.Write);
                igPDF.PdfWriter pdfWriter = igPDF.PdfWriter.GetInstance(document, fileStream);

                document.Open();

                // PdfReader pages are numbered from 1, so the loop runs 1 to NumberOfPages
                // inclusive.
                for (int i = 1; i <= pdfReader.NumberOfPages; i++)
                {
                    document.NewPage();
                    igPDF.BaseFont helvetica = igPDF.BaseFont.CreateFont(igPDF.BaseFont.HELVETICA, igPDF.BaseFont.CP1252, false);
                    igPDF.PdfImportedPage importedPage = pdfWriter.GetImportedPage(pdfReader, i);
                    igPDF.PdfContentByte cb = pdfWriter.DirectContent;

                    cb.AddTemplate(importedPage, 0, 0);

                    cb.BeginText();
                    cb.SetFontAndSize(helvetica, 11);
                    cb.SetColorFill(igTextSharp.BaseColor.Black);
                    // Text is drawn after AddTemplate, so the stamp stays on top of the imported
                    // page content.
                    if (i == pdfReader.NumberOfPages)
                    {
                        // Positions are in PDF points from the bottom-left corner; the
                        // registration line sits 10 points below the name.
                        cb.ShowTextAligned(igPDF.PdfContentByte.ALIGN_LEFT, DoctorName, 370, 110, 0);
                        cb.ShowTextAligned(igPDF.PdfContentByte.ALIGN_LEFT, "Matrícula: " + Matricula, 370, 100, 0);
                    }
                    cb.EndText();

                }

                // The document must be closed before the original file is replaced, so the output
                // file is complete when it is copied.
                document.Close();
                pdfWriter.Close();

                FileInfo filePDF2 = new FileInfo(filePDF);
                filePDF2.Delete();
                FileInfo fileOut = new FileInfo(dire + "\\Output.pdf");
                fileOut.CopyTo(filePDF);
                fileOut.Delete();
            }
            catch (Exception ex)
            {
                MessageBox.Show("ERROR PutName. " + ex.Message);
                okPutDoctorName = false;
                ErrorFromCollect = "ERROR PutName. Por favor revise las carpetas de input";
            }
            return okPutDoctorName;
        }

        #region "Firmado de documentos"
        
        private void SignNow(X509Certificate2 certSelected)
        {
            X509Certificate2 cert1 = new X509Certificate2(certSelected.Handle);
            X509Certificate2 cert = new X509Certificate2(new X509Certificate2(cert1.RawData, "", X509KeyStorageFlags.UserKeySet));
            cert.PrivateKey = cert1.PrivateKey;

            string strTSAURL = "S/TSA";
            string strToSign_Directory = acpLocalShareFolder + ToSignFolder;
            string strSigned_Directory = acpLocalShareFolder + SignedFolder;
            string strReason = acpSignReason;
            string strLocation = acpSignLocation;


            DirectoryInfo dirCounter = new DirectoryInfo(strToSign_Directory);
            // The divisor counts every file in ToSign while only PDFs are looped over, so with 4
            // PDFs and 1 other file progress goes 20, 40, 60, 80; it is above zero because
            // worker_DoWork found a PDF there.
            int ctoTot = dirCounter.GetFiles().Length;

            DirectoryInfo dirInformation = new DirectoryInfo(strToSign_Directory);
            // On Windows the pattern match is not case-sensitive, so ".pdf" files are included as
            // well.
            FileInfo[] Files = dirInformation.GetFiles("*.PDF");
            int allFiles = 0;
            // dtComp collects each company code once, for the notification mails sent after
            // signing.
            DataTable dtComp = new DataTable();
            DataColumn column;
            column = new DataColumn("CompCode");
            dtComp.Columns.Add(column);
            int compCode = 0;
            foreach (FileInfo fileN in Files)
            {
                allFiles++;
                try
                {
                    porc = allFiles * 100 / ctoTot;
                    worker.ReportProgress(porc, "Firmando los documentos");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ERROR PROGRESO. " + ex.ToString());
                }
                try
                {
                    string strFilename = fileN.Name;
                    string namefile = fileN.Name;
                    string strNewFile;
                    string newFilePath = strSigned_Directory;
                    strFilename = strToSign_Directory + "\\" + strFilename;
                    strNewFile = newFilePath + "\\" + namefile;
                    int LogoAndFirst = 0;
                    if (ProcessPdfType == "MED")
                    {
                        try
                        {
                            // The TXT was placed in Signed by WatchDir under the PDF's base name,
                            // e.g. "A.PDF" is paired with "A.TXT"; its text is read as ISO-8859-1
                            // and split on '#', with field 0 the company code and field 3 the
                            // value passed to the signer.
                            Stream stream1 = File.OpenRead(acpLocalShareFolder + SignedFolder + fileN.Name.Replace(fileN.Extension, ".TXT"));
                            string allText = new StreamReader(stream1, System.Text.Encoding.GetEncoding("iso-8859-1")).ReadToEnd();
                            char[] charSeparators = new char[] {'#'};
                            string[] partes = allText.Split(charSeparators);

                            LogoAndFirst = Convert.ToInt32(partes[3]);
                            compCode = Convert.ToInt32(partes[0]);
                            stream1.Dispose();
                            stream1.Close();
                        }
                        catch (Exception exx)
                        {
                            // A missing or short TXT only shows an error; LogoAndFirst stays 0 and
                            // compCode, declared outside the loop, keeps the previous file's value
                            // (0 for the first file).
                            MessageBox.Show("ERROR TXT. " + exx.ToString());
                        }
                    }
                    SignerPDF signer1 = new SignerPDF();
                    try
                    {
                        // Each file is signed from ToSign into Signed under the same name; a
                        // result other than "OK" or an exception only shows a message and does not
                        // set GeneralError, so the run still ends on the success branch.
                        string sResult1 = signer1.SignHashed(strFilename, strNewFile, certSelected, strReason, strLocation, "A4BR", "", strTSAURL, LogoAndFirst);
                        if (sResult1 != "OK")
                        {
                            System.Windows.MessageBox.Show("ERROR FIRMA. " + sResult1);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("ERROR EN FIRMA. " + ex.ToString());
                    }
                    
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ERROR ARCHIVO. " + ex.ToString());
                }
                bool okComp = false;
                foreach (DataRow rowComp in dtComp.Rows)
                {
                    // Codes are compared as strings to find duplicates; outside "MED" mode
                    // compCode stays 0, so one row is added.
                    if (rowComp["CompCode"].ToString() == compCode.ToString())
                    {
                        okComp = true;
                    }
                }
                if (!okComp)
                {
                    DataRow rcomp = dtComp.NewRow();
                    rcomp["CompCode"] = compCode;
                    dtComp.Rows.Add(rcomp);
                }
            }
            #region "ENVIO DE MAILS A EACH COMP"
            if (ProcessPdfType == "MED")
            {
                int allComps = 0;

                // For each company code, its name and mail are looked up and one notice is sent;
                // the SMTP user, password, server with port, and sender come from param 801 rows 0
                // to 3, read again for every company.
                foreach (DataRow rcomp in dtComp.Rows)
                {
                    strDB = "SELECT Nombre, Mail FROM secEmpresa WHERE idEmpresa = @idEmpresa";
                    cmd = new cmDB_app();
                    Cant_Param = 1; Str_Param[0] = "@idEmpresa"; Obj_Param[0] = Convert.ToInt32(rcomp["CompCode"]);
                    string compCode1 = rcomp["CompCode"].ToString();
                    dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                    if (cmd.Cant > 0)
                    {
                        string compName = dsDB.Tables[0].Rows[0]["Nombre"].ToString();
                        string compMail = dsDB.Tables[0].Rows[0]["Mail"].ToString();
                        
                        if (compMail.Contains(";"))
                        {
                            char[] cc = { ';' };
                            // Only the first of several semicolon-separated addresses is used,
                            // e.g. "first;second" becomes "first".
                            compMail = compMail.Split(cc)[0];
                        }
                        
                        Thread.Sleep(1000);
                        allComps++;
                        // Progress here counts companies, e.g. two companies give 50 then 100.
                        porc = allComps * 100 / dtComp.Rows.Count;
                        worker.ReportProgress(porc, "Enviando correos de aviso a cada empresa");
                        string msg = "Empresa: <b>" + compName + "</b>, se le informa que tiene nuevas proformas firmadas. Puede acceder desde web con su usuario y contraseña";

                        cmSendMail SM = new cmSendMail();
                        string Emails = compMail.Trim();
                        string SmtpUser, SmtpPassword, SmtpServer, FromAddress;
                        SmtpUser = ""; SmtpPassword = ""; SmtpServer = ""; FromAddress = "";
                        int PORT = 0;

                        SmtpUser = SM.SelectNumericoDeParam(801, 0).Rows[0]["Texto"].ToString();
                        SmtpPassword = SM.SelectNumericoDeParam(801, 1).Rows[0]["Texto"].ToString();
                        DataTable dtemail = SM.SelectNumericoDeParam(801, 2);
                        SmtpServer = dtemail.Rows[0]["Texto"].ToString();
                        // The port goes through decimal so a stored value such as "25.0000"
                        // converts to 25.
                        PORT = System.Convert.ToInt32(System.Convert.ToDecimal(dtemail.Rows[0]["Numerico"].ToString()));
                        FromAddress = SM.SelectNumericoDeParam(801, 3).Rows[0]["Texto"].ToString();

                        string FromName = "CynoVo ML. Medicina Laboral";
                        string MessageSubject = "Aviso de envío de proformas firmadas";
                        string MessageBody = "<img src = 'https://www.medlab-portal.example/images/MedicinaLaboral.png' height = '56' width = '135' />" + "<br /><br /><span style='font-family: Verdana; font-size:18px;'>CynoVo ML. Medicina Laboral </span>" + "<br /><br /><span style='font-family: Verdana; font-size:14px;'>" + msg + "</span>";

                        string Status = "";
                        try
                        {
                            Status = SM.Send(Emails, FromAddress, FromName, MessageSubject, MessageBody, SmtpUser, SmtpPassword, SmtpServer, PORT);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("ERROR ENVIANDO MAILS. " + ex.Message, "CynoVo ML. Medicina Laboral", MessageBoxButton.OK, MessageBoxImage.Error);
                        }

                        // Status stays "" when Send threw, so this warning also appears after the
                        // error message above.
                        if (Status != "OK")
                        {
                            MessageBox.Show("eMail Status: " + Status, "CynoVo ML. Medicina Laboral", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }

                    }
                    else
                    {
                        // An unknown company code only shows a notice; signing results are not
                        // affected and the loop goes on.
                        MessageBox.Show("La Empresa Cod " + compCode1 + " no existe en la tabla secEmpresas. Debe comunicarlo, mientras tanto el proceso sigue su curso", "ENVIO DE AVISOS");
                    }
                }
            }
            #endregion

            Cant_Firmados = allFiles;
        }
        #endregion
        #endregion

        #region "OTROS OBJECTS"

        /// <summary>
        /// Leaves this page by navigating to Page_Principal.xaml through the page's
        /// NavigationService.
        /// </summary>
        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            Uri vUri = new Uri("Page_Principal.xaml", UriKind.Relative);
            this.NavigationService.Navigate(vUri);
        }
        /// <summary>
        /// Ends the whole application, not just this page.
        /// </summary>
        public void gfOut(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
        #endregion

    }


}
