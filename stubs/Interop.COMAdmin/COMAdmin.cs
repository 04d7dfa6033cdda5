// Stand-in for Windows' COM+ admin interop assembly (Interop.COMAdmin), which no registry serves.
// It holds only the members that ReadProject.IsDllInCom calls. This machine's COM+ catalog is the
// XML file named by the environment variable COMADMIN_CATALOG; no variable or no file means an
// empty catalog:
//   <Catalog><Application Key="{app guid}"><Component CLSID="{clsid}"/></Application></Catalog>
// A collection's items are the child elements named as the collection less its final "s".
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Interop.COMAdmin
{
	public interface ICatalogObject
	{
		object Key { get; }
		object get_Value(string bstrPropName);
	}

	public interface ICatalogCollection : IEnumerable
	{
		void Populate();
		object GetCollection(string bstrCollName, object varObjectKey);
	}

	public class COMAdminCatalogClass
	{
		public object GetCollection(string bstrCollName)
		{
			return new CatalogCollection(null, bstrCollName);
		}
	}

	internal class CatalogObject : ICatalogObject
	{
		internal readonly XmlElement Element;

		public CatalogObject(XmlElement element)
		{
			Element = element;
		}

		public object Key
		{
			get { return Element.GetAttribute("Key"); }
		}

		public object get_Value(string bstrPropName)
		{
			return Element.GetAttribute(bstrPropName);
		}
	}

	internal class CatalogCollection : ICatalogCollection
	{
		// null for a top-level collection, whose items are read from the catalog file
		private XmlElement m_Parent;
		private string m_Name;
		private ArrayList m_Items = new ArrayList();

		public CatalogCollection(XmlElement parent, string name)
		{
			m_Parent = parent;
			m_Name = name;
		}

		public void Populate()
		{
			m_Items.Clear();
			XmlElement parent = m_Parent;
			if(parent == null)
			{
				string file = Environment.GetEnvironmentVariable("COMADMIN_CATALOG");
				if(file == null || !File.Exists(file))
					return;
				XmlDocument doc = new XmlDocument();
				doc.Load(file);
				parent = doc.DocumentElement;
			}
			foreach(XmlNode node in parent.ChildNodes)
			{
				if(node.Name + "s" == m_Name)
					m_Items.Add(new CatalogObject((XmlElement) node));
			}
		}

		public object GetCollection(string bstrCollName, object varObjectKey)
		{
			foreach(CatalogObject item in m_Items)
			{
				if(item.Key.Equals(varObjectKey))
					return new CatalogCollection(item.Element, bstrCollName);
			}
			throw new ArgumentException("No object with key " + varObjectKey + " in " + m_Name);
		}

		public IEnumerator GetEnumerator()
		{
			return m_Items.GetEnumerator();
		}
	}
}
