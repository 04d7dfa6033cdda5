using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZaldeVik.Tests
{
	public class Form1Tests
	{
		internal static object Field(object o, string name)
		{
			return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		[Fact]
		public void StartLoadsTheFiveImages()
		{
			using(Form1 form = new Form1())
			{
				ImageList images = (ImageList) Field(form, "imageList1");
				Assert.Equal(5, images.Images.Count);
				Assert.Equal(32, images.Images[4].Width);
			}
		}
	}
}
