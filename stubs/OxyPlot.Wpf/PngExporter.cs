// Stand-in for OxyPlot.Wpf's PngExporter: the drawing is handed to OxyPlot.SkiaSharp's
// PngExporter, which writes a real PNG file.
using System.IO;

namespace OxyPlot.Wpf
{
    public class PngExporter
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public OxyColor Background { get; set; }

        /// <summary>
        /// The background fills the picture where the model has none of its own.
        /// </summary>
        public void ExportToFile(PlotModel model, string fileName)
        {
            OxyColor own = model.Background;
            if (own.IsInvisible())
                model.Background = Background;
            try
            {
                using (var stream = File.Create(fileName))
                    new SkiaSharp.PngExporter { Width = Width, Height = Height }.Export(model, stream);
            }
            finally
            {
                model.Background = own;
            }
        }
    }
}
