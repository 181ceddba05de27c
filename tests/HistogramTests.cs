using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using Xunit;

namespace HistogramWebControl.Tests
{
	// Lives in the ASP.NET application domain that ApplicationHost makes over the site folder and
	// renders a Histogram on a page for a request to /Chart.aspx.
	public class ChartHost : MarshalByRefObject
	{
		public string Render(Hashtable items,string createtime,Hashtable settings,out float kddw)
		{
			StringWriter sw=new StringWriter();
			HttpContext context=new HttpContext(new SimpleWorkerRequest("Chart.aspx","",sw));
			Histogram histogram=new Histogram();
			histogram.Items=items;
			histogram.CreateTime=createtime;
			foreach(DictionaryEntry de in settings)
				typeof(Histogram).GetProperty((string)de.Key).SetValue(histogram,de.Value,null);
			Page page=new Page();
			page.Controls.Add(histogram);
			page.ProcessRequest(context);
			context.Response.Flush();
			kddw=histogram.Kddw;
			return sw.ToString();
		}
	}

	public class HistogramTests
	{
		static readonly string site=MakeSite();
		static readonly ChartHost host=(ChartHost)ApplicationHost.CreateApplicationHost(typeof(ChartHost),"/",site);

		static string MakeSite()
		{
			string dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"site");
			if(Directory.Exists(dir))
				Directory.Delete(dir,true);
			Directory.CreateDirectory(Path.Combine(dir,"bin"));
			foreach(string dll in new string[]{typeof(Histogram).Assembly.Location,typeof(ChartHost).Assembly.Location})
				File.Copy(dll,Path.Combine(dir,"bin",Path.GetFileName(dll)));
			return dir;
		}

		// Column 0 holds the label, column 1 the value, TableName the legend.
		static DataTable Table(string legend,params object[] values)
		{
			DataTable dt=new DataTable(legend);
			dt.Columns.Add("Label");
			dt.Columns.Add("Value",typeof(int));
			for(int i=0;i<values.Length;i++)
				dt.Rows.Add("R"+i,values[i]);
			return dt;
		}

		static string Render(string createtime,Hashtable settings,out float kddw,params DataTable[] tables)
		{
			Hashtable items=new Hashtable();
			foreach(DataTable dt in tables)
				items.Add(dt.TableName,dt);
			return host.Render(items,createtime,settings??new Hashtable(),out kddw);
		}

		static string Render(string createtime,params DataTable[] tables)
		{
			float kddw;
			return Render(createtime,null,out kddw,tables);
		}

		// The file that the page's <img src=/ChartBar<createtime>_<id>.jpg ></img> tag names.
		static string Jpeg(string html)
		{
			Assert.Matches("^<img src=/ChartBar[^ ]*_[0-9a-f]{32}\\.jpg ></img>$",html);
			return Path.Combine(site,html.Substring(10,html.Length-18));
		}

		// JPEG is lossy, so colours are compared within a tolerance.
		static bool Near(Color expected,Color actual)
		{
			return Math.Abs(expected.R-actual.R)<40&&Math.Abs(expected.G-actual.G)<40&&Math.Abs(expected.B-actual.B)<40;
		}

		[Fact]
		public void PositiveValuesDrawUpwardBarsInSeriesColours()
		{
			// Both series hold the same values, so the Hashtable's order does not matter.
			string html=Render("Pos",Table("2024",100,200,300),Table("2025",100,200,300));
			Assert.StartsWith("<img src=/ChartBarPos_",html);
			// A second render with the same CreateTime gets its own file and leaves this one as it was.
			string other=Render("Pos",Table("2025",-100));
			Assert.NotEqual(Jpeg(html),Jpeg(other));
			using(Bitmap bp=new Bitmap(Jpeg(html)))
			{
				// (2*20+20)*3+30 = 210 wide plot, plus 30 left and 160 right.
				Assert.Equal(400,bp.Width);
				Assert.Equal(300,bp.Height);
				// Row 2 (300) spans y 66..280; its first bar is at x 170..190, its second at 190..210.
				Assert.True(Near(Color.Green,bp.GetPixel(180,200)));
				Assert.True(Near(Color.Red,bp.GetPixel(200,200)));
				Assert.False(Near(Color.Green,bp.GetPixel(180,290)));
			}
		}

