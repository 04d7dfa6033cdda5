/*
 * Builds XML describing an assembly's reference tree and a project file's source files. A path
 * that contains neither ".dll" nor ".exe" is loaded as a project XML document, and its output is
 * taken to be bin\<AssemblyName>.dll; otherwise the path itself is the assembly. GetReferencToFile
 * loads that assembly by reflection and writes nested REF elements, each tagged GAC, COM, BIN, COR
 * or NON, recursing into references it could locate. OpenPaths and XmlFile are shared through that
 * recursion, and GetFiles lists the project's non-dependent files with an existence flag.
 */
using System;
using System.Xml.XPath;
using System.Text;
using System.Reflection;
using System.IO;
using System.Collections;
using System.Security;
using System.Runtime.InteropServices;
using Interop.COMAdmin;

namespace ZaldeVik
{
	public class ReadProject
	{
		private XPathDocument oXmlReader;
		/// <summary>
		/// When false, references whose name contains "system." in any case are skipped; when true,
		/// every reference is kept.
		/// </summary>
		private bool AllLevels = false;
		private string m_FilePath = "";
		/// <summary>
		/// Collects the XML across the whole recursion and is cleared at the start of each
		/// GetReferencToFile call.
		/// </summary>
		private StringBuilder XmlFile = new StringBuilder();
		// Paths of the assemblies whose REF elements are still open
		private ArrayList OpenPaths = new ArrayList();

		public ReadProject()
		{
		}


		/// <summary>
		/// oXmlReader stays null for an assembly path; GetAssemblyName and GetFiles run the same
		/// extension test before they touch it.
		/// </summary>
		public ReadProject(string FilePath, bool bAllLevels)
		{
			AllLevels = bAllLevels;
			m_FilePath = FilePath;
			if(m_FilePath.ToLower().IndexOf(".dll") == -1 && m_FilePath.ToLower().IndexOf(".exe") == -1)
				oXmlReader  = new XPathDocument(m_FilePath);
		}

		private string GetAssemblyName()
		{

			// A .dll or .exe is analysed directly. For a project, the output is taken to be
			// bin\<AssemblyName>.dll next to the project file.
			if(m_FilePath.ToLower().IndexOf(".dll") > -1 || m_FilePath.ToLower().IndexOf(".exe") > -1)
				return m_FilePath;

			XPathNavigator navigator;
			XPathNodeIterator AssemblyName;
			string sAssemblyName = "";
			navigator = oXmlReader.CreateNavigator();
			// If several Settings elements exist, the last AssemblyName wins; none leaves an empty
			// name, giving "bin\.dll".
			AssemblyName = navigator.Select("//Settings");
			while (AssemblyName.MoveNext())
				sAssemblyName = AssemblyName.Current.GetAttribute("AssemblyName", "");
			// "C:\src\App\App.csproj" with AssemblyName "App" gives "C:\src\App\bin\App.dll".
			string sPath = m_FilePath.Substring(0, m_FilePath.LastIndexOfAny(new char[] {'\\', '/'})+1) + "bin" + Path.DirectorySeparatorChar + sAssemblyName + ".dll";
			return sPath;
			
		}

		public string GetReferencToFile()
		{
			XmlFile.Length = 0;
			XmlFile.Append("<REFS>");
			// The starting assembly gets no REF of its own; only its references appear inside
			// REFS.
			AddReferenceToXml( GetAssemblyName()); 
			XmlFile.Append("</REFS>");
			return XmlFile.ToString();
		}


