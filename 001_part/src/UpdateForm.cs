/*
 * Checks a server feed for newer application versions, downloads each package, extracts it over
 * the program folder, then starts the launcher and exits. Load reads the local version record and
 * calls DoScan, which filters the feed into a queue that PreLoadVersions hands to DownLoadAsync.
 * Each download's completion calls DownLoadAsync again, so packages arrive one after another, and
 * successful ones go to _UnZipFileQueue. When nothing is left to download, UnZipLoadedFiles starts
 * a BackgroundWorker whose UpdateVersions extracts each package and appends a record to
 * _localVersion. On completion the record is saved if a download succeeded, then the launcher
 * starts. Most steps log a failure, show the error dialog and call Application.Exit.
 */
using autoUpd;
using Ionic.Zip;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;

public sealed partial class UpdateForm : Form
{
    private IContainer components;
    private ProgressBar progressBar;
    private Label labelDescription;
    private Label labelProgressPercent;
    private Label labelTitle;
    private PictureBox iconsImage;

    /// <summary>
    /// Items still to be downloaded; DownLoadAsync dequeues one per call.
    /// </summary>
    private Queue<VersionApp> _DownloadFileQueue = new Queue<VersionApp>();
    /// <summary>
    /// Feed items that passed DoScan's version filter; PreLoadVersions copies them into
    /// _DownloadFileQueue.
    /// </summary>
    private Queue<VersionApp> _DownloadLinkQueue = new Queue<VersionApp>();
    /// <summary>
    /// Items whose download finished without error, drained on the worker thread by UpdateVersions
    /// in download order.
    /// </summary>
    private Queue<VersionApp> _UnZipFileQueue = new Queue<VersionApp>();
    private BackgroundWorker _worker = new BackgroundWorker();
    /// <summary>
    /// Replaced in Load by the file contents, or by null when the file is missing, then extended by
    /// UpdateVersions before PL_RunWorkerCompleted saves it.
    /// </summary>
    private UpdateAppLocal _localVersion = new UpdateAppLocal();
    protected static readonly ILog Log = LogManager.GetLogger(typeof(Program));
    private Version LocalVerNumber = new Version("1.0.0.0");

    /// <summary>
    /// Starts unset and is set by UnZipLoadedFiles after the worker is started; the closing handler
    /// waits on it while the worker runs.
    /// </summary>
    private ManualResetEvent mEvent = new ManualResetEvent(false);

    private Version new_VerNumber = new Version("1.0.0.0");
    /// <summary>
    /// Folder of the running executable, filled in Load; downloads are saved to the same folder, so
    /// UpdateVersions finds the packages here.
    /// </summary>
    private string newPath = string.Empty;
    /// <summary>
    /// Number of the most recent successfully downloaded item.
    /// </summary>
    private Version VersionOnServer = new Version("1.0.0.0");

    /// <summary>
    /// Static guard so that a close request raised while the closing handler is already running,
    /// such as by its own Application.Exit, skips the prompt.
    /// </summary>
    private static bool _isClosing = true;

    /// <summary>
    /// Drag state shared by the handlers from AttachDragHandlers: whether the left button is held,
    /// the allowed range for the form's top-left corner, and the offset from cursor to form.
    /// </summary>
    private bool MouseIsDown;
    private Rectangle ScreenRectangle;
    private Point FormPoint;