		[Fact]
		public void NegativeValuesHangFromTheTopAxis()
		{
			using(Bitmap bp=new Bitmap(Jpeg(Render("Neg",Table("2025",-100,-200,-300)))))
			{
				Assert.Equal(300,bp.Height);
				// The axis is at cxtop 40; the first bar runs from y 41 down at x 50..70.
				Assert.True(Near(Color.Green,bp.GetPixel(60,45)));
			}
		}

		[Fact]
		public void MixedSignsDoubleTheCanvasAroundTheMiddleAxis()
		{
			using(Bitmap bp=new Bitmap(Jpeg(Render("Mix",Table("2025",300,-300)))))
			{
				Assert.Equal(600,bp.Height);
				// The zero line is at y 280: row 0 stands above it, row 1 hangs below it.
				Assert.True(Near(Color.Green,bp.GetPixel(60,270)));
				Assert.False(Near(Color.Green,bp.GetPixel(60,290)));
				Assert.True(Near(Color.Green,bp.GetPixel(100,290)));
				Assert.False(Near(Color.Green,bp.GetPixel(100,270)));
			}
		}

		[Fact]
		public void NoTablesWriteNothing()
		{
			Assert.Equal("",Render("None"));
			Assert.Empty(Directory.GetFiles(site,"ChartBarNone*"));
		}

		[Fact]
		public void SettingsChangeTheDrawingAndRejectWhatTheCodeRejects()
		{
			Hashtable settings=new Hashtable();
			settings["Kds"]=7;
			settings["Hwidth"]=30;
			settings["Hjj"]=30;
			settings["Cxright"]=50;
			float kddw;
			string html=Render("Set",settings,out kddw,Table("2025",100,200,300));
			// A top of 350 in 7 steps; (30+30)*3+30 = 210 wide plot, plus 30 left and 50 right.
			Assert.Equal(50,kddw);
			using(Bitmap bp=new Bitmap(Jpeg(html)))
				Assert.Equal(290,bp.Width);
			Histogram histogram=new Histogram();
			Assert.Throws<ArgumentOutOfRangeException>(()=>histogram.Kds=0);
			Assert.Throws<ArgumentOutOfRangeException>(()=>histogram.Hwidth=-1);
			Assert.Throws<ArgumentOutOfRangeException>(()=>histogram.Hjj=-1);
			Assert.Throws<ArgumentOutOfRangeException>(()=>histogram.Cxright=-1);
		}

		[Fact]
		public void DBNullIsDrawnAsZero()
		{
			using(Bitmap bp=new Bitmap(Jpeg(Render("Null",Table("2025",DBNull.Value,200)))))
			{
				Assert.False(Near(Color.Green,bp.GetPixel(65,275)));
				Assert.True(Near(Color.Green,bp.GetPixel(105,275)));
			}
		}

		[Fact]
		public void ChartItemColorsWrapModulo14()
		{
			Assert.Equal(Color.Green,Histogram.GetChartItemColor(0));
			Assert.Equal(Color.Chartreuse,Histogram.GetChartItemColor(12));
			Assert.Equal(Color.Pink,Histogram.GetChartItemColor(13));
			Assert.Equal(Color.Pink,Histogram.GetChartItemColor(14));
			Assert.Equal(Color.Red,Histogram.GetChartItemColor(15));
			Assert.Equal(Color.Green,Histogram.GetChartItemColor(28));
		}

		[Fact]
		public void ScaleStepIsAFifthOfARoundTop()
		{
			float kddw;
			Render("Round7",null,out kddw,Table("2025",372));
			Assert.Equal(80,kddw);
			Render("Round4",null,out kddw,Table("2025",342));
			Assert.Equal(70,kddw);
		}
	}
}