		/// <summary>
		/// Reads every COM+ application's components, finds each one's
		/// CLSID\&lt;clsid&gt;\InprocServer32 key under HKEY_CLASSES_ROOT, and compares its
		/// Assembly value exactly with the given full name. Applications whose components cannot be
		/// read are skipped, and the first match returns true.
		/// </summary>
		private bool IsDllInCom( string DllName )
		{
			COMAdminCatalogClass comAdmin = new COMAdminCatalogClass();
			Interop.COMAdmin.ICatalogCollection Apps = 
				comAdmin.GetCollection("Applications") as Interop.COMAdmin.ICatalogCollection;
			Apps.Populate();
			foreach (Interop.COMAdmin.ICatalogObject App in Apps) 
			{
				Interop.COMAdmin.ICatalogCollection Comps = null;
				try
				{
					Comps = (Interop.COMAdmin.ICatalogCollection) 
						Apps.GetCollection("Components", App.Key);
				}
				catch(Exception)
				{
					continue;
				}
				Comps.Populate();
				foreach (Interop.COMAdmin.ICatalogObject Comp in Comps) 
				{
					string CLSID = (string) Comp.get_Value("CLSID");
					Microsoft.Win32.RegistryKey CompReg =
						Microsoft.Win32.Registry.ClassesRoot;
					string sKeyName = "CLSID\\" + CLSID + "\\InprocServer32";
					CompReg = CompReg.OpenSubKey(sKeyName);
					if(CompReg != null)
					{
						object o = CompReg.GetValue("Assembly");
						CompReg.Close();
						if(o !=null)
						{
							if(o.ToString() == DllName)
								return true;
						}
					}
				}
			}



			return false;
		}


		public string GetFiles(string AssemPath)
		{
			if(m_FilePath.ToLower().IndexOf(".dll") > -1 || m_FilePath.ToLower().IndexOf(".exe") > -1)
				return "";

				XPathNavigator navigator;
				XPathNodeIterator Files;
				XPathDocument AssXPD = new XPathDocument(AssemPath);
				StringBuilder XmlFilePaths = new StringBuilder();
				string strFullPath ;
				string appPath = m_FilePath.Substring(0, m_FilePath.LastIndexOfAny(new char[] {'\\', '/'})+1);


				//get root navigator
				navigator = oXmlReader.CreateNavigator();
				//get all Files
				Files = navigator.Select("//File");
				XmlFilePaths.Append("<Files>\n");
				while (Files.MoveNext())
				{
					// Entries with a DependentUpon attribute are left out; existence is checked
					// relative to the project's folder.
					if(Files.Current.GetAttribute("DependentUpon", "") == "")
					{
						// Non dependent Files
						strFullPath = appPath + Files.Current.GetAttribute("RelPath", "");
						if(File.Exists(strFullPath))
							XmlFilePaths.Append("<File path=\"" + SecurityElement.Escape(Files.Current.GetAttribute("RelPath", "")) + "\" exist=\"true\"/>\n");
						else
							XmlFilePaths.Append("<File path=\"" + SecurityElement.Escape(Files.Current.GetAttribute("RelPath", "")) + "\" exist=\"false\"/>\n");
					}
				}
				XmlFilePaths.Append("</Files>\n");
				return XmlFilePaths.ToString();
		}

