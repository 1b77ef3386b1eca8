/*
 * Lists the current user's MY certificate store, signs XML files with the chosen certificate, and
 * ends the process with the static result code. Main passes result to Environment.Exit after the
 * window closes, so each handler sets result before calling Close. FormSigner_Load parses the
 * command line into cmd, checks the call mode and an activation registry value, and fills the
 * list, with a duplicated certificate context in each item's Tag. Sign passes the selected context
 * to DSigHandler and signs the InFile/OutFile pair, each File entry of a request file, or both,
 * writing output in cmd.UseEncoding.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml;
using com.DraneBex.Security.CryptoAPI;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Resources;
using System.Reflection;
using Microsoft.Win32;
using System.Security.Cryptography.Xml;

namespace com.DraneBex.XML.DSig
{
    /// <summary>
    /// Certificate selection and signing form.
    /// </summary>
    public class FormSigner : System.Windows.Forms.Form
    {
        // Command Line Params
        private CmdParams cmd;
        // Args
        private string[] args;
        // return code; closing the window without signing counts as cancelled
        private static int result = 1;
        private System.Windows.Forms.ListView listViewCertificates;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ImageList imageListSmall;
        private System.Windows.Forms.Button buttonSign;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonDebug;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.StatusBar statusBar1;
        /// <summary>
        /// Shows the key provider of the selected certificate;
        /// listViewCertificates_SelectedIndexChanged fills it in.
        /// </summary>
        private System.Windows.Forms.StatusBarPanel statusBarPanel_CSP;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// cmd is not filled here but in FormSigner_Load, so anything that reads cmd must run after
        /// the form has loaded.
        /// </summary>
        public FormSigner()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// ControlBox is false, which removes the title-bar close box, so the window normally
        /// closes through Sign, Cancel or the Close calls in the handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.listViewCertificates = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.imageListSmall = new System.Windows.Forms.ImageList(this.components);
            this.buttonSign = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonDebug = new System.Windows.Forms.Button();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.statusBar1 = new System.Windows.Forms.StatusBar();
            this.statusBarPanel_CSP = new System.Windows.Forms.StatusBarPanel();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanel_CSP)).BeginInit();
            this.SuspendLayout();
            // 
            // listViewCertificates
            // 
            this.listViewCertificates.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                                this.columnHeader1,
                                                                                                this.columnHeader2});
            this.listViewCertificates.FullRowSelect = true;
            this.listViewCertificates.HideSelection = false;
            this.listViewCertificates.LabelWrap = false;
            this.listViewCertificates.Location = new System.Drawing.Point(8, 32);
            this.listViewCertificates.MultiSelect = false;
            this.listViewCertificates.Name = "listViewCertificates";
            this.listViewCertificates.Size = new System.Drawing.Size(712, 216);
            this.listViewCertificates.SmallImageList = this.imageListSmall;
            this.listViewCertificates.TabIndex = 0;
            this.listViewCertificates.View = System.Windows.Forms.View.Details;
            this.listViewCertificates.DoubleClick += new System.EventHandler(this.listViewCertificates_DoubleClick);
            this.listViewCertificates.SelectedIndexChanged += new System.EventHandler(this.listViewCertificates_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Субект";
            this.columnHeader1.Width = 354;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Издател";
            this.columnHeader2.Width = 354;
            // 
            // imageListSmall
            // 
            this.imageListSmall.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListSmall.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListSmall.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // buttonSign
            // 
            this.buttonSign.Location = new System.Drawing.Point(236, 264);
            this.buttonSign.Name = "buttonSign";
            this.buttonSign.Size = new System.Drawing.Size(136, 24);
            this.buttonSign.TabIndex = 1;
            this.buttonSign.Text = "Подписване";
            this.buttonSign.Click += new System.EventHandler(this.buttonSign_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(388, 264);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(136, 24);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Отказ";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonDebug
            // 
            this.buttonDebug.Location = new System.Drawing.Point(584, 264);
            this.buttonDebug.Name = "buttonDebug";
            this.buttonDebug.Size = new System.Drawing.Size(136, 23);
            this.buttonDebug.TabIndex = 3;
            this.buttonDebug.Text = "Debug";
            this.buttonDebug.Visible = false;
            this.buttonDebug.Click += new System.EventHandler(this.buttonDebug_Click);
            // 
            // linkLabel1
            // 
            this.linkLabel1.LinkArea = new System.Windows.Forms.LinkArea(0, 20);
            this.linkLabel1.LinkColor = System.Drawing.Color.Blue;
            this.linkLabel1.Location = new System.Drawing.Point(304, 8);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(120, 16);
            this.linkLabel1.TabIndex = 4;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "www.dsig-app.example";
            this.linkLabel1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.linkLabel1.VisitedLinkColor = System.Drawing.Color.Blue;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // statusBar1
            // 
            this.statusBar1.Location = new System.Drawing.Point(0, 295);
            this.statusBar1.Name = "statusBar1";
            this.statusBar1.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
                                                                                           this.statusBarPanel_CSP});
            this.statusBar1.ShowPanels = true;
            this.statusBar1.Size = new System.Drawing.Size(728, 22);
            this.statusBar1.SizingGrip = false;
            this.statusBar1.TabIndex = 5;
            // 
            // statusBarPanel_CSP
            // 
            this.statusBarPanel_CSP.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.statusBarPanel_CSP.Width = 728;
            // 
            // FormSigner
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(728, 317);
            this.ControlBox = false;
            this.Controls.Add(this.statusBar1);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.buttonDebug);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonSign);
            this.Controls.Add(this.listViewCertificates);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSigner";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Избор на сертификат";
            this.Load += new System.EventHandler(this.FormSigner_Load);
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanel_CSP)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main() 
        {
            // Application.Run blocks until the form closes. result is read only afterwards and
            // keeps its initial value 1 unless a handler changed it.
            Application.EnableVisualStyles();
            Application.Run(new FormSigner());
            Environment.Exit(result);
        }

        /// <summary>
        /// Loads cmd.WorkDir + cmd.RequestFile by plain concatenation and returns the root's direct
        /// File children, or an empty list if there are none. On any load error it shows the
        /// message, sets result to -300, closes the form and returns null. The caller must stop on
        /// null.
        /// </summary>
        private XmlNodeList LoadRequestFiles()
        {
            //
            // Load the request file
            //
            XmlDocument xmlDom = new XmlDocument();
            xmlDom.PreserveWhitespace = false;  

            try
            {
                xmlDom.Load(cmd.WorkDir + cmd.RequestFile);
            }
            catch(XmlException e)
            {
                MessageBox.Show(e.Message, "Invalid process call!");
                result = -300;
                this.Close();
                return null;
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message, "Invalid process call!");
                result = -300;
                this.Close();
                return null;
            }
            
            XmlNode xmlRoot = xmlDom.DocumentElement;
            XmlNodeList xmlFilesNS = xmlRoot.SelectNodes("File");

            return xmlFilesNS;
        }

        /// <summary>
        /// Encodes the whole string with cmd.UseEncoding, flushing the encoder state, and writes
        /// only those bytes, so no preamble is added. FileMode.Create truncates an existing file.
        /// </summary>
        private void WriteXMLString(string xmlString, string Fname)
        {
            char[] chars = xmlString.ToCharArray();
            Encoding enc = cmd.UseEncoding;
            System.Text.Encoder encoder = enc.GetEncoder();
            byte[] dataBuffer = new byte[encoder.GetByteCount(chars, 0, chars.Length, true)];
            encoder.GetBytes(chars, 0, chars.Length, dataBuffer, 0, true);

            FileStream fs = new FileStream(Fname, FileMode.Create);
            fs.Write(dataBuffer,0, dataBuffer.Length);
            fs.Close();
        }

        /// <summary>
        /// Resolves WorkDir + fileName and returns null unless the full path lies under the
        /// resolved work directory; an empty WorkDir means the current directory. The separator
        /// appended to baseDir stops a sibling folder from matching: base "C:\w\" rejects
        /// "C:\w2\a.xml". WorkDir must end in a separator, because WorkDir "C:\w" with "a.xml"
        /// gives "C:\wa.xml", which fails the check.
        /// </summary>
        private string GetWorkDirPath(string fileName)
        {
            string workDir = cmd.WorkDir == null ? "" : cmd.WorkDir;
            string baseDir = Path.GetFullPath(workDir.Length == 0 ? "." : workDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(workDir + fileName);
            if(!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                return null;
            return fullPath;
        }

        // PropertyName="CN="
        private string GetCertificateProperty(string PropertyName, string Data)
        {
            string separatorString = ",";
            string resultString = "";

            string[] tmpStrings = Data.Split(separatorString.ToCharArray());
            foreach(string tmpStr in tmpStrings)
            {
                if(tmpStr.Trim().StartsWith(PropertyName))
                {
                    resultString = tmpStr.Trim().Substring(PropertyName.Length);
                    break;
                }
            }

            return resultString;
        }

        /// <summary>
        /// Builds the resource name as the assembly's simple name + "." + IconName. Any failure,
        /// such as a missing resource, shows a message box and returns null.
        /// </summary>
        private Icon GetIconResourse(string IconName)
        {
            Icon ResourseIcon = null;
            Stream stream = null;
            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                string ns = a.GetName().Name;
                // Namespaces are case sensitive
                ns = ns  + "." + IconName;
                // Load icon from "this" compilation unit!! 
                stream = this.GetType().Assembly.GetManifestResourceStream(ns);
                ResourseIcon = new Icon(stream);
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message);
            }
            finally
            {
                if(stream != null)
                    stream.Close();
            }
            return ResourseIcon;  
        }

        /// <summary>
        /// Uses the usual two-call pattern: it first asks for the size of the key provider info
        /// property, then allocates that size and reads it. It returns "" when the property is
        /// absent, its size is 0 or the second read fails.
        /// </summary>
        private string GetCSPName(IntPtr pCertContext)
        {
            string provName="";
            uint dataSize = 0;
            bool gotProperty = Crypt32.CertGetCertificateContextProperty(pCertContext, 
                CryptoAPIConstants.CERT_KEY_PROV_INFO_PROP_ID, 
                IntPtr.Zero, ref dataSize);      

            // A failed size query means the certificate has no key provider info, so the name
            // stays empty.
            if(!gotProperty)
            {
                // Just return
                dataSize = 4;
                // Allocate memory.
                IntPtr pvDataInit = Marshal.AllocHGlobal(new IntPtr(dataSize));
                gotProperty = Crypt32.CertGetCertificateContextProperty(pCertContext, 
                    CryptoAPIConstants.CERT_KEY_PROV_INFO_PROP_ID, 
                    pvDataInit, 
                    ref dataSize);
                Marshal.FreeHGlobal(pvDataInit);
                return provName;
            }
            else if(dataSize!=0)
            {
                // Allocate memory.
                IntPtr pvData = Marshal.AllocHGlobal((int)dataSize);
                // Call CertGetCertificateContextProperty a second time to 
                // obtain the provider info;
                gotProperty = Crypt32.CertGetCertificateContextProperty(pCertContext,
                    CryptoAPIConstants.CERT_KEY_PROV_INFO_PROP_ID, 
                    pvData, 
                    ref dataSize);

                if(!gotProperty)
                {
                    Marshal.FreeHGlobal(pvData);
                }
                else
                {
                    // pwszProvName is the second field of CRYPT_KEY_PROV_INFO, one pointer in.
                    provName = Marshal.PtrToStringUni(Marshal.ReadIntPtr(pvData, IntPtr.Size));
                    // PtrToStringUni has already copied the name into a managed string, so the
                    // native buffer can be freed.
                    Marshal.FreeHGlobal(pvData);
                }
            }
            return provName;
        }



        /// <summary>
        /// Each item's Tag holds a duplicated certificate context boxed as IntPtr. The other handlers
        /// unbox it with that exact type.
        /// </summary>
        private void EnumCertificatesInStore(string StoreName)
        {
            listViewCertificates.Items.Clear();
            // Open the desired store.
            IntPtr storeHandle = CAPIFunctions.CertOpenSystemStore(IntPtr.Zero, StoreName);
            // If the store cannot be opened, the list stays empty.
            if(storeHandle == IntPtr.Zero)
            {
                MessageBox.Show("CertOpenSystemStore failed: " + Marshal.GetLastWin32Error().ToString());
                return;
            }
            //
            // Enumerate the certificates and display them in the list.
            // This only reports certificates that exist, not those that may
            // be at a lower level.
            //
            IntPtr certHandle = Crypt32.CertEnumCertificatesInStore(storeHandle, IntPtr.Zero);
            string SubjectCommonName;
            string IssuerCommonName;
            ListViewItem item1;
            X509Certificate x509;
            // Each call to CertEnumCertificatesInStore releases the context passed in and returns
            // the next one, ending with IntPtr.Zero. The enumerated handle therefore cannot be
            // kept, and the item's Tag holds its own duplicate.
            while (certHandle != IntPtr.Zero)
            {
                // Convert the void memory pointer to a X509Certificate object. 
                x509 = SignerCertificate.CertificateFromContext(certHandle);
                SubjectCommonName = GetCertificateProperty("CN=", x509.Subject);
                IssuerCommonName = GetCertificateProperty("CN=", x509.Issuer);
                item1 = listViewCertificates.Items.Add(SubjectCommonName);
                item1.SubItems.Add(IssuerCommonName);
                // Duplicate and Store Certificate Context
                item1.Tag = Crypt32.CertDuplicateCertificateContext(certHandle);
                // Get Next
                certHandle = Crypt32.CertEnumCertificatesInStore(storeHandle, certHandle);
                // Index 0 is the certificate icon that FormSigner_Load adds before it calls this
                // method.
                item1.ImageIndex = 0;
            }
        }

        /// <summary>
        /// The icons are added first so that list items can refer to image 0. Outside debug mode,
        /// the call must give both InFile and OutFile or a RequestFile, or the form closes with
        /// result -100. In debug mode the same gap only disables Sign and shows the Debug button.
        /// </summary>
        private void FormSigner_Load(object sender, System.EventArgs e)
        {
            // Links
            linkLabel1.Links[0].LinkData = "www.dsig-app.example";
            // Icons
            listViewCertificates.SmallImageList.Images.Add(GetIconResourse("Resourse.Certificate.ico"));
            Icon = GetIconResourse("Resourse.App.ico");
            // Set command line params
            args = Environment.GetCommandLineArgs();
            cmd = CmdParamsParser.Parse(args);
            //
            // Debug mode handling
            //
            if(cmd.Debug == true)
            {
                buttonDebug.Visible = true;
                if((cmd.InFile == null || cmd.OutFile == null) && cmd.RequestFile == null)
                {
                    buttonSign.Enabled = false;
                }
            }
            else
            {
                if(cmd.InFile == null || cmd.OutFile == null)
                {
                    if(cmd.RequestFile == null)
                    {
                        MessageBox.Show("Invalid process call!");
                        result = -100;
                        Close();
                        return;
                    }
                }
            }
            //
            // Check if the appication is activated.
            // Exit if not.
            //
            string AppActivationKey;
            // Looks under HKLM first and then HKCU. Sign is disabled if neither key exists or the
            // key has no ActivationKey value; only the value's presence is checked, and the list
            // is still filled.
            RegistryKey LocalMachine = Registry.LocalMachine;
            RegistryKey rKey =  LocalMachine.OpenSubKey(@"SOFTWARE\DraneBex\AlphaAgent");
            if(rKey == null)
            {
                RegistryKey CurrentUser = Registry.CurrentUser;
                rKey =  CurrentUser.OpenSubKey(@"SOFTWARE\DraneBex\AlphaAgent");
            }
            if(rKey == null)
            {
                buttonSign.Enabled = false;
            }
            else
            {
                AppActivationKey = (string)rKey.GetValue("ActivationKey");
                if(AppActivationKey == null)
                {
                    buttonSign.Enabled = false;
                }
            }

            //
            // List the available certificates
            //
            EnumCertificatesInStore("MY");
        }

        /// <summary>
        /// 1 is the same code that Main returns when the window closes without signing.
        /// </summary>
        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            result = 1;
            Close();
        }

        /// <summary>
        /// One click can sign both the direct pair and every request entry, in that order. Any
        /// failure sets -200 and returns without closing, so the user can pick another certificate;
        /// files already written stay on disk. Only full success sets 0 and closes.
        /// </summary>
        private void buttonSign_Click(object sender, System.EventArgs e)
        {
            if(listViewCertificates.SelectedItems.Count == 0)
            {
                MessageBox.Show("Моля изберете сертификат.", "Грешка");
                return;
            }
            DSigHandler dSig = new DSigHandler(cmd);
            string ErrorString = "";

            // Get selected certificate
            IntPtr CertContext = (IntPtr)listViewCertificates.SelectedItems[0].Tag;
            // Set the certificate to DSigHandler
            dSig.SetCertificateContext(CertContext);

            // InFile and OutFile are joined to WorkDir by plain concatenation. ErrorString is read
            // only when CreateSignedXML returns "".
            if(cmd.InFile != null && cmd.OutFile != null)
            {
                string signedXMLContent = dSig.CreateSignedXML(0, cmd.WorkDir + cmd.InFile, "Избор на сертификат", "Моля изберете сертификат", ref ErrorString);
                if(signedXMLContent == "")
                {
                    MessageBox.Show(ErrorString, "Грешка");
                    result = -200;
                    return;
                }
                this.WriteXMLString(signedXMLContent, cmd.WorkDir + cmd.OutFile);
            }

            if(cmd.RequestFile != null)
            {
                
                XmlNodeList xmlFilesNS = this.LoadRequestFiles();
                if(xmlFilesNS != null)
                {
                    foreach(XmlNode xmlFileNS in xmlFilesNS)
                    {
                        // Each entry's in and out text goes through GetWorkDirPath. A path that
                        // resolves outside the work directory stops the whole run at that entry,
                        // after earlier entries have been written.
                        string inPath = GetWorkDirPath(xmlFileNS.SelectSingleNode("in").InnerText);
                        string outPath = GetWorkDirPath(xmlFileNS.SelectSingleNode("out").InnerText);
                        if(inPath == null || outPath == null)
                        {
                            MessageBox.Show("Invalid process call!", "Грешка");
                            result = -200;
                            return;
                        }
                        string signedXMLContent = dSig.CreateSignedXML(0, inPath, "Избор на сертификат", "Моля изберете сертификат", ref ErrorString);
                        if(signedXMLContent == "")
                        {
                            MessageBox.Show(ErrorString, "Грешка");
                            result = -200;
                            return;
                        }
                        this.WriteXMLString(signedXMLContent, outPath);
                    }
                }
                else
                {
                    // LoadRequestFiles has set -300 and closed the form.
                    return;
                }
            }
            result = 0;
            this.Close();
        }

        /// <summary>
        /// Environment.GetCommandLineArgs puts the program path first, so the first line shown is
        /// the executable.
        /// </summary>
        private void buttonDebug_Click(object sender, System.EventArgs e)
        {
            string argList = "";
            foreach(string arg in args)
            {
                argList += arg + "\r\n";
            }
            MessageBox.Show(argList, "Debug info");
        }

        /// <summary>
        /// Only link data that starts with "www" is handed to the shell. FormSigner_Load sets that
        /// data on the first link.
        /// </summary>
        private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            // Send the URL to the operating system.
            string link = e.Link.LinkData as string;
            if (link != null)
                if (link.StartsWith("www"))
                    System.Diagnostics.Process.Start(link);
        }

        /// <summary>
        /// Shows the selected certificate's provider name in the status bar, followed by the
        /// provider's "Image Path" from the registry's default provider entry when one exists. The
        /// panel is cleared to "" when the certificate has no provider info.
        /// </summary>
        private void listViewCertificates_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Calculate CSP and Show it...
            if(listViewCertificates.SelectedItems.Count > 0)
            {
                string ProviderName;
                IntPtr CertContext = (IntPtr)listViewCertificates.SelectedItems[0].Tag;
                ProviderName = GetCSPName(CertContext);
                if(ProviderName != "")
                {
                    string imagePath;
                    RegistryKey LocalMachine = Registry.LocalMachine;
                    RegistryKey rKey =  LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\" + ProviderName);
                    if(rKey != null)
                    {
                        imagePath = (string)rKey.GetValue("Image Path");
                        rKey.Close();
                        ProviderName += " ( " + imagePath + " )";
                    }
                }
                statusBar1.Panels[0].Text = ProviderName;
            }
        }

        /// <summary>
        /// Opens the system certificate view dialog for the item's stored context, owned by this
        /// window so it stays in front of it.
        /// </summary>
        private void listViewCertificates_DoubleClick(object sender, System.EventArgs e)
        {
            if(listViewCertificates.SelectedItems.Count > 0)
            {
                // Get Cert Context
                IntPtr CertContext = (IntPtr)listViewCertificates.SelectedItems[0].Tag;
                // Call dialog to see cert chain
                CAPIFunctions.CryptUIDlgViewContext(CryptoAPIConstants.CERT_STORE_CERTIFICATE_CONTEXT,
                    CertContext,
                    this.Handle,
                    "Описание на сертификата",
                    0,
                    IntPtr.Zero);
            }
        }
    }
}
