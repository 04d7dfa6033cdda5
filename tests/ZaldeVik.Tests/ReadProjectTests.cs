/*
 * Checks the reference text that ReadProject.GetReferencToFile returns. The tests cover filtering
 * by the all-levels flag, assemblies in bin that reference each other, and COM+ marking through a
 * registry key and the catalog file named by COMADMIN_CATALOG.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace ZaldeVik.Tests
{
	public class ReadProjectTests
	{
		[Fact]
		public void SystemReferencesShowOnlyAtAllLevels()
		{
			Assert.DoesNotContain("System.Xml,", new ReadProject(Sample.App, false).GetReferencToFile());
			Assert.Contains("System.Xml,", new ReadProject(Sample.App, true).GetReferencToFile());
		}

		[Fact]
		public void BinAssembliesThatReferenceEachOtherAreNestedOnce()
		{
			string dir = Path.Combine(Sample.Root, "cycle");
			// A mutual pair can only be compiled by first building a stand-alone A elsewhere. B is
			// compiled against it, then the real A against B, so A and B in the cycle folder
			// reference each other.
			string first = Sample.Compile(Path.Combine(Sample.Root, "stage"), "A", "public class A {}");
			string b = Sample.Compile(dir, "B", "public class B { public object a = new A(); }", first);
			string a = Sample.Compile(dir, "A", "public class A { public object b = new B(); }", b);
			// Exactly two BIN entries means each assembly is listed once and the cycle is not
			// followed again.
			Assert.Equal(2, Regex.Matches(new ReadProject(a, false).GetReferencToFile(), "loc=\"BIN\"").Count);
		}

		[Fact]
		public void GacReferenceInComPlusIsMarkedCom()
		{
			string clsid = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
			string catalog = Path.Combine(Sample.Root, "catalog.xml");
			// Registers a fresh CLSID whose InprocServer32 Assembly value is Mono.Security's full
			// name. When the catalog lists that CLSID the reference is expected as COM. With the
			// unrelated "{0}" it is expected as GAC.
			RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\InprocServer32");
			key.SetValue("Assembly", Sample.MonoSecurity);
			key.Close();
			try
			{
				Environment.SetEnvironmentVariable("COMADMIN_CATALOG", catalog);
				File.WriteAllText(catalog, "<Catalog><Application Key=\"{A}\"><Component CLSID=\"" + clsid + "\"/></Application></Catalog>");
				Assert.Contains("Mono.Security.dll\" exist=\"true\" loc=\"COM\"", new ReadProject(Sample.App, false).GetReferencToFile());
				File.WriteAllText(catalog, "<Catalog><Application Key=\"{A}\"><Component CLSID=\"{0}\"/></Application></Catalog>");
				Assert.Contains("Mono.Security.dll\" exist=\"true\" loc=\"GAC\"", new ReadProject(Sample.App, false).GetReferencToFile());
			}
			finally
			{
				// Clears the variable and the key so other tests see an empty catalog.
				Environment.SetEnvironmentVariable("COMADMIN_CATALOG", null);
				Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + clsid);
			}
		}
	}
}