    public UpdateForm()
    {
        try
        {
            this.InitializeComponent();
            this.progressBar.Value = 0;

            // Lets the borderless form be dragged by its title label.
            AttachDragHandlers(this.labelTitle, this);
            
            this._worker.WorkerReportsProgress = true;
            this._worker.WorkerSupportsCancellation = true;
            // DoWork runs on a pool thread; the other two events are raised back on the UI thread,
            // because the worker is started from it.
            this._worker.DoWork += new DoWorkEventHandler(this.PL_DoWork);
            this._worker.ProgressChanged += new ProgressChangedEventHandler(this.PL_ProgressChanged);
            this._worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.PL_RunWorkerCompleted);
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            AppErrorReporter.ShowError(ex);
            Application.Exit();
        }
    }

    /// <summary>
    /// Read when the window handle is created, so the added class style is in place from the first
    /// show.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // drop shadow
            cp.ClassStyle = cp.ClassStyle | 0x20000;
            return cp;
        }
    }

    /// <summary>
    /// Returns null when the info file is absent from the startup folder; a read or parse error is
    /// reported and the application is told to exit.
    /// </summary>
    public UpdateAppLocal LoadLocalUpdateInfo()
    {
        try
        {
            XmlSerializer serializer = new XmlSerializer(typeof(UpdateAppLocal));
            FileInfo info = new FileInfo(Application.StartupPath + @"\" + AppErrorReporter.UpdateInfoFileName);
            if (!info.Exists)
            {
                return null;
            }
            using (StreamReader reader = new StreamReader(info.FullName))
            {
                return (UpdateAppLocal)serializer.Deserialize(reader);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            AppErrorReporter.ShowError(ex);
            Application.Exit();
            return null;
        }
    }

    private void DoScan()
    {

        try
        {
            XmlSerializer serializer = new XmlSerializer(typeof(UpdateApp));
            using WebClient client = new WebClient();
            UpdateApp app = null;
            string s = string.Empty;
            try
            {
                s = client.DownloadString(AppErrorReporter.UpdateUrl).Trim();
                // An empty reply is retried once; if it is empty again, deserializing the empty
                // text fails and the outer handler reports it.
                if (string.IsNullOrEmpty(s))
                    s = client.DownloadString(AppErrorReporter.UpdateUrl).Trim();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                AppErrorReporter.ShowError(ex);
                Application.Exit();
                return;
            }

            // DTD processing is ignored and no resolver is set, so the feed cannot pull in
            // external entities or documents.
            using (TextReader reader = new StringReader(s))
            using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                app = (UpdateApp)serializer.Deserialize(xmlReader);
            }
            if (app != null)
            {
                foreach (VersionApp app2 in app.item)
                {
                    if ((LocalVerNumber.CompareTo(new_VerNumber) == 0) || ((LocalVerNumber.CompareTo(new_VerNumber) != 0) && (new Version(app2.number).CompareTo(LocalVerNumber) > 0)))
                    {
                        _DownloadLinkQueue.Enqueue(app2);
                    }
                }
                // If the feed deserializes to null, nothing is queued and no download starts.
                this.PreLoadVersions(_DownloadLinkQueue);
            }

        }
        catch (Exception ex)
        {
            Log.Error(ex);
            AppErrorReporter.ShowError(ex);
            Application.Exit();
        }
    }

    private void PreLoadVersions(IEnumerable<VersionApp> enmVersions)
    {
        try
        {
            foreach (VersionApp app in enmVersions)
            {
                _DownloadFileQueue.Enqueue(app);
            }
            this.labelDescription.Visible = true;
            this.labelProgressPercent.Visible = true;
            this.DownLoadAsync();

        }
        catch (Exception ex)
        {
            Log.Error(ex);
            AppErrorReporter.ShowError(ex);
            Application.Exit();
        }
    }

    private void DownLoadAsync()
    {
        try
        {
            if (this._DownloadFileQueue.Count > 0)
            {
                WebClient client = new WebClient();
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.WebClient_DownloadProgressChanged);
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(this.WebClient_DownloadFileCompleted);
                VersionApp item = this._DownloadFileQueue.Dequeue();
                string address = item.linkUrl;
                // Keeps the text after the last slash: a link ending in /files/pkg.zip gives
                // pkg.zip.
                string fileName = address.Substring(address.LastIndexOf("/") + 1, address.Length - address.LastIndexOf("/") - 1);
                // The item travels as user state so the completion handler knows which version
                // finished.
                client.DownloadFileAsync(new Uri(address), Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + @"\" + fileName, item);
            }
            else
            {
                // An empty queue, at the start or after the last download, moves on to extraction.
                this.UnZipLoadedFiles();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            AppErrorReporter.ShowError(ex);
            Application.Exit();
        }
    }

    private  void UnZipLoadedFiles()
    {
        try
        {
            labelProgressPercent.Visible = false;
            labelDescription.Text = "Ожидайте завершения установки";
            // The guard keeps a second start from throwing while the worker is busy.
            if (!this._worker.IsBusy)
            {
                this._worker.RunWorkerAsync();
            }
            this.mEvent.Set();               
        }
        catch (Exception ex)
        {
            Log.Error(ex);                
            // Rethrown to the caller, whose own handler reports it and exits.
            throw ex;
        }
    }

    private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
    {
        try
        {
            ((WebClient)sender).Dispose();
            // A failed download is dropped and the chain moves on to the next item.
            if ((e.Error == null) && (e.UserState != null))
            {
                VersionApp item = (VersionApp)e.UserState;
                _UnZipFileQueue.Enqueue(item);
                // The last successful download wins, so after the chain this holds the number of
                // the final item downloaded.
                VersionOnServer = new Version(item.number);
            }
            // Calling back into DownLoadAsync from the completion handler keeps downloads one at a
            // time.
            this.DownLoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            AppErrorReporter.ShowError(ex);
            Application.Exit();
        }
    }

   

    private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {
        try
        {
            double num = double.Parse(e.BytesReceived.ToString());
            double num2 = double.Parse(e.TotalBytesToReceive.ToString());
            // TotalBytesToReceive is -1 when the length is unknown, so the maximum falls back to
            // the bytes received: total 2000 with 500 received gives maximum 2000 and value 500,
            // while an unknown total with 500 received fills the bar.
            this.progressBar.Maximum = (int)Math.Max(e.TotalBytesToReceive, e.BytesReceived);
            // Before any bytes arrive the bar is shown full.
            if (num == 0.0)
            {
                this.progressBar.Value = this.progressBar.Maximum;
            }
            else
            {
                this.progressBar.Value = (int)num;
            }
            this.progressBar.Refresh();
            this.labelDescription.Text = "Загружается :";
            this.labelProgressPercent.Text = e.ProgressPercentage.ToString() + " % загружено";
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            AppErrorReporter.ShowError(ex);
            Application.Exit();
        }
    }

    private void PL_DoWork(object sender, DoWorkEventArgs e)
    {
        // Runs on the worker thread.
        this.UpdateVersions();
    }

    private void PL_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        if (new_VerNumber != VersionOnServer)
        {
           XmlSerializer serializer = new XmlSerializer(typeof(UpdateAppLocal));
           using (StreamWriter writer = new StreamWriter(newPath + @"\" + AppErrorReporter.UpdateInfoFileName))
           {
               serializer.Serialize(writer, _localVersion);
           }
        }

        // The launcher is started whether or not anything was extracted, and the updater then
        // exits.
        UpdateApplication();
        Application.Exit();
    }

    private void PL_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
    }       

    private void UpdateVersions()
    {
        try
        {
            // Items whose package is missing or carries the skip name are dequeued without a
            // record being added.
            while (this._UnZipFileQueue.Count > 0)
            {
                VersionApp item = this._UnZipFileQueue.Dequeue();
                string address = item.linkUrl;
                string fileName = address.Substring(address.LastIndexOf("/") + 1, address.Length - address.LastIndexOf("/") - 1);
                string zipToUnpack = newPath + @"\" + fileName;
                if (File.Exists(zipToUnpack) && (fileName != "SKIPPED_FILE_PLACEHOLDER"))
                {
                    // Packages extract into the startup folder, overwriting existing files.
                    if (this.Unzip(zipToUnpack, Application.StartupPath))
                    {
                        File.Delete(newPath + @"\" + fileName);
                        if (item.fileName != null)
                        {
                            foreach (string str4 in item.fileName)
                            {
                                FileInfo info = new FileInfo(newPath + @"\" + str4);
                            }
                        }
                    }
                    else
                    {
                        // A failed extraction is retried once after a ten-second pause.
                        Thread.Sleep(10000);
                        if (this.Unzip(zipToUnpack, Application.StartupPath))
                        {
                            File.Delete(newPath + @"\" + fileName);
                            if (item.fileName != null)
                            {
                                foreach (string str5 in item.fileName)
                                {
                                    FileInfo info2 = new FileInfo(newPath + @"\" + str5);
                                }
                            }
                        }
                        else
                        {
                            // Not extracted: the version stays unrecorded, so the next run tries it again.
                            continue;
                        }
                    }
                    // Each extracted package appends its number and today's short date, so its
                    // entry becomes the version Load reads next time; a new record is created when
                    // none was loaded.
                    if (_localVersion != null)
                    {
                        _localVersion.item.Add(new VersionAppLocal { number = item.number, dateModified = DateTime.Now.ToShortDateString() });
                    }
                    else
                    {
                        List<VersionAppLocal> list = new List<VersionAppLocal>();
                        list.Add(new VersionAppLocal { number = item.number, dateModified = DateTime.Now.ToShortDateString() });
                        _localVersion = new UpdateAppLocal();
                        _localVersion.item = list;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            AppErrorReporter.ShowError(ex);
            Application.Exit();
        }
    }

    private bool Unzip(string zipToUnpack, string unpackDirectory)
    {
        try
        {
            using (ZipFile file = ZipFile.Read(zipToUnpack))
            {
                // Every entry must land inside the program folder.
                string folder = Path.GetFullPath(unpackDirectory + Path.DirectorySeparatorChar);
                // Every entry is checked before anything is written, so one bad entry stops the
                // whole package.
                foreach (ZipEntry entry in file)
                {
                    // The folder ends with a separator, so a sibling such as App2 fails the prefix
                    // test for App, and an entry like ../x.dll resolves outside and is rejected.
                    if (!Path.GetFullPath(Path.Combine(folder, entry.FileName.Replace('\\', '/'))).StartsWith(folder))
                    {
                        // The catch below turns this into a false result.
                        throw new IOException("Zip entry outside the program folder: " + entry.FileName);
                    }
                }
                file.ExtractAll(unpackDirectory, ExtractExistingFileAction.OverwriteSilently);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            AppErrorReporter.ShowError(ex);
            Application.Exit();
            return false;
        }
    }

    private void UpdateApplication()
    {
            try
            {
                Process process = new Process();
                // A failure to start the launcher is shown but not logged.
                process.StartInfo.FileName = Application.StartupPath + @"\" + AppErrorReporter.LauncherFileName;                   
                process.Start();
            }
            catch (Exception ex)
            {
                AppErrorReporter.ShowError(ex);
                Application.Exit();
            }
    }

    public void AttachDragHandlers(Control CurrentControl0, Form FormToMove)
    {
       
        CurrentControl0.MouseDown += delegate(object CurrentControl, MouseEventArgs MousePointer)
        {
            if ((MousePointer.Button != System.Windows.Forms.MouseButtons.Left))
            {
                return;
            }
            this.MouseIsDown = true;
            // A rectangle of the form's size with its corner at the cursor minus the click point;
            // only its size is used next.
            var q =new Rectangle(System.Drawing.Point.Subtract(System.Windows.Forms.Cursor.Position, new Size(MousePointer.Location)), FormToMove.Size);
            // Allowed range for the form's top-left corner that keeps the whole form on the
            // working area: a 1920x1040 area at the origin and a 255x69 form allow left 0 to 1665
            // and top 0 to 971.
            this.ScreenRectangle = new Rectangle(SystemInformation.WorkingArea.Location, System.Drawing.Size.Subtract(SystemInformation.WorkingArea.Size, new Size(Math.Abs(q.Width), Math.Abs(q.Height))));
            // Added to the cursor on each move to give the new location, so the grabbed point
            // stays under the cursor.
            this.FormPoint = FormToMove.Location.Subtract(System.Windows.Forms.Cursor.Position);
        };
        CurrentControl0.MouseUp += delegate(object CurrentControl, MouseEventArgs MousePointer)
        {
            if ((MousePointer.Button != System.Windows.Forms.MouseButtons.Left))
            {
                return;
            }
            this.MouseIsDown = false;
        };
        CurrentControl0.MouseMove += delegate(object CurrentControl, MouseEventArgs MousePointer)
        {
            // Ignored unless the left button is held and a press on this control started the drag.
            if (((MousePointer.Button != System.Windows.Forms.MouseButtons.Left) | this.MouseIsDown == false))
            {
                return;
            }
            var t = Control.MousePosition;
            t.Offset(this.FormPoint);
            // Clamped to ScreenRectangle on both axes.
            FormToMove.Location = new Point(Math.Max(this.ScreenRectangle.Left, Math.Min(t.X, this.ScreenRectangle.Right)), Math.Max(this.ScreenRectangle.Top, Math.Min(t.Y, this.ScreenRectangle.Bottom)));
        };
        CurrentControl0.KeyDown += delegate(object CurrentControl, KeyEventArgs KeyPress)
        {
            if ((Keys.Left | Keys.Up | Keys.Right | Keys.Down).HasFlag(KeyPress.KeyCode))
            {
            };
        };
    }

    private void AutoUpdateForm_FormClosing(object sender, EventArgs e)
    {
        if (!_isClosing)
            return;
        _isClosing = false;
        if (_worker.IsBusy)
        {
            // Blocks the UI thread until mEvent is set; UnZipLoadedFiles sets it right after
            // starting the worker.
            mEvent.WaitOne();
        }
        if (MessageBox.Show(this, "Прервать обновление ПО ?", "Внимание!", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            if (_worker.WorkerSupportsCancellation)
            {
                // CancelAsync only raises the worker's cancellation request.
                _worker.CancelAsync();
            }
            Application.Exit();
        }
        else
        {
            // Declining sets the event again so a later close does not block.
            mEvent.Set();
        }
        // Re-armed so the next close request prompts again.
        _isClosing = true;
    }

    private void AutoUpdateForm_Load(object sender, EventArgs e)
    {
        try
        {
            List<UpdateAppLocal> list = new List<UpdateAppLocal>();
            _localVersion = LoadLocalUpdateInfo();
            if (_localVersion != null)
            {
                list.Add(_localVersion);
                //Only Last version
                foreach (VersionAppLocal appLocal in list[list.Count - 1].item)
                {
                    LocalVerNumber = new Version(appLocal.number);
                }
            }
            // Same folder that DownLoadAsync saves packages to.
            newPath = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);
            // Runs on the UI thread during Load, so the feed request blocks until it returns.
            DoScan();
        }
        catch (Exception ex)
        {
            Log.Error(ex);                
            AppErrorReporter.ShowError(ex);
            Application.Exit();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a borderless 255x69 window with a progress bar docked at the bottom and wires Load
    /// and FormClosing, so showing the form starts the update.
    /// </summary>
    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(UpdateForm));
        this.progressBar = new ProgressBar();
        this.labelDescription = new Label();
        this.labelProgressPercent = new Label();
        this.labelTitle = new Label();
        this.iconsImage = new PictureBox();
        ((System.ComponentModel.ISupportInitialize)(this.iconsImage)).BeginInit();
        this.SuspendLayout();            
        this.progressBar.Dock = DockStyle.Bottom;
        this.progressBar.Location = new Point(0, 59);
        this.progressBar.Name = "progressBar";
        this.progressBar.Size = new Size(255, 10);
        this.progressBar.TabIndex = 0;

       
        this.labelDescription.AutoEllipsis = true;
        this.labelDescription.BackColor = Color.Transparent;
        this.labelDescription.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
        this.labelDescription.ForeColor = Color.White;
        this.labelDescription.Location = new Point(66, 30);
        this.labelDescription.Name = "labelDescription";
        this.labelDescription.Size = new Size(146, 13);
        this.labelDescription.TabIndex = 8;
        this.labelDescription.Text = "description";
        this.labelDescription.TextAlign = ContentAlignment.MiddleLeft;

      
        this.labelProgressPercent.AutoSize = true;
        this.labelProgressPercent.ForeColor = Color.White;
        this.labelProgressPercent.Location = new Point(218, 30);
        this.labelProgressPercent.Name = "labelProgressPercent";
        this.labelProgressPercent.Size = new Size(10, 13);
        this.labelProgressPercent.TabIndex = 10;
        this.labelProgressPercent.Text = "%";

       
        this.labelTitle.AutoSize = true;
        this.labelTitle.BackColor = Color.Transparent;
        this.labelTitle.Font = new Font("Calibri", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
        this.labelTitle.ForeColor = Color.FromArgb(179, 124, 51);
        this.labelTitle.Location = new Point(62, 9);
        this.labelTitle.Name = "labelProduct";
        this.labelTitle.Size = new Size(96, 15);
        this.labelTitle.TabIndex = 11;
        this.labelTitle.Text = "Cirrus eCard";

       
        this.iconsImage.Image = ImageResources.GetProductImage();
        this.iconsImage.Location = new Point(3, 6);
        this.iconsImage.Name = "pictureBoxIcons";
        this.iconsImage.Size = new Size(56, 44);
        this.iconsImage.SizeMode = PictureBoxSizeMode.Zoom;
        this.iconsImage.TabIndex = 12;
        this.iconsImage.TabStop = false;
       
        this.BackColor = System.Drawing.Color.FromArgb(153, 178, 221);
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(255, 69);
        this.Controls.Add(this.iconsImage);
        this.Controls.Add(this.labelTitle);
        this.Controls.Add(this.labelProgressPercent);
        this.Controls.Add(this.labelDescription);
        this.Controls.Add(this.progressBar);           
        FormBorderStyle = FormBorderStyle.None;
        Icon = (Icon)resources.GetObject("$this.Icon");
        Name = "AutoUpdateForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "AutoUpdateForm";
        Load += new EventHandler(this.AutoUpdateForm_Load);
        FormClosing += new FormClosingEventHandler(this.AutoUpdateForm_FormClosing);
        ((System.ComponentModel.ISupportInitialize)(this.iconsImage)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();            
    }
}
