/*
 * Draws a bar chart from a Hashtable of DataTables, saves it as a JPEG on the server and writes an
 * img tag pointing at that file. In each table, column 0 holds the category label and column 1
 * holds the value. Render calls Printhistogram, which first calls GetMaxValue; that call sets
 * Rows, Pflag and Nflag. Printhistogram then sizes the chart, computes the step value through
 * Getkddw and picks a layout from the sign flags: both signs, positive only or negative only.
 * PrintBar or NPrintBar draws the bars. The fields dt, kddw, cxtop and hcolor are overwritten
 * during a render, so these steps must run in this order.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
namespace HistogramWebControl
{
	[DefaultProperty("Text"), 
	ToolboxData("<{0}:Histogram runat=server></{0}:Histogram>")]
	public class Histogram : System.Web.UI.WebControls.WebControl
	{
		private string text="××公司销售情况表";
		/// <summary>
		/// Only each entry's Value is read, and it must be a DataTable; the enumeration order
		/// decides each table's colour and its bar slot within a group.
		/// </summary>
		private Hashtable items=new Hashtable();
		/// <summary>
		/// Scratch reference, reassigned by GetMaxValue, PrintBar and NPrintBar.
		/// </summary>
		private DataTable dt;
		/// <summary>
		/// Largest row count over all tables, set by GetMaxValue; it is the number of bar groups.
		/// </summary>
		private int Rows=0;
		/// <summary>
		/// Number of grid steps on one side of the zero line.
		/// </summary>
		private int kds=5;
		/// <summary>
		/// Value per grid step, recomputed by Getkddw on each render.
		/// </summary>
		private float kddw=100;
		private int zmheight=300;
		private int zmwidth=640;
		/// <summary>
		/// Pixel height of one half of the plot area; the two-sign layout doubles it.
		/// </summary>
		private int height=250;
		private int width=530;
		private int  cxtop=30;
		private int cxleft=30;
		/// <summary>
		/// Right margin that holds the legend.
		/// </summary>
		private int cxright=160;
		private int hwidth=20;
		/// <summary>
		/// Gap added after each group of bars.
		/// </summary>
		private int hjj=20;
		private string createtime;
		/// <summary>
		/// Pflag is set when any value is zero or above; Nflag is set when any value is below zero.
		/// </summary>
		private bool Pflag=false;
		private bool Nflag=false;
		private Color lcolor=Color.Black;
		/// <summary>
		/// PrintBar and NPrintBar replace this per table with GetChartItemColor.
		/// </summary>
		private Color hcolor=Color.CornflowerBlue;

		[
		Bindable(true), 
		Category("Appearance"), 
		DefaultValue("")
		]
		public string Text 
		{
			get {return text;}
			set { text = value; }
		}
		public string CreateTime 
		{
			get 
			{ 
				return createtime;
			}
			set
			{
				createtime=value;
			}
		}
		public  Hashtable Items
		{
			set
			{
				items=value;
			}
		}
		/// <summary>
		/// Zero is rejected because Getkd divides by kds*kddw.
		/// </summary>
		public int Kds
		{
			set
			{
				if (value<=0)
					throw new ArgumentOutOfRangeException("The integer number cannot be less than 0.");
				kds = value;
			}
		}
		public float Kddw
		{
			get 
			{ 
				return kddw ;
			}
		}
		public int Hwidth
		{
			set
			{
				if (value<0)
					throw new ArgumentOutOfRangeException("The integer number cannot be less than 0.");
				hwidth = value;
			}
		}
		public int Hjj
		{
			set
			{
				if (value<0)
					throw new ArgumentOutOfRangeException("The integer number cannot be less than 0.");
				hjj = value;
			}
		}
		public int Cxright
		{
			set
			{
				if (value<0)
					throw new ArgumentOutOfRangeException("The integer number cannot be less than 0.");
				cxright = value;
			}
		}
		public Color Lcolor
		{
			set
			{
				lcolor=value;
			}
		}
		public Color Hcolor
		{
			set
			{
				hcolor=value;
			}
		}
		/// <summary>
		/// An empty Items writes no output.
		/// </summary>
		protected override void Render(HtmlTextWriter output) 
		{
			if(items.Count>0)
				output.Write(Printhistogram(items));
		}

		private string Printhistogram(Hashtable table)
		{
			//图表参数
			float maxnum=GetMaxValue(table);
			kddw=Getkddw(maxnum);
			int count=table.Count;

			Bitmap bp=new Bitmap(zmwidth,zmheight);
			Graphics g=Graphics.FromImage(bp);
			Font font=new Font("宋体",9);
			Pen pen=new Pen(lcolor);

			   // Example: 2 tables, hwidth 20, hjj 20, Rows 3 gives (2*20+20)*3+30 = 210; zmwidth
			   // = 210+30+160 = 400. The bitmap from above used the old width, so every layout
			   // branch recreates it.
			   width=(count*hwidth+hjj)*Rows+30;
			   zmwidth=width+cxleft+cxright;
			// Both signs: the zero line sits at cxtop+height, with height pixels above it and
			// height pixels below it.
			if(Pflag&&Nflag)
			{
				g.Dispose();
				bp.Dispose();
				bp=new Bitmap(zmwidth,zmheight*2);
				g=Graphics.FromImage(bp);
				g.Clear(Color.AliceBlue);
				
				g.FillRectangle(Brushes.WhiteSmoke,cxleft,cxtop,width,height*2);
				g.DrawRectangle(Pens.Black, cxleft, cxtop, width, height*2);
				using(Font title=new Font("宋体",12,FontStyle.Bold))
					g.DrawString(text,title,Brushes.Black,new PointF(cxleft,10));

				// For negative i the check always passes, so the loop stops only once a positive
				// line would rise past height.
				for(int i=-kds;i<=kds;i++)
				{
					if(i*Getkd(kddw)>height)
					{
						break;
					}
					g.DrawString(Convert.ToString(i*kddw),font,Brushes.Black,new PointF(2,cxtop+height-Getkd(i*kddw)-10));		
					int PY=cxtop+height-(int)Getkd(i * kddw);				
					g.DrawLine(pen, new Point(cxleft-4, PY), new Point(cxleft +width, PY));
				}
				PrintBar(g,table);
			}
			else
			{
				if(Pflag)
				{
					g.Dispose();
					bp.Dispose();
					bp=new Bitmap(zmwidth,zmheight);
					g=Graphics.FromImage(bp);
					g.Clear(Color.AliceBlue);
				
					g.FillRectangle(Brushes.WhiteSmoke,cxleft,cxtop,width,height);
					g.DrawRectangle(Pens.Black, cxleft, cxtop, width, height);
					g.DrawString(text,font,Brushes.Black,new PointF(cxleft,10));

					for(int i=0;i<=kds;i++)
					{
						if(i*Getkd(kddw)>height)
						{
							break;
						}
						// This works out to cxtop+height-Getkd, so zero lies at the bottom of the
						// plot area.
						g.DrawString(Convert.ToString(i*kddw),font,Brushes.Black,new PointF(2,zmheight-(Getkd(i * kddw) + (zmheight - cxtop - height) +4)));			
						int PY=zmheight-((int)Getkd(i * kddw) + (zmheight - cxtop - height));				
						g.DrawLine(pen, new Point(cxleft-4, PY), new Point(cxleft +width, PY));
					}
					PrintBar(g,table);
				}
				if(Nflag)
				{
					// Zero moves to the top edge, and category labels go above it at cxtop-15. The
					// change to cxtop stays on the instance.
					cxtop  =40;
					g.Dispose();
					bp.Dispose();
					bp=new Bitmap(zmwidth,zmheight);
					g=Graphics.FromImage(bp);
					g.Clear(Color.AliceBlue);
				
					g.FillRectangle(Brushes.WhiteSmoke,cxleft,cxtop,width,height);
					g.DrawRectangle(Pens.Black, cxleft, cxtop, width, height);
					g.DrawString(text,font,Brushes.Black,new PointF(cxleft,5));

					for(int i=0;i<=kds;i++)
					{
						if(i*Getkd(kddw)>height)
						{
							break;
						}
						// Labels are negated because the bars grow downward from zero.
						g.DrawString(Convert.ToString(-i*kddw),font,Brushes.Black,new PointF(2,cxtop+Getkd(i*kddw)-10));			
						int PY=cxtop+(int)Getkd(i * kddw);				
						g.DrawLine(pen, new Point(cxleft-4, PY), new Point(cxleft +width, PY));
					}
					NPrintBar(g,table);
				}
			}


			// createtime and a new Guid make the file name, so each render writes its own file and
			// concurrent requests never share one.
			string file=Page.Request.Url.AbsolutePath.Replace(".aspx","Bar"+ createtime + "_" + Guid.NewGuid().ToString("N") + ".jpg");
			// FileMode.Create overwrites an existing file with the same name.
			FileStream fs =new FileStream(Page.Server.MapPath(file),FileMode.Create);
			bp.Save(fs,ImageFormat.Jpeg);
			bp.Dispose();
			g.Dispose();
			font.Dispose();
			pen.Dispose();
			fs.Close();
			return"<img src="+file+" ></img>";
		}

		private void PrintBar(Graphics g,Hashtable table)
		{
			int tablecount=0;
			int count=table.Count;
			Font font=new Font("宋体",9);
			foreach(DictionaryEntry de in table)
			{	
				hcolor=GetChartItemColor(tablecount);
				SolidBrush brush=new SolidBrush(hcolor);
				tablecount++;
				dt=(DataTable)de.Value;
				for(int i=0;i<dt.Rows.Count;i++)
				{
					if(dt.Rows[i].ItemArray[1].GetType().Name=="DBNull") dt.Rows[i].ItemArray[1]=0;
					// Pixel height, truncated to int; it is negative for negative values.
					int v=(int)Getkd(Convert.ToSingle(dt.Rows[i].ItemArray[1].ToString()));
					// Example with count 2, hwidth 20, hjj 20, cxleft 30: row 0 gives x = 50 for
					// table 1 and 70 for table 2; row 1 gives x = 110 for table 1.
					int x=(count*hwidth+hjj)*i+tablecount*hwidth+cxleft;
					int y=cxtop+height-v;
					// A negative bar hangs down from one pixel below the zero line.
					if(v<0)
					{
						v=-v;
						y=cxtop+height+1;
					}
					g.DrawRectangle(Pens.Black,x,y,hwidth,v);
					g.FillRectangle(brush,x,y,hwidth,v);
					// Only the first table writes category labels, so each group is labelled once.
					if(tablecount==1)
						g.DrawString(dt.Rows[i].ItemArray[0].ToString(),font,Brushes.Black,new PointF(x,height+cxtop+1));
					g.DrawString(dt.Rows[i].ItemArray[1].ToString(),font,Brushes.Black,new PointF(x,y-12));
				}
				// Legend entries stack 15 px apart in the right margin.
				g.DrawRectangle(Pens.Black,cxleft+width+20,cxtop+tablecount*15+5,10,5);
				g.FillRectangle(brush,cxleft+width+20,cxtop+tablecount*15+5,10,5);
				g.DrawString(dt.TableName,font,Brushes.Black,new Point(width+cxleft+30,cxtop+tablecount*15+5));
				brush.Dispose();
			}
			font.Dispose();
		}
		/// <summary>
		/// Only reached when every value is negative: v=-v turns the heights positive, so the bars
		/// hang down from cxtop+1.
		/// </summary>
		private void NPrintBar(Graphics g,Hashtable table)
		{
			int tablecount=0;
			int count=table.Count;
			Font font=new Font("宋体",9);
			foreach(DictionaryEntry de in table)
			{	
				hcolor=GetChartItemColor(tablecount);
				SolidBrush brush=new SolidBrush(hcolor);
				tablecount++;
				dt=(DataTable)de.Value;
				for(int i=0;i<dt.Rows.Count;i++)
				{
					if(dt.Rows[i].ItemArray[1].GetType().Name=="DBNull") dt.Rows[i].ItemArray[1]=0;
					int v=(int)Getkd(Convert.ToSingle(dt.Rows[i].ItemArray[1].ToString()));
					int x=(count*hwidth+hjj)*i+tablecount*hwidth+cxleft;
					int y=cxtop;
					v=-v;
					g.DrawRectangle(Pens.Black,x,y+1,hwidth,v);
					g.FillRectangle(brush,x,y+1,hwidth,v);
					if(tablecount==1)
						g.DrawString(dt.Rows[i].ItemArray[0].ToString(),font,Brushes.Black,new PointF(x,cxtop-15));
					// The value label sits 5 px below the end of the bar.
					g.DrawString(dt.Rows[i].ItemArray[1].ToString(),font,Brushes.Black,new PointF(x,y+v+5));
				}
				g.DrawRectangle(Pens.Black,cxleft+width+20,cxtop+tablecount*15+5,10,5);
				g.FillRectangle(brush,cxleft+width+20,cxtop+tablecount*15+5,10,5);
				g.DrawString(dt.TableName,font,Brushes.Black,new Point(width+cxleft+30,cxtop+tablecount*15+5));
				brush.Dispose();
			}
			font.Dispose();
		}
		private float Getkd(float value)
		{
			// Pixels per unit. Example: 250/(5*80) = 0.625, so a value of 372 becomes 232 px.
			float xl=height / (kds * kddw) ;
			return value * xl;
		}
		/// <summary>
		/// Returns the largest absolute value. As side effects it sets Rows and the sign flags and
		/// writes 0 into DBNull value cells.
		/// </summary>
		private float GetMaxValue(Hashtable table)
		{
			float minnum=float.MaxValue;
			float maxnum=float.MinValue;
			foreach (DictionaryEntry de in table)
			{	
				dt=(DataTable)de.Value;
				if(dt.Rows.Count>Rows)
					Rows=dt.Rows.Count;
				for(int i=0;i<dt.Rows.Count;i++)
				{			
					if(dt.Rows[i][1].GetType().Name=="DBNull") dt.Rows[i][1] = 0;						
					float d = Convert.ToSingle( dt.Rows[i][1]) ;
					if(d>=0)  Pflag =true;
					if(d<0) 
					{
						d=-d;
						Nflag =true;
					}

					if (d < minnum) minnum = d;					
					if (d > maxnum) maxnum = d;
				}
			}
			return maxnum;
		}
		/// <summary>
		/// Rounds the maximum up to a round top value, then splits it into kds steps. Example: 372
		/// has second digit 7 &gt; 4, so the top is (3+1)*100 = 400 and 400/5 = 80. Values up to
		/// 9 use a top of 5 or 10. A step of 0 becomes 1, because Getkd divides by it.
		/// </summary>
		private int Getkddw(float MaxNumber)
		{
			int max = (int)MaxNumber;
			double kddwz;
		    if (max> 9)
			{
				int tw=int.Parse(max.ToString().Substring(1, 1));
				int nlen=max.ToString().Length-1;
				if(tw>4)
					kddwz= ((max / (int)Math.Pow(10, nlen))+1) * Math.Pow(10, nlen);
				else
					kddwz= ((max / (int)Math.Pow(10, nlen))+0.5) * Math.Pow(10, nlen);
			}
            else 
			{
				if (max > 4)
					kddwz = 10;
				else 
					kddwz = 5;
			}
			// Integer division: a top of 5 with kds 10 gives 0, which then becomes 1.
			int kddw =(int)kddwz/kds;
			if(kddw==0)
				kddw=1;
			return kddw;
		}
		public static Color GetChartItemColor(int itemIndex)
		{
			// 15 wraps to 1, which is Red; 13 and 14 fall through to the default.
			if (itemIndex>14) itemIndex=itemIndex%14;
			switch (itemIndex)
			{
				case 0 :
					return Color.Green;
				case 1 :
					return Color.Red;
				case 2 :
					return Color.Yellow;
				case 3 :
					return Color.Blue;
				case 4 :
					return Color.Orange;
				case 5 :
					return Color.Aqua;
				case 6 :
					return Color.SkyBlue;
				case 7 :
					return Color.DeepPink;
				case 8 :
					return Color.Azure;
				case 9 :
					return Color.Brown;
				case 10 :
					return Color.Pink;
				case 11 :
					return Color.BurlyWood;
				case 12 :
					return Color.Chartreuse;
				default:
					return Color.Pink;
			}	
		}

	}
}