		/// <summary>
		/// Checks run in order GAC (split into COM or GAC), BIN, COR, then NON. Each REF stays open
		/// while its own references are appended, so they nest inside it.
		/// </summary>
		private void AddReferenceToXml( string AssemPath)
		{
		
			//load assembly
			Assembly assem = Assembly.LoadFrom(AssemPath);
			// The path stays in OpenPaths until this call ends, so a reference back to an assembly
			// on the current chain is not expanded, while the same assembly in another branch is.
			OpenPaths.Add(AssemPath);
			// Add all refs
			AssemblyName[] References = assem.GetReferencedAssemblies();
			for(int i=0; i< References.Length; i++)
			{
				string FullName = References[i].FullName;
				string Name = References[i].Name;

				//Ignore System refs
				if(!AllLevels && Name.ToLower().IndexOf("system.") == -1 || AllLevels)
				{
					// Check if in GAC
						string _path;
						if(AssemblyInGac(FullName, Name, out _path))
						{
							if(IsDllInCom(FullName))
								XmlFile.Append("<REF fullname=\"" + FullName + "\" path=\"" + SecurityElement.Escape(_path) + "\" exist=\"true\" loc=\"COM\">\n" );
							else
								XmlFile.Append("<REF fullname=\"" + FullName + "\" path=\"" + SecurityElement.Escape(_path) + "\" exist=\"true\" loc=\"GAC\">\n" );
						}
						else if(AssemblyInBin(FullName, Name, out _path))
						{
							XmlFile.Append("<REF fullname=\"" + FullName + "\" path=\"" + SecurityElement.Escape(_path) + "\" exist=\"true\" loc=\"BIN\">\n" );
						}
						else if(AssemblyIsMSCore(FullName, Name, out _path))
						{
							XmlFile.Append("<REF fullname=\"" + FullName + "\" path=\"" + SecurityElement.Escape(_path) + "\" exist=\"true\" loc=\"COR\">\n" );
						}
						else
						{
							XmlFile.Append("<REF fullname=\"" + FullName + "\" path=\"none\" exist=\"false\" loc=\"NON\">\n" );
						}



						// No recursion into framework or system paths, into an assembly whose REF is
						// still open, or when nothing was found. The match ignores case.
						if(_path.ToLower().IndexOf("framework") == -1 && _path.ToLower().IndexOf("system.") == -1 && _path !="" && !OpenPaths.Contains(_path))
							AddReferenceToXml(_path);
						XmlFile.Append("</REF>\n");
				}
			
			}
			OpenPaths.Remove(AssemPath);
		}
		private bool AssemblyInBin(string inFullName, string asmName, out string Path)
		{
			bool ret = false;
			string path;
			// check if its a file or dir
			if(m_FilePath.ToLower().IndexOf(".dll") > -1 || m_FilePath.ToLower().IndexOf(".exe") > -1)
				path = m_FilePath.Substring(0, m_FilePath.LastIndexOfAny(new char[] {'\\', '/'})+1) + asmName + ".dll";
			else
				path = m_FilePath.Substring(0, m_FilePath.LastIndexOfAny(new char[] {'\\', '/'})+1) + "bin" + System.IO.Path.DirectorySeparatorChar + asmName + ".dll";

			if(File.Exists(path))
			{
				Assembly lAssembly = Assembly.LoadFrom(path);
				if(lAssembly.FullName == inFullName)
					ret = true;
			}
			// The tested path is returned even when there is no match; the next check in
			// AddReferenceToXml replaces it.
			Path = path;
			return ret;
		}

		private bool AssemblyInGac(string inFullName, string asmName, out string Path)
		{

			// Routine to test if the assm is in GAC
			bool RetVal = false;
			Path = "";
			
			// The assembly found must come from the GAC and carry exactly the requested full name,
			// so another version in the GAC does not count.
			Assembly newAssemblyObj = Assembly.LoadWithPartialName(inFullName);
			// does the assembly exist in GAC
			if(newAssemblyObj != null && RuntimeEnvironment.FromGlobalAccessCache(newAssemblyObj) && newAssemblyObj.FullName == inFullName)
			{
				RetVal = true;
				Path = newAssemblyObj.CodeBase;
			}
			return RetVal;
		}

		private bool AssemblyIsMSCore(string inFullName, string asmName, out string Path)
		{

			// Routine to test if the assm is loaded from outside the GAC
			bool RetVal = false;
			Path = "";
			
			// The same lookup as AssemblyInGac, but it matches only when the assembly was loaded
			// from outside the GAC.
			Assembly newAssemblyObj = Assembly.LoadWithPartialName(inFullName);
			// is the assembly loaded from outside the GAC
			if(newAssemblyObj != null && !RuntimeEnvironment.FromGlobalAccessCache(newAssemblyObj) && newAssemblyObj.FullName == inFullName)
			{
				RetVal = true;
				Path = newAssemblyObj.CodeBase;
			}
			return RetVal;
		}

		
	}
}
