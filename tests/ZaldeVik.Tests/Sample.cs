using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldeVik.Tests
{
	/// <summary>
	/// Small assemblies built once for all tests: app/App.dll references app/Lib.dll (BIN),
	/// Mono.Security (GAC), System.Xml (left out unless All Levels), mscorlib (COR) and
	/// ghost/Ghost.dll, which is nowhere it is looked for (NON). Root's name holds an '&', as a
	/// user's folder may.
	/// </summary>
	internal class Sample
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "zaldevik&" + Guid.NewGuid().ToString("N"));
		public static readonly string AppDir = Path.Combine(Root, "app");
		public static readonly string App;
		public const string MonoSecurity = "Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";

		static Sample()
		{
			string lib = Compile(AppDir, "Lib", "public class L {}");
			string ghost = Compile(Path.Combine(Root, "ghost"), "Ghost", "public class G {}");
			App = Compile(AppDir, "App", "public class A { public object l = new L(); public object g = new G();"
				+ " public object s = new Mono.Security.ASN1(); public object x = new System.Xml.XmlDocument(); }",
				lib, ghost, "Mono.Security.dll", "System.Xml.dll");
		}

		public static string Compile(string dir, string name, string source, params string[] refs)
		{
			Directory.CreateDirectory(dir);
			CompilerParameters p = new CompilerParameters(refs, Path.Combine(dir, name + ".dll"));
			CompilerResults r = new CSharpCodeProvider().CompileAssemblyFromSource(p, source);
			Assert.False(r.Errors.HasErrors);
			return p.OutputAssembly;
		}

		/// <summary>Types the path and presses Go as a user would, with Root as the current folder.</summary>
		public static Form1 Go(string path, bool allLevels)
		{
			Environment.CurrentDirectory = Root;
			Form1 form = new Form1();
			((TextBox) Field(form, "textBox1")).Text = path;
			((CheckBox) Field(form, "chkAllLevel")).Checked = allLevels;
			Click(form, "btnGo_Click");
			return form;
		}

		public static void Click(Form1 form, string handler)
		{
			typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
		}

		public static object Field(object o, string name)
		{
			return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		/// <summary>The child whose text is the reference named name, or null.</summary>
		public static TreeNode Child(TreeNode node, string name)
		{
			foreach(TreeNode n in node.Nodes)
			{
				if(n.Text == name || n.Text.StartsWith(name + ","))
					return n;
			}
			return null;
		}
	}
}
