<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Register TagPrefix="hc" Namespace="HistogramWebControl" Assembly="HistogramWebControl" %>
<script runat="server">
	// Monthly sales of two years: the label in column 0, the value in column 1, the legend in TableName.
	DataTable Sales(string year,params int[] values)
	{
		string[] months={"Jan","Feb","Mar","Apr"};
		DataTable dt=new DataTable(year);
		dt.Columns.Add("Month");
		dt.Columns.Add("Sales",typeof(int));
		for(int i=0;i<values.Length;i++)
			dt.Rows.Add(months[i],values[i]);
		return dt;
	}
	void Page_Load(object sender,EventArgs e)
	{
		Hashtable items=new Hashtable();
		items.Add("2025",Sales("2025",120,150,90,180));
		items.Add("2026",Sales("2026",140,130,110,210));
		chart.Items=items;
		chart.CreateTime=DateTime.Today.ToString("yyyyMMdd");
	}
</script>
<html>
<body>
	<hc:Histogram id="chart" runat="server" Text="Monthly sales" Kds="10" Lcolor="Gray" />
</body>
</html>
