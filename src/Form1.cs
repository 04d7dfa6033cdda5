/*
 * Lets a user pick a project file or assembly, shows its reference tree and project files, and
 * copies its output plus referenced GAC and COM files into an install folder under BasePath. Go
 * has ReadProject build the reference and file XML, writes that XML to Rel.xml and Files.xml in
 * the current directory, then reads it back with XPath to fill the tree. Create Install starts
 * disabled, is enabled only by Go, and rereads Rel.xml, so Go must run first. Data separately
 * reads install destinations and install requests from the SQL Server database named by the
 * ConnectionString setting.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using Interop.COMAdmin;
using System.IO;
using System.Data;
using System.Data.SqlClient;

namespace ZaldeVik
{
	/// <summary>
	/// Holds one install destination's id and name, as read from Inst_InstallDest; both fields are
	/// fixed once built.
	/// </summary>
	public class ServersData
	{
		public readonly string Name;
		public readonly int ID;
		public ServersData( int id, string name){
			Name = name;
			ID = id;
		}
	}

	public class Data
	{

		public Data()
		{
		}

		/// <summary>
		/// Keys are 0-based row positions in reader order, not the ID_ID values; rows (A,7) and
		/// (B,9) give {0:(7,A), 1:(9,B)}. Column 0 is the name and column 1 the id, hence the
		/// swapped constructor arguments. No rows gives an empty table.
		/// </summary>
		public Hashtable GetDests()
		{
			Hashtable ht = new Hashtable();
			using(SqlConnection sqlConnection = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"]))
			{
				sqlConnection.Open();

				SqlCommand command = new SqlCommand("SELECT ID_NAME, ID_ID FROM Inst_InstallDest", sqlConnection);

				System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();

				ServersData svd;
				int i = 0;
				while(reader.Read()){
					svd = new ServersData((int)(reader.GetSqlInt32(1)), (string) reader.GetSqlString(0));
					ht.Add (i, svd);
					i++;
				}
				reader.Close();
				sqlConnection.Close();
			}
			return ht;

		}

		/// <summary>
		/// Returns the trimmed server names for the given destination id, or an empty list when it
		/// has none.
		/// </summary>
		public ArrayList GetDestServers(int ServerID)
		{
			ArrayList al = new ArrayList();
			using(SqlConnection sqlConnection = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"]))
			{
				sqlConnection.Open();

				SqlCommand command = new SqlCommand("SELECT DS_SERVER_NAME FROM dbo.Inst_DestServers WHERE"
					+ "(DS_ID_ID =" + Convert.ToString( ServerID ) + ")",sqlConnection);

				System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();

				while(reader.Read()){
					al.Add(((string) reader.GetSqlString(0)).Trim());
				}
				reader.Close();
				sqlConnection.Close();
			}

			return al;

		}

		/// <summary>
		/// ExecuteScalar yields null when no row matches all three conditions, which leaves the
		/// result false. A null GUID or InstID is sent as an empty string.
		/// </summary>
		public bool IsActionValid( string GUID, string InstID, int DestId)
		{
			bool ret = false;
			using(SqlConnection sqlConnection = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"]))
			{
				sqlConnection.Open();
				SqlCommand command = new SqlCommand(
					"SELECT  IR_REQ_ID FROM Inst_InstallRequest WHERE (IR_341_NUM = @InstID"
					+ ") and IR_REQ_ID = @GUID and IR_DEST =" + DestId.ToString(), sqlConnection);
				command.Parameters.AddWithValue("@InstID", (object)InstID ?? "");
				command.Parameters.AddWithValue("@GUID", (object)GUID ?? "");
				string Res = (string) command.ExecuteScalar();
				if(Res != null){ ret = true;}
				sqlConnection.Close();
			}
			return ret;
		}

		/// <summary>
		/// Removes every request row carrying this id; a null id is sent as an empty string.
		/// </summary>
		public void DelInstallData(string GUID)
		{


			using(SqlConnection sqlConnection = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"]))
			{
				sqlConnection.Open();

				SqlCommand command = new SqlCommand(
					"delete FROM Inst_InstallRequest WHERE IR_REQ_ID = @GUID", sqlConnection);
				command.Parameters.AddWithValue("@GUID", (object)GUID ?? "");
				command.ExecuteNonQuery();
				sqlConnection.Close();
			}


		}



	}


	public class Form1 : System.Windows.Forms.Form
	{

		/// <summary>
		/// Read once at construction. btnInstall_Click appends the program name straight onto it,
		/// so it must end with a path separator.
		/// </summary>
		private string BasePath = System.Configuration.ConfigurationSettings.AppSettings["BasePath"];
		/// <summary>
		/// RefsXml is set by FillTree; FilesXML is set only when GetFiles returned a non-empty
		/// list, and CraeteInstallMetaData copies Files.xml only when it is set.
		/// </summary>
		private string RefsXml = "";
		private string FilesXML = "";
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Button btnFind;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button btnGo;
		private System.Windows.Forms.TreeView treeView1;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.PictureBox pictureBox3;
		private System.Windows.Forms.PictureBox pictureBox4;
		private System.Windows.Forms.Button btnInstall;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.CheckBox chkAllLevel;
		private System.Windows.Forms.ImageList imageList1;

		public Form1()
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
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.btnFind = new System.Windows.Forms.Button();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.btnGo = new System.Windows.Forms.Button();
			this.treeView1 = new System.Windows.Forms.TreeView();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.pictureBox3 = new System.Windows.Forms.PictureBox();
			this.pictureBox4 = new System.Windows.Forms.PictureBox();
			this.btnInstall = new System.Windows.Forms.Button();
			this.chkAllLevel = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.Filter = " DLLs|*.dll| vb|*.vbproj| c#|*.csproj| EXE|*.exe";
			// 
			// btnFind
			// 
			this.btnFind.Location = new System.Drawing.Point(0, 8);
			this.btnFind.Name = "btnFind";
			this.btnFind.Size = new System.Drawing.Size(48, 24);
			this.btnFind.TabIndex = 0;
			this.btnFind.Text = "Find";
			this.btnFind.Click += new System.EventHandler(this.btnFind_Click);
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(48, 8);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(608, 20);
			this.textBox1.TabIndex = 1;
			this.textBox1.Text = "";
			// 
			// btnGo
			// 
			this.btnGo.Location = new System.Drawing.Point(672, 8);
			this.btnGo.Name = "btnGo";
			this.btnGo.Size = new System.Drawing.Size(152, 32);
			this.btnGo.TabIndex = 2;
			this.btnGo.Text = "Go";
			this.btnGo.Click += new System.EventHandler(this.btnGo_Click);
			// 
			// treeView1
			// 
			this.treeView1.ImageList = this.imageList1;
			this.treeView1.Location = new System.Drawing.Point(24, 64);
			this.treeView1.Name = "treeView1";
			this.treeView1.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
																																					new System.Windows.Forms.TreeNode("Node0")
																																				});
			this.treeView1.Size = new System.Drawing.Size(800, 680);
			this.treeView1.TabIndex = 3;
			// 
			// imageList1
			// 
			this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imageList1.ImageSize = new System.Drawing.Size(32, 32);
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Location = new System.Drawing.Point(848, 64);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(32, 32);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox1.TabIndex = 4;
			this.pictureBox1.TabStop = false;
			// 
			// pictureBox2
			// 
			this.pictureBox2.Location = new System.Drawing.Point(848, 104);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(32, 32);
			this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox2.TabIndex = 5;
			this.pictureBox2.TabStop = false;
			// 
			// pictureBox3
			// 
			this.pictureBox3.Location = new System.Drawing.Point(848, 144);
			this.pictureBox3.Name = "pictureBox3";
			this.pictureBox3.Size = new System.Drawing.Size(32, 32);
			this.pictureBox3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox3.TabIndex = 6;
			this.pictureBox3.TabStop = false;
			// 
			// pictureBox4
			// 
			this.pictureBox4.Location = new System.Drawing.Point(848, 184);
			this.pictureBox4.Name = "pictureBox4";
			this.pictureBox4.Size = new System.Drawing.Size(32, 32);
			this.pictureBox4.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox4.TabIndex = 7;
			this.pictureBox4.TabStop = false;
			// 
			// btnInstall
			// 
			this.btnInstall.Enabled = false;
			this.btnInstall.Location = new System.Drawing.Point(832, 8);
			this.btnInstall.Name = "btnInstall";
			this.btnInstall.Size = new System.Drawing.Size(128, 32);
			this.btnInstall.TabIndex = 8;
			this.btnInstall.Text = "Create Install";
			this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
			// 
			// chkAllLevel
			// 
			this.chkAllLevel.Location = new System.Drawing.Point(48, 40);
			this.chkAllLevel.Name = "chkAllLevel";
			this.chkAllLevel.TabIndex = 9;
			this.chkAllLevel.Text = "All Levels";
			this.chkAllLevel.Size = new System.Drawing.Size(288, 16);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(968, 746);
			this.Controls.Add(this.chkAllLevel);
			this.Controls.Add(this.btnInstall);
			this.Controls.Add(this.pictureBox4);
			this.Controls.Add(this.pictureBox3);
			this.Controls.Add(this.pictureBox2);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.treeView1);
			this.Controls.Add(this.btnGo);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.btnFind);
			this.Name = "Form1";
			this.Text = "Project/Assembly Analyzer v1.1";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
		#endregion


		/// <summary>
		/// Windows Forms and its file dialog need a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}




		private void btnFind_Click(object sender, System.EventArgs e)
		{
			openFileDialog1.ShowDialog();
			textBox1.Text = openFileDialog1.FileName;

		}

		private void btnGo_Click(object sender, System.EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			treeView1.Nodes.Clear();
			// This root at index 0 is where FillTree and FillTreeWithFiles attach their nodes, so
			// it must exist before either runs.
			treeView1.Nodes.Add(textBox1.Text);
			string XMLString = "";
			ReadProject oProject = new ReadProject(textBox1.Text, chkAllLevel.Checked);
			XMLString = oProject.GetReferencToFile();
			// Append Root Level
			XMLString = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" + XMLString;
			FillTree(XMLString);
			treeView1.Nodes[0].Expand();
			// GetFiles returns an empty string for a .dll or .exe, which adds no Files node.
			FillTreeWithFiles(oProject.GetFiles(textBox1.Text));
			btnInstall.Enabled = true;
			this.Cursor = Cursors.Default;
		}

		/// <summary>
		/// Files.xml is written before the empty check, so an empty list still overwrites the file.
		/// The navigator moves from the root to &lt;Files&gt; and then to its first &lt;File&gt;;
		/// the loop walks that element and its siblings.
		/// </summary>
		private void FillTreeWithFiles(string Files)
		{
			//Write Xml File to disk
			StreamWriter sw = File.CreateText(System.Environment.CurrentDirectory + @"\Files.xml");
			sw.Write(Files);
			sw.Flush();
			sw.Close();

			if(Files == "") return;
			FilesXML = System.Environment.CurrentDirectory + @"\Files.xml";

			XPathDocument xpd = new XPathDocument(System.Environment.CurrentDirectory + @"\Files.xml");
			XPathNavigator xpn = xpd.CreateNavigator();
			xpn.MoveToRoot();
			xpn.MoveToFirstChild();
			xpn.MoveToFirstChild();

			// Add a node which hold' the current files
			TreeNode tFiles = new TreeNode();
			tFiles.Text = "Files";
			// Indexes refer to imageList1; every file node uses image 4.
			tFiles.ImageIndex = 4;

			do
			{
				TreeNode tNode = new TreeNode();
				tNode.Text = xpn.GetAttribute("path", "");
				tNode.ImageIndex = 4;
				if(xpn.GetAttribute("exist", "") == "false" )
				{
					tNode.BackColor = Color.Red;
				}
				else
				{
					tNode.BackColor = Color.LightGreen;
				}
				tFiles.Nodes.Add(tNode);
			}
			while( xpn.MoveToNext() );

			// Add Files Node to Root Level
			treeView1.Nodes[0].Nodes.Add(tFiles);
		}



		/// <summary>
		/// The file is left on disk because CopySharedFiles and CraeteInstallMetaData reread it
		/// after the tree is built.
		/// </summary>
		private void FillTree(string Refs)
		{
			//Write Xml File to disk
			StreamWriter sw = File.CreateText(System.Environment.CurrentDirectory + @"\Rel.xml");
			sw.Write(Refs);
			sw.Flush();
			sw.Close();
			RefsXml = System.Environment.CurrentDirectory + @"\Rel.xml";

			XPathDocument xpd = new XPathDocument(System.Environment.CurrentDirectory + @"\Rel.xml");
			XPathNavigator xpn = xpd.CreateNavigator();
			xpn.MoveToRoot();
			// Moves down to REFS and then its first REF. An assembly with no kept references
			// leaves REFS empty, and adds no node.
			xpn.MoveToFirstChild();
			if(xpn.MoveToFirstChild())
				AddNodes(treeView1.Nodes[0], xpn);
		}

		/// <summary>
		/// Adds the navigator's current REF and each following sibling under oCurNode. A nested REF
		/// lists the references of its parent, so the method recurses into it, then MoveToParent
		/// puts the navigator back on the parent so MoveToNext continues along the same level. For
		/// REF A holding REF B, followed by REF C: A is added, B goes under A, then C is added next
		/// to A.
		/// </summary>
		private void AddNodes(TreeNode oCurNode, XPathNavigator oPath)
		{
			do
			{
				TreeNode tNode = new TreeNode();
				tNode.Text = oPath.GetAttribute("fullname", "");
				if(oPath.GetAttribute("exist", "") == "false" )
				{
					tNode.BackColor = Color.Red;
				}
				else
				{
					tNode.BackColor = Color.LightGreen;
				}
				// The location code picks the image; NON matches no case and keeps the default
				// image index.
				switch( oPath.GetAttribute("loc", ""))
				{
					case "GAC":
						tNode.ImageIndex = 2;
						tNode.SelectedImageIndex = 2;
						break;
					case "COR":
						tNode.ImageIndex = 3;
						tNode.SelectedImageIndex = 3;
						break;
					case "BIN":
						tNode.ImageIndex = 0;
						tNode.SelectedImageIndex = 0;
						break;
					case "COM":
						tNode.ImageIndex = 1;
						tNode.SelectedImageIndex = 1;
						break;
				}
				oCurNode.Nodes.Add(tNode);

				if(oPath.HasChildren)
				{
					oPath.MoveToFirstChild();
					AddNodes(tNode, oPath);
					oPath.MoveToParent();				
				}
			}
			while( oPath.MoveToNext() );
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
		}

		private void btnInstall_Click(object sender, System.EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			// With BasePath "D:\Inst\" and "C:\src\App\App.csproj", this gives "D:\Inst\App\".
			string InstallDir = BasePath + Path.GetFileNameWithoutExtension(textBox1.Text) + @"\";
			Directory.CreateDirectory(InstallDir);
			// The program is a project's bin folder, or the folder that holds a .dll or .exe
			string SourceDir = Path.GetDirectoryName(textBox1.Text) + Path.DirectorySeparatorChar;
			// For "C:\src\App\App.csproj" the source becomes "C:\src\App\bin\"; for a .dll or .exe
			// it stays the file's own folder.
			if(textBox1.Text.ToLower().IndexOf(".dll") == -1 && textBox1.Text.ToLower().IndexOf(".exe") == -1)
				SourceDir += "bin" + Path.DirectorySeparatorChar;
			// The build output is copied first, then the GAC and COM references found in Rel.xml
			// overwrite any same-named files, then the XML metadata is added.
			CopyDirContent(SourceDir, InstallDir);
			CopySharedFiles("GAC", InstallDir);
			CopySharedFiles("COM", InstallDir);
			CraeteInstallMetaData(InstallDir);
			this.Cursor = Cursors.Default;
		}

		private void CraeteInstallMetaData(string DestDir)
		{
			// Existing copies are overwritten. RefsXml is set because this button is enabled only
			// after Go has run FillTree.
			File.Copy(RefsXml, DestDir + "Rel.xml", true);
			if(FilesXML != "")
				File.Copy(FilesXML, DestDir + "Files.xml", true);
		}


		/// <summary>
		/// Both paths must end with a separator because names are appended to them directly. A
		/// read-only file throws and stops the copy, leaving files already copied in place. Each
		/// subfolder's name is what follows sourceDir in the path returned by GetDirectories, so
		/// that path has to begin with sourceDir exactly.
		/// </summary>
		private void CopyDirContent(string sourceDir, string destDir )
		{
			// Copy all files from sourceDir to destDir
			string[] SourceEntries = Directory.GetFiles(sourceDir);
			foreach(string file in SourceEntries)
			{
				string fileName = Path.GetFileName(file);
				if((File.GetAttributes(sourceDir + fileName) & FileAttributes.ReadOnly) ==  FileAttributes.ReadOnly)
				{
					throw new Exception("File " + sourceDir + fileName + "Is read only!");
				}
				File.Copy(sourceDir + fileName, destDir + fileName, true);
			}
			SourceEntries = Directory.GetDirectories(sourceDir);
			foreach(string dir in SourceEntries)
			{
				string dirName = dir.Substring(sourceDir.Length);
				Directory.CreateDirectory(destDir + dirName + @"\");
				CopyDirContent(sourceDir + dirName + @"\", destDir + dirName + @"\");
			}
		}


		private void CopySharedFiles( string type, string DestDir )
		{
			XPathNodeIterator Refs;
			XPathNavigator navigator;
			// "//REF" matches at any depth, so references of references are included, and an
			// assembly listed under several parents is copied again with overwrite.
			XPathDocument RelXPD = new XPathDocument(Environment.CurrentDirectory +@"\Rel.xml");
			navigator = RelXPD.CreateNavigator();
			Refs = navigator.Select( "//REF[@loc='" + type + "']");

			while (Refs.MoveNext())
			{
				// get the path attr
				string Path2Copy = Refs.Current.GetAttribute("path","");
				// the local path of the "file:///" URI
				Path2Copy = new Uri(Path2Copy).LocalPath;
				// get the file name from the file path
				string FileName = Path.GetFileName(Path2Copy);

				// Check for readOnly Status
				if((File.GetAttributes(Path2Copy) & FileAttributes.ReadOnly) ==  FileAttributes.ReadOnly)
				{
					throw new Exception("File " + Path2Copy + "Is read only!");
				}

				// do the copy
				File.Copy(Path2Copy, DestDir + FileName, true);

			}
		}

	}
}
