using System.Collections.Generic;

namespace Civil3DSlicer.Client.Models
{
    /// <summary>
    /// A sample line read from the drawing, with the section views drawn for it.
    /// </summary>
    public class SampleLineData
    {
        public string Name { get; set; }

        public double Station { get; set; }

        public string SampleLineHandle { get; set; }

        /// <summary>
        /// Handles of the section views that belong to this sample line.
        /// </summary>
        public List<string> SectionViewHandles { get; set; } = new List<string>();
    }
}
