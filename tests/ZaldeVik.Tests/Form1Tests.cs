/*
 * Drives Form1 the way a user would, through Sample's helpers, which set private controls and call
 * private handlers by reflection. The tests then check the tree's nodes, including their
 * ImageIndex and BackColor, and the XML files that Go and Install write. Those files are read from
 * Sample.Root because Sample.Go makes it the current folder.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ZaldeVik.Tests
{
	public class Form1Tests
	{
		[Fact]
		public void StartLoadsTheFiveImages()
		{
			using(Form1 form = new Form1())
			{
				ImageList images = (ImageList) Sample.Field(form, "imageList1");
				Assert.Equal(5, images.Images.Count);
				Assert.Equal(32, images.Images[4].Width);
			}
		}

		[Fact]
		public void GoOnAnAssemblyDrawsItsMarkedReferences()
		{
			using(Form1 form = Sample.Go(Sample.App, false))
			{
				TreeNode root = ((TreeView) Sample.Field(form, "treeView1")).Nodes[0];
				TreeNode lib = Sample.Child(root, "Lib");
				// The expected image indexes are 0 for Lib from bin, 2 for Mono.Security from the
				// GAC and 3 for mscorlib. Lib is expanded with its own mscorlib child, Ghost is
				// red because it is missing, and System.Xml is left out without All Levels.
				Assert.Equal(0, lib.ImageIndex);
				Assert.Equal(Color.LightGreen, lib.BackColor);
				Assert.Equal(3, Sample.Child(lib, "mscorlib").ImageIndex);
				Assert.Equal(2, Sample.Child(root, "Mono.Security").ImageIndex);
				Assert.Equal(3, Sample.Child(root, "mscorlib").ImageIndex);
				Assert.Equal(Color.Red, Sample.Child(root, "Ghost").BackColor);
				Assert.Null(Sample.Child(root, "System.Xml"));
				string rel = File.ReadAllText(Path.Combine(Sample.Root, "Rel.xml"));
				Assert.Contains("fullname=\"Ghost, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null\" path=\"none\" exist=\"false\" loc=\"NON\"", rel);
			}
		}

		[Fact]
		public void GoOnAProjectDrawsItsReferencesAndFiles()
		{
			string dir = Path.Combine(Sample.Root, "proj");
			// Builds a project folder whose bin holds copies of App.dll and Lib.dll, plus one
			// source file. Missing.cs is never created.
			Directory.CreateDirectory(Path.Combine(dir, "bin"));
			File.Copy(Sample.App, Path.Combine(dir, "bin/App.dll"), true);
			File.Copy(Path.Combine(Sample.AppDir, "Lib.dll"), Path.Combine(dir, "bin/Lib.dll"), true);
			File.WriteAllText(Path.Combine(dir, "Present.cs"), "");
			File.WriteAllText(Path.Combine(dir, "App.csproj"), "<VisualStudioProject><CSHARP><Build><Settings AssemblyName=\"App\"/></Build>"
				+ "<Files><Include><File RelPath=\"Present.cs\"/><File RelPath=\"Missing.cs\"/><File RelPath=\"Present.resx\" DependentUpon=\"Present.cs\"/>"
				+ "</Include></Files></CSHARP></VisualStudioProject>");
			using(Form1 form = Sample.Go(Path.Combine(dir, "App.csproj"), false))
			{
				TreeNode root = ((TreeView) Sample.Field(form, "treeView1")).Nodes[0];
				Assert.Equal(0, Sample.Child(root, "Lib").ImageIndex);
				TreeNode files = Sample.Child(root, "Files");
				// Only two file nodes are expected, because Present.resx names a DependentUpon and
				// is not listed.
				Assert.Equal(2, files.Nodes.Count);
				Assert.Equal(Color.LightGreen, Sample.Child(files, "Present.cs").BackColor);
				Assert.Equal(Color.Red, Sample.Child(files, "Missing.cs").BackColor);
				Assert.Contains("<File path=\"Missing.cs\" exist=\"false\"/>", File.ReadAllText(Path.Combine(Sample.Root, "Files.xml")));
			}
		}

		[Fact]
		public void CreateInstallCopiesTheProgramItsSharedFilesAndRelXml()
		{
			// Deleted first, so the existence checks at the end prove this run did the copying.
			string install = "/tmp/ZaldeVik.Tests.Install/APP/";
			if(Directory.Exists(install))
				Directory.Delete(install, true);
			// an upper-case extension is an assembly all the same
			string upper = Path.Combine(Sample.AppDir, "APP.DLL");
			// The copy goes beside Lib.dll so that Lib is still found in bin.
			File.Copy(Sample.App, upper, true);
			using(Form1 form = Sample.Go(upper, false))
			{
				Assert.True(((Button) Sample.Field(form, "btnInstall")).Enabled);
				Sample.Click(form, "btnInstall_Click");
			}
			// The install is expected under the name App.dll, even though APP.DLL was typed.
			Assert.True(File.Exists(install + "App.dll"));
			Assert.True(File.Exists(install + "Lib.dll"));
			Assert.True(File.Exists(install + "Mono.Security.dll"));
			// Mono.Security is copied into the install folder, yet Rel.xml still records it as
			// GAC.
			Assert.Contains("loc=\"GAC\"", File.ReadAllText(install + "Rel.xml"));
		}
	}
}
