/*
 * Wraps an OxyPlot PlotModel so callers can draw named line series against a keyed linear x axis
 * and y axis. The constructor adds one LineSeries per property name, in order, so the property
 * index used by add_data, clear_data and view_window picks that series; a passed Simple_Graph_C
 * gets the model set on its plotview. Adding data only appends points, and redraw must be called
 * before they show. Axis limits are fixed by set_dimensions or set back to automatic by refit, and
 * save renders the model to a PNG file.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System.Collections.Generic;

namespace OxyWrapper
{
	public class Datum
	{
		public double x { set; get; }
		public double y { set; get; }

		public Datum(double _x, double _y)
		{
			x = _x;
			y = _y;
		}
	}

	public class Simple_Graph
	{
		PlotModel model { set; get; }
		/// <summary>
		/// Looked up by the key given in the constructor each time it is read, so the setters below
		/// act on the axis added there.
		/// </summary>
		private Axis x_axis { get { return model.GetAxisOrDefault("xaxis", model.DefaultXAxis); } }
		private Axis y_axis { get { return model.GetAxisOrDefault("yaxis", model.DefaultYAxis); } }

		public enum Direction { left, above, under, right }
		public enum Refit_types { x_axis, y_axis, both }

		public object SyncRoot { get { return model.SyncRoot; } }

		public Simple_Graph(string name, string[] properties, Simple_Graph_C sgc = null)
		{
			model = new PlotModel()
			{
				Title = name
			};
			model.DefaultColors = new List<OxyColor>() { OxyColors.Green, OxyColors.Red, OxyColors.Black, OxyColors.Gray, OxyColors.Blue };
			foreach (string s in properties)
				model.Series.Add(new LineSeries() { Title = s });
			LinearAxis xAxis, yAxis;
			xAxis = new LinearAxis()
			{
				Position = AxisPosition.Bottom,
				Key = "xaxis"
			};
			yAxis = new LinearAxis()
			{
				Position = AxisPosition.Left,
				Key = "yaxis"
			};
			model.Axes.Add(xAxis);
			model.Axes.Add(yAxis);
			x_axis.MajorGridlineStyle = LineStyle.Dot;
			y_axis.MajorGridlineStyle = LineStyle.Dot;
			if (sgc != null)
				sgc.plotview.Model = model;
		}

		public void add_data(List<Datum> datums, int propertyindex = 0)
		{
			foreach (Datum d in datums)
			{
				(model.Series[propertyindex] as LineSeries).Points.Add(new DataPoint(d.x, d.y));
			}
		}

		public void add_data(Datum datum, int propertyindex = 0)
		{
			(model.Series[propertyindex] as LineSeries).Points.Add(new DataPoint(datum.x, datum.y));
		}

		public void add_data(double x, double y, int propertyindex = 0)
		{
			(model.Series[propertyindex] as LineSeries).Points.Add(new DataPoint(x, y));
		}

		public void redraw() 
		{
			// Passing true makes the model reread the series data, so points appended since the
			// last redraw appear.
			model.InvalidatePlot(true); 
		}

		public void refit(Refit_types t = Refit_types.both)
		{
			if (t == Refit_types.both)
			{
				// NaN limits let each axis range itself from the data again, and ResetAllAxes
				// drops any zoom or pan.
				x_axis.Maximum = double.NaN;
				x_axis.Minimum = double.NaN;
				y_axis.Minimum = double.NaN;
				y_axis.Maximum = double.NaN;
				model.ResetAllAxes();
			}
			else if (t == Refit_types.x_axis)
			{
				x_axis.Maximum = double.NaN;
				x_axis.Minimum = double.NaN;
				// Only the default axis is reset here, and only if the model has one.
				if (model.DefaultXAxis != null) model.DefaultXAxis.Reset();
			}
			else if (t == Refit_types.y_axis)
			{
				y_axis.Maximum = double.NaN;
				y_axis.Minimum = double.NaN;
				if (model.DefaultYAxis != null) model.DefaultYAxis.Reset();
			}
		}

		public void add_marker(double target_x, double target_y, Direction d, double distance, string comment)
		{
			// The arrow starts distance units from the target in direction d and points at it:
			// target (5, 2), left, distance 1 gives a start of (4, 2).
			ArrowAnnotation arrow = new ArrowAnnotation();
			if (d == Direction.left)
			{
				arrow.StartPoint = new DataPoint(target_x - distance, target_y);
			}
			else if (d == Direction.right)
			{
				arrow.StartPoint = new DataPoint(target_x + distance, target_y);
			}
			else if (d == Direction.above)
			{
				arrow.StartPoint = new DataPoint(target_x, target_y + distance);
			}
			else if (d == Direction.under)
			{
				arrow.StartPoint = new DataPoint(target_x, target_y - distance);
			}
			arrow.EndPoint = new DataPoint(target_x, target_y);
			arrow.Text = comment;
			model.Annotations.Add(arrow);
		}

		public void save(string filename, int width, int height)
		{
			var pngExporter = new PngExporter { Width = width, Height = height, Background = OxyColors.White };
			pngExporter.ExportToFile(model, filename);
		}

		public void set_dimensions(double x_start, double x_end, double x_tick, double y_start, double y_end, double y_tick)
		{
			//Re-fit
			model.ResetAllAxes();
			// Set after ResetAllAxes so the fixed limits replace any zoom; MajorStep sets tick and
			// gridline spacing.
			x_axis.Maximum = x_end;
			x_axis.Minimum = x_start;
			x_axis.MajorStep = x_tick;
			y_axis.Maximum = y_end;
			y_axis.Minimum = y_start;
			y_axis.MajorStep = y_tick;
		}

		public void clear_data(int property_index = 0)
		{
			(model.Series[property_index] as LineSeries).Points.Clear();
		}

		/// <summary>
		/// Set the view window to focus on the specified number of most recent x input values on the specified property index
		/// </summary>
		public void view_window(int most_recent_x, int property_index = 0)
		{
			try
			{
				int max_val = (model.Series[property_index] as LineSeries).Points.Count;
				// With 10 points and most_recent_x 3, the index is 6, so the window runs from that
				// point's x to the current x maximum while the y limits are kept. An index out of
				// range throws, the catch swallows it, and the axes stay unchanged.
				DataPoint start_point = (model.Series[property_index] as LineSeries).Points[max_val - 1 - most_recent_x];
				set_dimensions(start_point.X, x_axis.Maximum, x_axis.MajorStep, y_axis.Minimum, y_axis.Maximum, y_axis.MajorStep);
			}
			catch (System.Exception) { }
		}
	}
}
